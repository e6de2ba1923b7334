/*
 * Calls ManooUI's static helpers and Json directly in the test process, without starting the
 * program. The tests cover settings round-tripping through a temporary config folder, choice of
 * the effective language, parsing of --options, and Json's output. Changes to the environment
 * variable and the UI culture are undone in finally blocks because every test shares the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

/* Las reglas en que descansan los comandos, dentro del proceso de las pruebas. */
public class Reglas
{
    [Fact]
    public void LosAjustesGuardadosSeLeenIgual()
    {
        // A fresh folder keeps the save away from any existing settings; the variable is cleared
        // afterwards.
        Environment.SetEnvironmentVariable("MANOO_CONFIG", Programa.NuevaCarpeta());
        try
        {
            /* Todos distintos de los de por defecto: la primera, las de en medio y la última */
            var ajustes = new Dictionary<string, object> {
                { "voz", true }, { "cursor", false }, { "dividir", false }, { "zoom", false },
                { "pausa", true }, { "barra", false }, { "idioma", "zh" } };
            ManooUI.GuardarAjustes(ajustes);
            // Saving what was read and reading it again checks the round trip twice; the
            // dictionaries must match entry for entry.
            ManooUI.GuardarAjustes(ManooUI.LeerAjustes());
            Assert.Equal(ajustes, ManooUI.LeerAjustes());
        }
        finally { Environment.SetEnvironmentVariable("MANOO_CONFIG", null); }
    }

    [Fact]
    public void IdiomaEfectivoEsElElegidoOElDelSistemaOInglés()
    {
        CultureInfo antes = Thread.CurrentThread.CurrentUICulture;
        try
        {
            // A chosen language wins; auto or no entry falls back to the UI culture's two-letter
            // code, es from es-MX.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-MX");
            Assert.Equal("zh", ManooUI.IdiomaEfectivo(new Dictionary<string, object> { { "idioma", "zh" } }));
            Assert.Equal("es", ManooUI.IdiomaEfectivo(new Dictionary<string, object> { { "idioma", "auto" } }));
            Assert.Equal("es", ManooUI.IdiomaEfectivo(new Dictionary<string, object>()));
            // fr, whether chosen or from fr-FR, is not accepted and gives en.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            Assert.Equal("en", ManooUI.IdiomaEfectivo(new Dictionary<string, object> { { "idioma", "fr" } }));
        }
        finally { Thread.CurrentThread.CurrentUICulture = antes; }
    }

    [Fact]
    public void LasOpcionesSeLeenDeLosArgumentos()
    {
        // suelto comes before any option and is dropped; -5 is a value, not an option; --solo
        // followed by another option becomes "true"; diez is not a number, so ParamNum returns the
        // default 7.
        var opciones = ManooUI.Analizar(new[] { "suelto", "--x", "-5", "--solo", "--y", "diez", "--etiqueta", "Aquí mismo" });
        Assert.Equal(-5, ManooUI.ParamNum(opciones, "x", 0));
        Assert.Equal("true", ManooUI.Param(opciones, "solo", ""));
        Assert.Equal(7, ManooUI.ParamNum(opciones, "y", 7));
        Assert.Equal(8, ManooUI.ParamNum(opciones, "segundos", 8));
        Assert.Equal("Aquí mismo", ManooUI.Param(opciones, "etiqueta", ""));
        Assert.Null(ManooUI.Param(opciones, "voz", null));
        Assert.False(opciones.ContainsKey("suelto"));
    }

    [Fact]
    public void JsonEscribeCadaTipoYEscapa()
    {
        string json = Json.Obj(new Dictionary<string, object> {
            { "ok", true }, { "n", 42 }, { "nada", null }, { "texto", "a\"b\\c\nd\u0001" } });
        Assert.Equal("{\"ok\":true,\"n\":42,\"nada\":null,\"texto\":\"a\\\"b\\\\c\\nd\\u0001\"}", json);
    }
}

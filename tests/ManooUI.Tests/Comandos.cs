/*
 * Launches ManooUI.exe once per test through Programa and checks each command from the outside. It
 * reads the lines the program prints, the JSON files it writes into its own config folder, and the
 * windows it puts on the X screen as listed by xwininfo. Pointer and keyboard input is driven with
 * xdotool, and windows are found by matching their WxH+X+Y geometry text in the root tree. Num
 * reads integers from the pretty-printed files, EsperarVentana polls the tree until a geometry
 * appears, and Hijos counts top-level windows.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/* Cada comando como lo lanza el agente: ManooUI.exe bajo Mono, en la pantalla de DISPLAY. */
public class Comandos
{
    /// <summary>
    /// Finds the first "clave": N with a space after the colon, as the saved files have it. Printed
    /// lines carry no space there, so this reads only files. A missing key leaves the group empty
    /// and int.Parse throws.
    /// </summary>
    static int Num(string texto, string clave)
    {
        return int.Parse(Regex.Match(texto, "\"" + clave + "\": (-?\\d+)").Groups[1].Value);
    }

    /// <summary>
    /// Polls xwininfo up to 100 times, 50 ms apart, until the pattern matches, then returns the
    /// matched text. If it never appears the result is "", which the tests assert against. The
    /// first pass sleeps before reading because arbol starts empty.
    /// </summary>
    static string EsperarVentana(string geometria)
    {
        string arbol = "";
        for (int i = 0; i < 100 && !Regex.IsMatch(arbol, geometria); i++)
        {
            Thread.Sleep(50);
            arbol = Programa.X("xwininfo", "-root -tree");
        }
        return Regex.Match(arbol, geometria).Value;
    }

    /* Las ventanas de primer nivel en la pantalla */
    static int Hijos()
    {
        // The first "N children" in the tree output is the root's own count.
        return int.Parse(Regex.Match(Programa.X("xwininfo", "-root -tree"), "(\\d+) children").Groups[1].Value);
    }

    [Fact]
    public void BarraSeExpandeSeMinimizaYSeCierraEnSuSitio()
    {
        string config = Programa.NuevaCarpeta();
        File.WriteAllText(Path.Combine(config, "ajustes.json"), "{\n  \"idioma\": \"es\"\n}\n");
        using (var barra = new Programa(config, new[] { "barra" }))
        {
            // The bar must start compact, and its position file is written pretty-printed, so Num
            // can read x, y, w, h and abajo from it.
            Assert.Contains("\"compacta\":true", barra.Esperar("\"listo\""));
            string pos = barra.EsperarArchivo("barra-posicion.json", "\"chica\": true");
            Assert.Equal(7, Num(pos, "x"));
            Assert.Equal(30, Num(pos, "abajo"));
            // The bar's horizontal middle, x plus half its width; every click below uses it.
            int centro = 7 + Num(pos, "w") / 2;

            /* Ir y venir entre zonas deja una sola ventana de pista */
            int ventanas = Hijos();
            // Five round trips between y+20 and y+3 of the compact bar; the top-level window count
            // may grow by at most one.
            for (int i = 0; i < 5; i++)
            {
                Programa.X("xdotool", "mousemove " + centro + " " + (Num(pos, "y") + 20));
                Thread.Sleep(100);
                Programa.X("xdotool", "mousemove " + centro + " " + (Num(pos, "y") + 3));
                Thread.Sleep(100);
            }
            Assert.InRange(Hijos(), ventanas, ventanas + 1);

            /* «+» arriba: crece hacia arriba y su borde de abajo no se mueve */
            Programa.Clic(centro, Num(pos, "y") + 20);
            // After expanding, abajo stays 30 while y and h change, so y + h keeps the same bottom
            // edge; y and alto feed the clicks that follow.
            pos = barra.EsperarArchivo("barra-posicion.json", "\"chica\": false");
            Assert.Equal(30, Num(pos, "abajo"));
            int y = Num(pos, "y"), alto = Num(pos, "h");

            /* Voz, la fila encima del título: se guarda sin perder los demás ajustes */
            Programa.Clic(centro, y + alto - 8 - 26 - 60 + 12);
            // ajustes.json was seeded with only idioma; after the voice click it must hold voz
            // true, keep idioma es and also contain cursor true.
            string ajustes = barra.EsperarArchivo("ajustes.json", "\"voz\": true");
            Assert.Contains("\"idioma\": \"es\"", ajustes);
            Assert.Contains("\"cursor\": true", ajustes);

            /* «–» arriba del todo, ya no debajo de la ✕ */
            Programa.Clic(centro, y + 20);
            pos = barra.EsperarArchivo("barra-posicion.json", "\"chica\": true");
            Assert.Equal(30, Num(pos, "abajo"));

            /* Arrastrada arriba por el margen, al crecer deja su borde de arriba donde quedó */
            y = Num(pos, "y");
            // Grabs the bar at y+3, three pixels below its top, drags through 200 and releases
            // with the pointer at 100, so the new top is 100 - 3 = 97, which the file must show.
            Programa.X("xdotool", "mousemove 10 " + (y + 3) + " mousedown 1");
            Thread.Sleep(100);
            Programa.X("xdotool", "mousemove 10 200");
            Thread.Sleep(100);
            Programa.X("xdotool", "mousemove 10 100");
            Thread.Sleep(100);
            Programa.X("xdotool", "mouseup 1");
            pos = barra.EsperarArchivo("barra-posicion.json", "\"y\": 97,");
            // Expanding from the dragged spot keeps y at 97 instead of keeping the bottom edge as
            // it did at the default spot.
            Programa.Clic(centro, 97 + 20);
            pos = barra.EsperarArchivo("barra-posicion.json", "\"chica\": false");
            Assert.Equal(97, Num(pos, "y"));

            /* La ✕, en la segunda fila, cierra la barra */
            Programa.Clic(centro, 97 + 50);
            // Closing ends the process with code 0 and leaves a non-empty barra-cerrada file in
            // the config folder.
            Assert.Equal(0, barra.Salida());
            Assert.NotEqual("", barra.Archivo("barra-cerrada"));
        }
    }

    [Fact]
    public void AroApuntaAlLugarYTermina()
    {
        using (var aro = new Programa("aro", "--x", "300", "--y", "200", "--etiqueta", "Aquí", "--segundos", "2"))
        {
            // The ready line echoes the requested point.
            Assert.Contains("\"aro\":{\"x\":300,\"y\":200}", aro.Esperar("\"listo\""));
            /* 46 de radio y 20 de margen: el centro del aro cae en 300,200 */
            Assert.NotEqual("", EsperarVentana("132x162\\+234\\+134"));
            // With --segundos 2 the ring prints aro_terminado and the process exits 0 on its own.
            aro.Esperar("aro_terminado");
            Assert.Equal(0, aro.Salida());
        }
    }

    [Fact]
    public void CursorSigueAlPuntero()
    {
        using (var cursor = new Programa("cursor"))
        {
            // Waits for the line confirming the follower is on before moving the pointer.
            cursor.Esperar("\"cursor\":true");
            Programa.X("xdotool", "mousemove 400 300");
            // With the pointer at 400,300 the 56x56 window must sit at 406,308, six pixels right
            // of and eight below it.
            Assert.NotEqual("", EsperarVentana("56x56\\+406\\+308"));
        }
    }

    [Fact]
    public void DecirSinVozLoDiceEnSuIdioma()
    {
        using (var decir = new Programa("decir", "--texto", "hola", "--idioma", "en"))
        {
            // Without an installed voice the line reports dicho false, its message is in the
            // --idioma language, English here, and the exit code is still 0.
            string linea = decir.Esperar("\"ok\"");
            Assert.Contains("\"dicho\":false", linea);
            Assert.Contains("no voice installed", linea);
            Assert.Equal(0, decir.Salida());
        }
    }

    [Fact]
    public void DecirSinTextoEsUnError()
    {
        using (var decir = new Programa("decir", "--texto", "  "))
        {
            // Whitespace-only text counts as no text: the exact error line and exit code 1.
            Assert.Equal("{\"ok\":false,\"error\":\"decir necesita --texto\"}", decir.Esperar("\"ok\""));
            Assert.Equal(1, decir.Salida());
        }
    }

    [Fact]
    public void PermisoConcedidoSeAnotaEnElArchivo()
    {
        string config = Programa.NuevaCarpeta();
        // The respuestas subfolder is not created here, so the command has to create it for the
        // final ReadAllText to succeed.
        string archivo = Path.Combine(config, "respuestas", "permiso.json");
        using (var permiso = new Programa(config, new[] { "permiso", "--app", "Notas", "--archivo", archivo }))
        {
            permiso.Esperar("\"listo\"");
            // Any 470x190 window at any position; the two groups capture its left and top.
            Match ventana = Regex.Match(EsperarVentana("470x190\\+\\d+\\+\\d+"), "\\+(\\d+)\\+(\\d+)");
            /* El botón Permitir está en 250,132 y mide 100x34 */
            Programa.Clic(int.Parse(ventana.Groups[1].Value) + 300, int.Parse(ventana.Groups[2].Value) + 149);
            Assert.Equal("{\"ok\":true,\"permitido\":true}", permiso.Esperar("permitido"));
            Assert.Equal(0, permiso.Salida());
            Assert.Contains("\"permitido\":true", File.ReadAllText(archivo));
        }
    }

    [Fact]
    public void PermisoSinRespuestaSeRechazaAlAcabarElTiempo()
    {
        using (var permiso = new Programa("permiso", "--app", "Notas", "--segundos", "1"))
        {
            // No click within --segundos 1 means refusal, still reported with ok true and exit
            // code 0.
            Assert.Equal("{\"ok\":true,\"permitido\":false}", permiso.Esperar("permitido"));
            Assert.Equal(0, permiso.Salida());
        }
    }

    [Fact]
    public void PermisoCerradoConLaVentanaSeRechaza()
    {
        string config = Programa.NuevaCarpeta();
        string archivo = Path.Combine(config, "permiso.json");
        using (var permiso = new Programa(config, new[] { "permiso", "--app", "Notas", "--archivo", archivo }))
        {
            permiso.Esperar("\"listo\"");
            // The lookahead keeps the hex id on the same xwininfo line as the 470x190 geometry,
            // since . does not cross a line break. Closing it as the window manager's ✕ would
            // counts as refusal and is written to the file.
            Programa.CerrarVentana(EsperarVentana("0x[0-9a-f]+(?=.*470x190)"));
            Assert.Equal("{\"ok\":true,\"permitido\":false}", permiso.Esperar("permitido"));
            Assert.Equal(0, permiso.Salida());
            Assert.Contains("\"permitido\":false", File.ReadAllText(archivo));
        }
    }

    [Fact]
    public void VigilarAvisaLaActividadSalvoSuprimida()
    {
        using (var vigilar = new Programa("vigilar"))
        {
            vigilar.Esperar("\"vigilando\":true");
            /* Toma la posición de partida justo después de su primera línea */
            Thread.Sleep(300);
            Programa.X("xdotool", "mousemove 123 321");
            // The move must come back as a mouse line with the exact coordinates.
            Assert.Contains("\"x\":123,\"y\":321", vigilar.Esperar("\"mouse\""));
            // A right-button press and release 150 ms apart is reported as clic; Escape has its
            // own event and any other key gives teclado.
            Programa.X("xdotool", "mousedown 3");
            Thread.Sleep(150);
            Programa.X("xdotool", "mouseup 3");
            vigilar.Esperar("\"clic\"");
            Programa.X("xdotool", "keydown Escape");
            Thread.Sleep(150);
            Programa.X("xdotool", "keyup Escape");
            vigilar.Esperar("\"escape\"");
            Programa.X("xdotool", "keydown a");
            Thread.Sleep(150);
            Programa.X("xdotool", "keyup a");
            vigilar.Esperar("\"teclado\"");

            // suprimir goes in through standard input, and the 200 ms pause lets the program read
            // it before the input starts.
            vigilar.Escribir("suprimir");
            Thread.Sleep(200);
            Programa.X("xdotool", "mousemove 200 200 keydown b");
            Thread.Sleep(150);
            Programa.X("xdotool", "keyup b");
            // Lineas returns every line still queued, so nothing at all may be printed during the
            // 400 ms.
            Assert.Empty(vigilar.Lineas(400));

            // libre resumes reporting, a fresh move shows up with its coordinates, and salir ends
            // the program with code 0.
            vigilar.Escribir("libre");
            Thread.Sleep(200);
            Programa.X("xdotool", "mousemove 250 250");
            vigilar.Esperar("\"x\":250,\"y\":250");
            vigilar.Escribir("salir");
            Assert.Equal(0, vigilar.Salida());
        }
    }

    [Fact]
    public void ComandoDesconocidoDaElUso()
    {
        using (var otro = new Programa("volar"))
        {
            // An unknown command prints ok false with the usage text and exits with code 2.
            Assert.Contains("comando desconocido: volar. Usa: barra | aro", otro.Esperar("\"ok\":false"));
            Assert.Equal(2, otro.Salida());
        }
    }
}

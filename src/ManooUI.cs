/*
 * Runs one of several small Windows helper modes, picked by Principal from a command word: a
 * floating toggle bar, a pulsing ring that points at a screen spot, a neon image that follows the
 * mouse, speech through SAPI, an input watcher and a permission dialog. Every mode reports to its
 * caller as one-line JSON objects on standard output through EscribirLinea, and each normally
 * starts with a "listo" line. State is shared through files in one folder: settings read by
 * LeerAjustes and written by GuardarAjustes, a position file the bar both writes and polls, and
 * lock, closed-marker and log files. The bar polls these files on a timer and remembers the last
 * text it saw, so its own writes are not mistaken for outside changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

public static class ManooUI
{
    /// <summary>
    /// Matches the Win32 POINT layout filled by GetCursorPos: two 32-bit ints, x then y, in screen
    /// pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int x; public int y; }
    /// <summary>
    /// Matches the Win32 RECT field order; AreaDeTrabajo fills it with the work area, and the bar's
    /// placement code reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int left, top, right, bottom; }

    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    /// <summary>
    /// Only the high bit (0x8000) is tested anywhere here, meaning the key or button is down at the
    /// moment of the call.
    /// </summary>
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int tecla);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr contexto);
    [DllImport("user32.dll")] static extern bool SystemParametersInfo(uint accion, uint parametro, ref RECT r, uint bandera);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int indice);

    /// <summary>
    /// Bar layout units in pixels: FILA is one row's height, HUECO the gap between rows and MARCO
    /// the margin around all rows.
    /// </summary>
    const int FILA = 26;
    const int HUECO = 4;
    const int MARCO = 8;
    const int BOTON = 30;
    const int EMBLEMA = 30;
    /// <summary>
    /// -4 is the Windows pseudo-handle for per-monitor DPI awareness version 2, passed to
    /// SetThreadDpiAwarenessContext in Principal.
    /// </summary>
    static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);

    /// <summary>
    /// Resolves the shared folder: MANOO_CONFIG when set and non-empty, otherwise .config/manoo
    /// under the user profile. Nothing is created here; every writer calls
    /// Directory.CreateDirectory first.
    /// </summary>
    static string Carpeta()
    {
        string custom = Environment.GetEnvironmentVariable("MANOO_CONFIG");
        if (!string.IsNullOrEmpty(custom)) return custom;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "manoo");
    }
    /// <summary>
    /// Each file path is rebuilt from Carpeta on every access, so all of them follow the same
    /// folder choice.
    /// </summary>
    static string ARCHIVO_AJUSTES { get { return Path.Combine(Carpeta(), "ajustes.json"); } }
    static string ARCHIVO_POSICION { get { return Path.Combine(Carpeta(), "barra-posicion.json"); } }
    static string ARCHIVO_CANDADO { get { return Path.Combine(Carpeta(), "barra.lock"); } }
    static string ARCHIVO_OCULTAR { get { return Path.Combine(Carpeta(), "barra-ocultar"); } }
    static string ARCHIVO_CERRADA { get { return Path.Combine(Carpeta(), "barra-cerrada"); } }
    static string ARCHIVO_TRAZA { get { return Path.Combine(Carpeta(), "manoo-ui.log"); } }

    /// <summary>
    /// Keys that are persisted, in the order GuardarAjustes writes them; LeerAjustes drops any key
    /// not in this list.
    /// </summary>
    static readonly string[] CLAVES = { "voz", "cursor", "dividir", "zoom", "pausa", "barra", "idioma" };

    /// <summary>
    /// Starts from fixed defaults and overlays whatever the settings file provides, so the returned
    /// dictionary always holds all seven keys. If the file is missing or unreadable, the empty
    /// catch leaves the defaults in place.
    /// </summary>
    public static Dictionary<string, object> LeerAjustes()
    {
        var res = new Dictionary<string, object>();
        res["voz"] = false; res["cursor"] = true; res["dividir"] = true;
        res["zoom"] = true; res["pausa"] = false; res["barra"] = true; res["idioma"] = "auto";
        try
        {
            string txt = File.ReadAllText(ARCHIVO_AJUSTES, Encoding.UTF8);
            // A flat parse rather than a JSON parser: each comma-separated piece must split on ':'
            // into exactly two parts, or it is skipped. For example, the piece `"zoom": false`
            // gives k = zoom and v = false.
            foreach (string par in txt.Split(','))
            {
                string[] kv = par.Split(new[] { ':' });
                if (kv.Length != 2) continue;
                // Braces, quotes and whitespace are trimmed from both ends, so the opening brace
                // on the first key and the closing brace on the last value disappear.
                string k = Limpia(kv[0].Trim(new[] { '{', '}', '"', ' ', '\t', '\r', '\n' }));
                string v = Limpia(kv[1].Trim(new[] { '}', '"', ' ', '\t', '\r', '\n' }));
                if (Array.IndexOf(CLAVES, k) < 0) continue;
                // Only the literal words true and false become bools. Any other text is kept only
                // for idioma, so `"voz": 1` leaves voz at its default.
                if (v == "true") res[k] = true;
                else if (v == "false") res[k] = false;
                else if (k == "idioma") res[k] = v;
            }
        }
        catch { }
        return res;
    }

    /// <summary>
    /// Treats null as empty and trims whitespace.
    /// </summary>
    static string Limpia(string s) { return s == null ? "" : s.Trim(); }

    /// <summary>
    /// Writes every key in CLAVES as indented JSON, then replaces the settings file through a
    /// per-process temporary file. Failures are swallowed, so the caller gets no signal when the
    /// save fails.
    /// </summary>
    public static void GuardarAjustes(Dictionary<string, object> ajustes)
    {
        try
        {
            Directory.CreateDirectory(Carpeta());
            var txt = new StringBuilder();
            txt.Append("{\n");
            for (int i = 0; i < CLAVES.Length; i++)
            {
                string c = CLAVES[i];
                object valor = ajustes.ContainsKey(c) ? ajustes[c] : null;
                // Bools are written bare; anything else goes through Convert.ToString and
                // Json.Escapa. A key absent from the dictionary yields null, which
                // Convert.ToString turns into an empty string.
                string json = valor is bool ? ((bool)valor ? "true" : "false") : Json.Escapa(Convert.ToString(valor));
                txt.Append("  \"").Append(c).Append("\": ").Append(json);
                if (i < CLAVES.Length - 1) txt.Append(',');
                txt.Append('\n');
            }
            txt.Append("}\n");
            /* Se escribe en un archivo temporal propio de este proceso y luego se mueve a su ruta. */
            string archivo = ARCHIVO_AJUSTES + "." + Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(archivo, txt.ToString(), new UTF8Encoding(false));
            // The old file is deleted first because File.Move with two paths throws when the
            // destination already exists.
            if (File.Exists(ARCHIVO_AJUSTES)) File.Delete(ARCHIVO_AJUSTES);
            File.Move(archivo, ARCHIVO_AJUSTES);
        }
        catch { }
    }

    /// <summary>
    /// An explicit es, en or zh wins. Any other value, such as auto, falls back to the system UI
    /// culture when that is one of the three, and otherwise to en. With auto on a French system the
    /// result is en.
    /// </summary>
    public static string IdiomaEfectivo(Dictionary<string, object> ajustes)
    {
        string elegido = Convert.ToString(ajustes.ContainsKey("idioma") ? ajustes["idioma"] : "auto");
        if (elegido == "es" || elegido == "en" || elegido == "zh") return elegido;
        try
        {
            string sistema = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            if (sistema == "es" || sistema == "en" || sistema == "zh") return sistema;
        }
        catch { }
        return "en";
    }

    /// <summary>
    /// Appends one line prefixed with the local time of day to the log file; any failure is ignored
    /// so logging never interrupts the caller.
    /// </summary>
    static void Traza(string linea)
    {
        try
        {
            Directory.CreateDirectory(Carpeta());
            File.AppendAllText(ARCHIVO_TRAZA, DateTime.Now.ToString("HH:mm:ss") + " " + linea + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// The string indices are 0 for the drag hint, 1 for minimize, 2 for open, 3 for the paused
    /// title and 4 for the hide hint. An unknown language uses the es table.
    /// </summary>
    static string Texto(string idioma, int indice)
    {
        string[] textos;
        if (!TEXTOS.TryGetValue(idioma, out textos)) textos = TEXTOS["es"];
        return textos[indice];
    }

    /// <summary>
    /// Polls mouse, mouse buttons and keyboard every 40 ms and reports changes as JSON lines. A
    /// stdin reader thread switches reporting off and on, or ends the process. Only whether some
    /// key went down is reported, never which key.
    /// </summary>
    public static void Vigilar()
    {
        /* Primera línea: «listo» sin esperar a nadie. */
        EscribirLinea("{\"ok\":true,\"listo\":true,\"vigilando\":true}");

        // Baselines are taken before the loop, so the position and buttons held at start are not
        // reported as new activity.
        bool suprimido = false;
        POINT antes; GetCursorPos(out antes);
        int botonesAntes = Botones();
        bool escapeAntes = false;

        // Reads one command per line from stdin: suprimir mutes activity events, libre unmutes
        // them, and salir stops reading.
        Thread lector = new Thread(delegate ()
        {
            try { string l; while ((l = Console.In.ReadLine()) != null) { l = l.Trim().ToLowerInvariant(); if (l == "suprimir") suprimido = true; else if (l == "libre") suprimido = false; else if (l == "salir") break; } }
            catch { }
            // Reached when stdin closes, when salir arrives or when reading throws. It ends the
            // whole process, because the polling loop below never exits on its own.
            Environment.Exit(0);
        });
        // A background thread does not keep the process alive by itself; the exit call above does
        // the ending.
        lector.IsBackground = true;
        lector.Start();

        while (true)
        {
            POINT ahora;
            // The baseline moves even while muted, so movement made during suprimir is not
            // reported later after libre.
            if (GetCursorPos(out ahora) && (ahora.x != antes.x || ahora.y != antes.y))
            {
                if (!suprimido) EscribirLinea("{\"ok\":true,\"evento\":\"actividad\",\"tipo\":\"mouse\",\"x\":" + ahora.x + ",\"y\":" + ahora.y + "}");
                antes = ahora;
            }
            int botones = Botones();
            // Any change in the button mask updates the baseline, but only a change to a non-zero
            // mask emits a click, using the last seen position. Left down (1) reports, adding
            // right (3) reports again, and releasing to 0 is silent.
            if (botones != botonesAntes)
            {
                if (botones != 0 && !suprimido) EscribirLinea("{\"ok\":true,\"evento\":\"clic\",\"x\":" + antes.x + ",\"y\":" + antes.y + ",\"presionado\":true}");
                botonesAntes = botones;
            }
            // Escape is edge-triggered: one event per press, sent even while muted.
            bool escape = (GetAsyncKeyState(0x1B) & 0x8000) != 0;
            if (escape && !escapeAntes) EscribirLinea("{\"ok\":true,\"evento\":\"escape\"}");
            escapeAntes = escape;
            // Muting is checked first, so HuboTecla is not polled while muted and its latch keeps
            // its last state.
            if (!suprimido && HuboTecla()) EscribirLinea("{\"ok\":true,\"evento\":\"actividad\",\"tipo\":\"teclado\"}");
            Thread.Sleep(40);
        }
    }

    /// <summary>
    /// Builds a mask of the mouse buttons: 1 for left (VK 0x01), 2 for right (0x02) and 4 for
    /// middle (0x04).
    /// </summary>
    static int Botones()
    {
        int b = 0;
        if ((GetAsyncKeyState(0x01) & 0x8000) != 0) b |= 1;
        if ((GetAsyncKeyState(0x02) & 0x8000) != 0) b |= 2;
        if ((GetAsyncKeyState(0x04) & 0x8000) != 0) b |= 4;
        return b;
    }

    /// <summary>
    /// Scans virtual-key codes 0x08 to 0xFE and returns true only on the transition from no key
    /// down to some key down. While any key stays held, later calls return false.
    /// </summary>
    static bool HuboTecla()
    {
        for (int v = 0x08; v <= 0xFE; v++)
        {
            // Escape and the three mouse-button codes are skipped because Vigilar reports them on
            // their own.
            if (v == 0x1B || v == 0x01 || v == 0x02 || v == 0x04) continue;
            if ((GetAsyncKeyState(v) & 0x8000) != 0)
            {
                if (!teclaVista) { teclaVista = true; return true; }
                return false;
            }
        }
        // The latch clears only after a full scan finds no key down, which re-arms the next
        // report.
        teclaVista = false;
        return false;
    }
    /// <summary>
    /// Latch shared between calls of HuboTecla; it is true while a key reported earlier may still
    /// be held.
    /// </summary>
    static bool teclaVista = false;

    /// <summary>
    /// Speaks the text through the SAPI.SpVoice COM object and writes one result line. It returns 0
    /// in every path, including failures; the outcome is in the dicho field, and motivo gives the
    /// spoken-language advice when nothing was said.
    /// </summary>
    public static int DecirYEscribir(string texto, string voz, string idioma)
    {
        object habla = null;
        try
        {
            Type tipo = Type.GetTypeFromProgID("SAPI.SpVoice");
            // With no ProgID or no installed voices, it reports dicho false with the localized
            // advice from SinVoz instead of trying to speak.
            if (tipo == null || CuantasVoces() == 0)
            {
                EscribirLinea(Json.Obj(new Dictionary<string, object>(){
                    {"ok", true},{"dicho", false},{"motivo", SinVoz(idioma)}}));
                return 0;
            }
            habla = Activator.CreateInstance(tipo);

            /* Preferente por nombre */
            if (!string.IsNullOrEmpty(voz))
            {
                // When a voice name is given, the first installed voice whose description contains
                // it, ignoring case, is chosen. With no match, the default voice stays.
                dynamic coleccion = ((dynamic)habla).GetVoices();
                for (int i = 0; i < (int)coleccion.Count; i++)
                {
                    string descripcion = "";
                    // A voice whose description cannot be read counts as empty and is never
                    // matched.
                    try { descripcion = coleccion.Item(i).GetDescription() ?? ""; } catch { }
                    if (!string.IsNullOrEmpty(descripcion) && descripcion.ToLowerInvariant().Contains(voz.ToLowerInvariant()))
                    {
                        ((dynamic)habla).Voice = coleccion.Item(i);
                        break;
                    }
                }
            }

            ((dynamic)habla).Rate = 0;
            ((dynamic)habla).Speak(texto, 0);

            // Speak is called with flag 0, SAPI's default synchronous mode, so this line is
            // written only after speaking ends. Rate is set to 0, the middle of SAPI's range.
            EscribirLinea(Json.Obj(new Dictionary<string, object>(){
                {"ok", true},{"dicho", true},{"voz", voz ?? ""},{"idioma", idioma ?? ""}}));
            return 0;
        }
        catch (Exception)
        {
            // Any exception, such as a COM failure during voice selection or speaking, is reported
            // the same way as having no voice.
            EscribirLinea(Json.Obj(new Dictionary<string, object>(){
                {"ok", true},{"dicho", false},{"motivo", SinVoz(idioma)}}));
            return 0;
        }
        finally
        {
            // The COM object is released in every path once it exists; a failure while releasing
            // is ignored.
            if (habla != null) { try { Marshal.ReleaseComObject(habla); } catch { } }
        }
    }

    /// <summary>
    /// Counts voices on a separate, short-lived SpVoice instance. It returns 0 when the ProgID is
    /// missing or anything throws.
    /// </summary>
    static int CuantasVoces()
    {
        try
        {
            Type tipo = Type.GetTypeFromProgID("SAPI.SpVoice");
            if (tipo == null) return 0;
            object habla = Activator.CreateInstance(tipo);
            try { return (int)((dynamic)habla).GetVoices().Count; }
            finally { try { Marshal.ReleaseComObject(habla); } catch { } }
        }
        catch { return 0; }
    }

    /// <summary>
    /// Any language other than zh or en gets the Spanish message.
    /// </summary>
    static string SinVoz(string idioma)
    {
        if (idioma == "zh") return "这台电脑还没有中文语音，所以我没有朗读。打开 设置 → 时间和语言 → 语音 → 添加语音，装上中文（普通话）再试。";
        if (idioma == "en") return "This computer has no voice installed, so I read nothing aloud. Add one in Settings → Time & language → Speech → Add voices (English, United States).";
        return "Esta computadora no tiene ninguna voz instalada, así que no leí nada en voz alta. Para agregarla: Configuración → Hora e idioma → Voz → Agregar voces → Español (México). Mientras, sigo solo con texto.";
    }

    /// <summary>
    /// Turns "--key value" pairs into a dictionary. A flag followed by another flag, or placed
    /// last, gets "true". Words without a preceding flag are skipped, and a repeated key keeps its
    /// last value. For example, "--x 5 --voz --texto hola" gives x=5, voz=true and texto=hola.
    /// </summary>
    public static Dictionary<string, object> Analizar(string[] args)
    {
        var res = new Dictionary<string, object>();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (!a.StartsWith("--")) continue;
            string clave = a.Substring(2);
            string valor = "true";
            // A value cannot itself start with "--", but single-dash text such as "-5" is taken as
            // a value.
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) { valor = args[i + 1]; i++; }
            res[clave] = valor;
        }
        return res;
    }

    /// <summary>
    /// Returns the option as a string, or the default when the key is absent.
    /// </summary>
    public static string Param(Dictionary<string, object> opciones, string clave, string porDefecto)
    {
        return opciones.ContainsKey(clave) ? Convert.ToString(opciones[clave]) : porDefecto;
    }
    /// <summary>
    /// Falls back to the default both when the key is absent and when its text is not an integer:
    /// "--x abc" yields porDefecto.
    /// </summary>
    public static int ParamNum(Dictionary<string, object> opciones, string clave, int porDefecto)
    {
        int n;
        return opciones.ContainsKey(clave) && int.TryParse(Convert.ToString(opciones[clave]), out n) ? n : porDefecto;
    }

    /// <summary>
    /// Serializes writes to stdout, so lines from different threads never interleave.
    /// </summary>
    static readonly object Candado = new object();

    /// <summary>
    /// Writes one line as UTF-8 bytes straight to the raw standard output stream, so the encoding
    /// does not depend on the console code page. It flushes at once so the reading process sees
    /// each line immediately, and ignores failures.
    /// </summary>
    public static void EscribirLinea(string linea)
    {
        lock (Candado)
        {
            try
            {
                Stream o = Console.OpenStandardOutput();
                byte[] bytes = Encoding.UTF8.GetBytes(linea + "\n");
                o.Write(bytes, 0, bytes.Length);
                o.Flush();
            }
            catch { }
        }
    }

    /// <summary>
    /// Sets DPI awareness, parses the options, then runs the mode named by the command. Window
    /// modes block in Application.Run until their form closes. It returns 0 on success, 1 when
    /// decir lacks text and 2 for an unknown command.
    /// </summary>
    public static int Principal(string comando, string[] args)
    {
        // If the per-monitor v2 call throws, for example because the entry point does not exist,
        // it falls back to process-wide system DPI awareness.
        try { SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2); }
        catch
        {
            try { SetProcessDPIAware(); } catch { }
        }
        Application.EnableVisualStyles();
        Dictionary<string, object> opciones = Analizar(args);
        // A null command becomes an empty string and falls through to the unknown-command branch.
        switch ((comando ?? "").ToLowerInvariant())
        {
            case "barra":
                Directory.CreateDirectory(Carpeta());
                Application.Run(new Barra());
                return 0;
            case "aro":
                Directory.CreateDirectory(Carpeta());
                // Missing x or y place the ring at 0; a missing duration gives 8 seconds.
                Application.Run(new Aro(ParamNum(opciones, "x", 0), ParamNum(opciones, "y", 0),
                    Param(opciones, "etiqueta", ""), ParamNum(opciones, "segundos", 8)));
                return 0;
            case "cursor":
                Application.Run(new CursorNeon());
                return 0;
            case "decir":
            {
                string texto = Param(opciones, "texto", "");
                if (texto.Trim().Length == 0)
                {
                    EscribirLinea("{\"ok\":false,\"error\":\"decir necesita --texto\"}");
                    return 1;
                }
                // voz and idioma stay null when not given, and DecirYEscribir then skips voice
                // matching.
                return DecirYEscribir(texto, Param(opciones, "voz", null), Param(opciones, "idioma", null));
            }
            case "permiso":
            {
                string app = Param(opciones, "app", "?");
                // Set before the form is built, because Terminar reads this static field when it
                // writes the answer.
                Permiso.ArchivoDeRespuesta = Param(opciones, "archivo", "");
                Application.Run(new Permiso(app, ParamNum(opciones, "segundos", 60)));
                return 0;
            }
            case "vigilar":
                // Vigilar does not return; the process ends through Environment.Exit in its reader
                // thread.
                Vigilar();
                return 0;
            default:
                EscribirLinea("{\"ok\":false,\"error\":\"comando desconocido: " + comando + ". Usa: barra | aro | cursor | decir | vigilar | permiso\"}");
                return 2;
        }
    }

    /* ---------------- La barra ---------------- */

    class Zona
    {
        /// <summary>
        /// Clave is a toggle key from DEFINICION or one of the special names _mano, _cerrar and
        /// _chico. Caja is the hit and draw box in client coordinates. Rojo picks the red palette
        /// when the toggle is on, and EsMano marks the hand row.
        /// </summary>
        public string Clave, Texto, Pista;
        public bool Rojo, EsMano;
        public Rectangle Caja;
    }

    /// <summary>
    /// Each language has five strings, read by index through Texto; the order must stay the same
    /// across all three lists.
    /// </summary>
    static readonly Dictionary<string, string[]> TEXTOS = new Dictionary<string, string[]>
    {
        { "es", new[] { "Arrástrame para moverme", "Minimizar la barra", "Abrir la barra", "Manoo en pausa",
                "Ocultar la barra (pídele a Manoo «muestra la barra de Manoo» para verla otra vez)" } },
        { "en", new[] { "Drag me to move me", "Minimize the bar", "Open the bar", "Manoo paused",
                "Hide the bar (ask Manoo to show Manoo's bar to see it again)" } },
        { "zh", new[] { "拖着我就能移动", "收起状态栏", "展开状态栏", "Manoo 已暂停",
                "隐藏状态栏（跟 Manoo 说「显示 Manoo 的状态栏」就能再看到）" } }
    };

    /// <summary>
    /// Each row holds the settings key, its bullet glyph, its labels as es/en/zh, its tooltips as
    /// es/en/zh, and whether it shows red when on. The label index comes from Acomodar: 0 es, 1 en,
    /// 2 zh.
    /// </summary>
    static readonly object[][] DEFINICION = {
        new object[] { "voz",     "🔊", new[]{"Voz","Voice","声音"},   new[]{"Manoo dice en voz alta cada paso","Manoo says each step out loud","Manoo 会大声说出每一步"}, false },
        new object[] { "cursor",  "✨", new[]{"Cursor","Cursor","光标"}, new[]{"La mano neón que muestra por dónde va Manoo","The neon hand that shows where Manoo is working","显示 Manoo 正在操作哪里的霓虹手"}, false },
        new object[] { "dividir", "◫", new[]{"Dividir","Split","分屏"}, new[]{"Manoo de un lado y la app del otro, para que veas todo","Manoo on one side and the app on the other, so you see everything","Manoo 在一侧，应用在另一侧，方便你看到全部"}, false },
        new object[] { "zoom",    "🔍", new[]{"Zoom","Zoom","缩放"}, new[]{"Aleja las páginas web para que quepan en su mitad","Zooms web pages out so they fit their half","把网页缩小，放进它那一半"}, false },
        new object[] { "pausa",   "⏸", new[]{"Pausa","Pause","暂停"}, new[]{"Manoo no toca nada hasta que lo quites","Manoo touches nothing until you turn this off","在你取消之前，Manoo 不动任何东西"}, true },
    };

    /// <summary>
    /// Arguments are alpha first, then RGB. FONDO at alpha 242 is painted over the opaque
    /// FONDO_OPACO window colour.
    /// </summary>
    static readonly Color FONDO       = Color.FromArgb(242, 13, 26, 41);
    static readonly Color FONDO_OPACO = Color.FromArgb(255, 13, 26, 41);
    static readonly Color CIAN_BOTON  = Color.FromArgb(255, 30, 120, 150);
    static readonly Color ROJO_BOTON  = Color.FromArgb(255, 140, 40, 40);
    static readonly Color CIAN        = Color.FromArgb(255, 94, 232, 255);
    static readonly Color CIAN_SUAVE  = Color.FromArgb(120, 94, 232, 255);
    static readonly Color BLANCO      = Color.FromArgb(235, 240, 245, 250);
    static readonly Color ROJO        = Color.FromArgb(150, 255, 89, 89);
    static readonly Color ROJO_BORDE  = Color.FromArgb(255, 255, 120, 120);

    /// <summary>
    /// Borderless, always-on-top bar that shows the toggles from DEFINICION and writes them to the
    /// settings file. Only one instance per session survives, through a named mutex. A 700 ms timer
    /// keeps it in step with the settings and position files and closes it when it is turned off or
    /// no node process remains.
    /// </summary>
    public class Barra : Form
    {
        /// <summary>
        /// Holds the mutex in a static field for the life of the process, so other bar processes
        /// keep failing to claim the name.
        /// </summary>
        static Mutex candadoDeBarra;
        [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int izq, int arr, int der, int abj, int ancho, int alto);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr objeto);

        /// <summary>
        /// Rebuilt by every Acomodar call; painting and hit-testing both go through it.
        /// </summary>
        readonly List<Zona> zonas = new List<Zona>();
        readonly Dictionary<string, bool> encendidos = new Dictionary<string, bool>();
        readonly Dictionary<string, string> titulos = new Dictionary<string, string>();
        string idioma = "es";
        bool compacta = true;
        bool enPausa = false;
        /// <summary>
        /// The last file texts seen or written by this bar. Latido reacts only when a file's text
        /// differs from these.
        /// </summary>
        string ultimoTextoAjustes = "";
        string ultimoTextoPosicion = "";
        string zonaBajoCursor = null;
        readonly ToolTip pista = new ToolTip();
        bool arrastrando = false;
        /// <summary>
        /// Point where a drag started, in client coordinates; OnMouseMove moves the window by the
        /// offset from it.
        /// </summary>
        Point dondeAgarre;
        /* Abajo es la posición por defecto y el lugar a que vuelve la
           minimizada. */
        bool ancladaAbajo = true;

        /// <summary>
        /// Only sets window styles; settings, layout and placement wait for OnShown.
        /// </summary>
        public Barra()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = FONDO_OPACO;
            DoubleBuffered = true;
            Text = "Manoo — barra";
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /* No recibe el foco ni siquiera con un clic. */
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Clips the window to a rounded rectangle. The region is one pixel larger on each side
        /// because CreateRoundRectRgn leaves out the right and bottom edges.
        /// </summary>
        void Redondear()
        {
            try
            {
                IntPtr r = CreateRoundRectRgn(0, 0, ClientSize.Width + 1, ClientSize.Height + 1, 14, 14);
                Region anterior = Region;
                Region = Region.FromHrgn(r);
                // Region.FromHrgn makes its own region, so the GDI handle can be deleted right
                // away; the replaced region is disposed afterwards.
                DeleteObject(r);
                if (anterior != null) anterior.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Every size change made by Acomodar rebuilds the rounded region to match.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); Redondear(); }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // A tool window stays out of the taskbar and Alt+Tab. No-activate means clicks on
                // the bar do not take focus from the window the user is in.
                cp.ExStyle |= 0x00000080; /* WS_EX_TOOLWINDOW */
                cp.ExStyle |= 0x08000000; /* WS_EX_NOACTIVATE */
                return cp;
            }
        }

        /// <summary>
        /// The order matters: claim single-instance status first, then load settings, lay out,
        /// place, save and announce. Colocar needs the size set by Acomodar, and the heartbeat
        /// starts last so it compares against the baselines taken here.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Traza("arrancando la barra (pid " + Process.GetCurrentProcess().Id + ")");
            // A second instance closes before writing any file or output line.
            if (!MeTocaSerLaBarra())
            {
                Traza("ya había otra barra: me retiro sin dibujar");
                Close();
                return;
            }
            // Records this process id in the lock file; a failed write is ignored because the
            // mutex alone decides ownership.
            try { File.WriteAllText(ARCHIVO_CANDADO, Process.GetCurrentProcess().Id.ToString(), Encoding.UTF8); }
            catch { }

            var ajustes = LeerAjustes();
            compacta = LeerCompacta();
            idioma = IdiomaEfectivo(ajustes);
            foreach (string c in new[] { "voz", "cursor", "dividir", "zoom", "pausa" })
                encendidos[c] = ajustes.ContainsKey(c) && ajustes[c] is bool && (bool)ajustes[c];
            enPausa = encendidos["pausa"];
            // Taken as baselines, so the first heartbeat does not treat the current files as
            // changed.
            ultimoTextoAjustes = LeerTexto(ARCHIVO_AJUSTES);
            ultimoTextoPosicion = LeerTexto(ARCHIVO_POSICION);

            Acomodar();
            Colocar();
            // Saves the clamped position right away, and GuardarPosicion updates the position
            // baseline too.
            GuardarPosicion();

            EscribirLinea("{\"ok\":true,\"listo\":true,\"barra\":true,\"compacta\":" + (compacta ? "true" : "false") + "}");

            // Timer on the UI thread that calls Latido every 700 ms for as long as the form runs.
            var latido = new Timer();
            latido.Interval = 700;
            latido.Tick += delegate { Latido(); };
            latido.Start();
        }

        static string LeerTexto(string ruta)
        {
            try { return File.ReadAllText(ruta, Encoding.UTF8); }
            catch { return ""; }
        }

        /// <summary>
        /// The bar is compact unless the position file holds exactly the text "\"chica\": false",
        /// the spacing GuardarPosicion writes. A missing or empty file therefore means compact.
        /// </summary>
        bool LeerCompacta()
        {
            string txt = LeerTexto(ARCHIVO_POSICION);
            return !txt.Contains("\"chica\": false");
        }

        /// <summary>
        /// Single-instance check; PuedoSeguirSiendoLaBarra does the work.
        /// </summary>
        static bool MeTocaSerLaBarra()
        {
            return PuedoSeguirSiendoLaBarra();
        }

        /// <summary>
        /// Returns true at once once this process owns the bar. Otherwise it tries to create and
        /// own the named mutex Local\ManooBarra. If the name already exists, the handle is disposed
        /// and false is returned. If creating the mutex throws, the catch returns true and the
        /// process goes on as the bar.
        /// </summary>
        static bool PuedoSeguirSiendoLaBarra()
        {
            if (esLaBarra) return true;
            /* Candado atómico del sistema. No hay carrera posible entre procesos. */
            try
            {
                bool nueva;
                Mutex candado = new Mutex(true, "Local\\ManooBarra", out nueva);
                if (!nueva) { candado.Dispose(); return false; }
                candadoDeBarra = candado;
                esLaBarra = true;
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Builds the zones from the bottom up and sizes the window. In compact mode there are 2
        /// rows, so the height is 8+2·26+1·4+8 = 72: the hand at y 38 and the + button at y 8.
        /// Expanded has 9 rows, so the height is 282: the hand at 248, the title row at 218, the
        /// toggles at 188, 158, 128, 98 and 68, ✕ at 38 and – at 8.
        /// </summary>
        void Acomodar()
        {
            zonas.Clear();
            string[] claves = { "voz", "cursor", "dividir", "zoom", "pausa" };
            // Picks the column inside DEFINICION's label and tooltip arrays.
            int indice = idioma == "zh" ? 2 : idioma == "en" ? 1 : 0;

            /* El ancho lo marca la etiqueta más larga entre las cinco, contra
               la fuente con la que se dibuja */
            int ancho = 46;
            // Compact keeps the fixed 46 px; expanded widens to the longest label.
            if (!compacta)
            {
                foreach (string c in claves)
                {
                    object[] d = null;
                    foreach (object[] x in DEFINICION) if ((string)x[0] == c) d = x;
                    string s = ((string[])d[2])[indice];
                    // Each label is measured in the 9 pt Segoe UI used to paint it, plus 30 px for
                    // the bullet column and 14 px of padding.
                    using (Font f = new Font("Segoe UI", 9f))
                    using (Graphics g = CreateGraphics())
                        ancho = Math.Max(ancho, (int)Math.Ceiling(g.MeasureString(s, f).Width) + 30 + 14);
                }
            }

            int anchoVentana = ancho + 2 * MARCO;
            /* Expandida: la mano, el título, los cinco interruptores, ✕ y – */
            int cantidad = compacta ? 2 : claves.Length + 4;

            // Height is the two margins, plus all rows, plus one gap between each pair of
            // neighbouring rows.
            int alto = MARCO + cantidad * FILA + (cantidad - 1) * HUECO + MARCO;
            ClientSize = new Size(anchoVentana, alto);

            // Rows are placed bottom-up, starting just above the bottom margin.
            int filaY = alto - MARCO - FILA;
            int centradoX = (anchoVentana - ancho) / 2;

            // The hand fills the bottom row, where OnPaint draws the image.
            zonas.Add(new Zona { Clave = "_mano", EsMano = true, Caja = new Rectangle(centradoX, filaY, ancho, FILA) });
            filaY -= FILA + HUECO;

            if (!compacta)
            {
                // No zone is placed here; OnPaint draws the title in this gap.
                filaY -= FILA + HUECO; /* la fila del título */
                foreach (string clave in claves)
                {
                    object[] def = null;
                    foreach (object[] d in DEFINICION) if ((string)d[0] == clave) def = d;
                    // Toggle boxes are 24 px high inside the 26 px row, which leaves a little
                    // space between the buttons.
                    zonas.Add(new Zona { Clave = clave, Texto = ((string[])def[2])[indice],
                        Pista = ((string[])def[3])[indice], Rojo = (bool)def[4],
                        Caja = new Rectangle(centradoX, filaY, ancho, 24) });
                    filaY -= FILA + HUECO;
                }
                zonas.Add(new Zona { Clave = "_cerrar", Texto = "✕", Pista = Texto(idioma, 4),
                    Caja = new Rectangle(centradoX, filaY, ancho, 24) });
                filaY -= FILA + HUECO;
            }

            // In compact mode the button sits on the top margin; in expanded mode the running
            // filaY also ends at 8, as traced above.
            int filaChico = compacta ? MARCO : filaY;
            zonas.Add(new Zona { Clave = "_chico", Texto = compacta ? "+" : "–",
                Pista = Texto(idioma, compacta ? 2 : 1), Caja = new Rectangle(centradoX, filaChico, ancho, 24) });

            Invalidate();
        }

        /// <summary>
        /// Paints the rounded background and border, the hand (image or fallback dot), the title
        /// when expanded, and then each non-hand zone in its on or off colours.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // One pixel smaller than the client area, so the 2 px border path stays inside the
            // window.
            Rectangle caja = new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);

            using (GraphicsPath fuera = CaminoRedondo(caja, 14))
            using (SolidBrush brocha = new SolidBrush(FONDO))
            using (Pen borde = new Pen(Color.FromArgb(217, CIAN), 2f))
            {
                g.FillPath(brocha, fuera);
                g.DrawPath(borde, fuera);
            }

            /* La mano se busca aparte */
            Rectangle cajaMano = new Rectangle(0, 0, 30, 30);
            // When several zones were marked EsMano, the last one would win; Acomodar adds exactly
            // one.
            foreach (Zona z in zonas) if (z.EsMano) cajaMano = z.Caja;

            bool manoOk = false;
            try
            {
                // The hand image is read from the assets folder on every paint. If it is missing
                // or fails to load, a 18 px cyan dot is drawn in its place.
                string mano = Path.Combine(RaizDeAssets(), "manoo-hand.png");
                if (File.Exists(mano))
                {
                    using (Image img = Image.FromFile(mano))
                    {
                        // A square two pixels smaller than the box's shorter side, centred in the
                        // box.
                        int lado = Math.Min(cajaMano.Width, cajaMano.Height) - 2;
                        g.DrawImage(img, new Rectangle(cajaMano.X + (cajaMano.Width - lado) / 2,
                            cajaMano.Y + (cajaMano.Height - lado) / 2, lado, lado));
                        manoOk = true;
                    }
                }
            }
            catch { }
            if (!manoOk)
            {
                using (SolidBrush brocha = new SolidBrush(CIAN))
                    g.FillEllipse(brocha, new Rectangle(cajaMano.X + 6, cajaMano.Y + 6, 18, 18));
            }

            if (!compacta)
            {
                // The title shows the paused text while pausa is on, and otherwise the fixed name.
                string titulo = enPausa ? Texto(idioma, 3) : "Manoo";
                using (Font fuente = new Font("Segoe UI", 10f, FontStyle.Bold))
                using (SolidBrush brocha = new SolidBrush(CIAN))
                    g.DrawString(titulo, fuente, brocha, 8f, cajaMano.Y - 26 + 4);
            }

            foreach (Zona z in zonas)
            {
                if (z.EsMano) continue;
                // Zones whose key is not in encendidos, such as _cerrar and _chico, are always
                // drawn off.
                bool on = encendidos.ContainsKey(z.Clave) && encendidos[z.Clave];
                Rectangle r = z.Caja;

                using (GraphicsPath camino = CaminoRedondo(r, 7))
                using (SolidBrush brocha = new SolidBrush(on ? (z.Rojo ? ROJO : CIAN_SUAVE) : Color.FromArgb(28, 255, 255, 255)))
                using (Pen borde = new Pen(on ? (z.Rojo ? ROJO_BORDE : CIAN) : Color.FromArgb(70, 255, 255, 255), 1.5f))
                {
                    g.FillPath(brocha, camino);
                    g.DrawPath(borde, camino);
                }

                /* La viñeta, cuando el botón tiene una */
                string vineta = null;
                // Only keys listed in DEFINICION have a bullet; the special zones leave it null.
                foreach (object[] def in DEFINICION) if ((string)def[0] == z.Clave) vineta = (string)def[1];

                // The special buttons, and every zone in compact mode, are drawn as one centred
                // glyph.
                if (compacta || vineta == null)
                {
                    DibujarCentrado(g, z.Texto, "Segoe UI Emoji", 12f, r, CIAN);
                }
                else
                {
                    Rectangle cajaV = new Rectangle(r.X, r.Y, 30, r.Height);
                    DibujarCentrado(g, vineta, "Segoe UI Emoji", 12f, cajaV, CIAN);
                    // The label area starts after the 30 px bullet column and keeps a 2 px right
                    // inset.
                    Rectangle cajaT = new Rectangle(r.X + 30, r.Y, r.Width - 30 - 2, r.Height);
                    using (Font fuente = new Font("Segoe UI", 9f))
                    using (SolidBrush brocha = new SolidBrush(on ? Color.White : BLANCO))
                    using (StringFormat formato = new StringFormat { LineAlignment = StringAlignment.Center })
                        g.DrawString(z.Texto, fuente, brocha, cajaT, formato);
                }
            }
        }

        /// <summary>
        /// Centres a single line by measuring it with the same font and offsetting by half the
        /// leftover space on each axis.
        /// </summary>
        static void DibujarCentrado(Graphics g, string texto, string fuente, float tamano, Rectangle caja, Color color)
        {
            using (Font f = new Font(fuente, tamano))
            using (SolidBrush brocha = new SolidBrush(color))
            {
                SizeF m = g.MeasureString(texto, f);
                g.DrawString(texto, f, brocha,
                    caja.X + (caja.Width - m.Width) / 2f, caja.Y + (caja.Height - m.Height) / 2f);
            }
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four quarter arcs of diameter 2·radio, clockwise
        /// from the top-left corner. The shape only stays regular while radio is at most half the
        /// shorter side.
        /// </summary>
        public static GraphicsPath CaminoRedondo(Rectangle c, int radio)
        {
            GraphicsPath r = new GraphicsPath();
            int d = radio * 2;
            r.AddArc(c.X, c.Y, d, d, 180f, 90f);
            r.AddArc(c.Right - d, c.Y, d, d, 270f, 90f);
            r.AddArc(c.Right - d, c.Bottom - d, d, d, 0f, 90f);
            r.AddArc(c.X, c.Bottom - d, d, d, 90f, 90f);
            r.CloseFigure();
            return r;
        }

        /// <summary>
        /// Looks for an assets folder in the executable's folder and up to five parent folders.
        /// Failing that, it uses MANOO_ASSETS, and finally the relative path "assets", which
        /// resolves against the working directory.
        /// </summary>
        public static string RaizDeAssets()
        {
            string aqui = AppDomain.CurrentDomain.BaseDirectory;
            DirectoryInfo d = new DirectoryInfo(aqui);
            for (int i = 0; i < 6 && d != null; i++)
            {
                string posible = Path.Combine(d.FullName, "assets");
                if (Directory.Exists(posible)) return posible;
                d = d.Parent;
            }
            string variable = Environment.GetEnvironmentVariable("MANOO_ASSETS");
            return string.IsNullOrEmpty(variable) ? "assets" : variable;
        }

        /// <summary>
        /// Heartbeat, in order: close when the barra setting is false, reapply toggles and language
        /// when the settings text changed, re-lay out when the compact flag in the position file
        /// changed, and close when HayManoo finds nothing running.
        /// </summary>
        void Latido()
        {
            var ajustes = LeerAjustes();
            // ajustes always holds barra, because LeerAjustes starts from defaults.
            if (ajustes["barra"] is bool && !(bool)ajustes["barra"]) { Traza("salgo: el ajuste barra quedó en falso"); Close(); return; }

            string textoAjustes = LeerTexto(ARCHIVO_AJUSTES);
            if (textoAjustes != ultimoTextoAjustes)
            {
                ultimoTextoAjustes = textoAjustes;
                string nuevoIdioma = IdiomaEfectivo(ajustes);
                bool cambioIdioma = nuevoIdioma != idioma;
                idioma = nuevoIdioma;
                foreach (string c in new[] { "voz", "cursor", "dividir", "zoom", "pausa" })
                    encendidos[c] = ajustes.ContainsKey(c) && ajustes[c] is bool && (bool)ajustes[c];
                enPausa = encendidos["pausa"];
                // A language change changes label widths, so the window is re-laid out; a toggle
                // change alone only needs a repaint.
                if (cambioIdioma) AcomodarYColocar(); else Invalidate();
            }

            string textoPosicion = LeerTexto(ARCHIVO_POSICION);
            if (textoPosicion != ultimoTextoPosicion)
            {
                ultimoTextoPosicion = textoPosicion;
                bool nuevaChica = LeerCompacta();
                // Only a real change of the compact flag triggers a layout; other edits to the
                // position file just update the baseline.
                if (nuevaChica != compacta) { compacta = nuevaChica; AcomodarYColocar(); }
            }

            if (!HayManoo()) { Traza("salgo: ya no hay ningún Manoo corriendo"); Close(); }
        }

        /// <summary>
        /// True when MANOO_HAY_AGENTE is "1", or when any process named node exists besides this
        /// one. If listing processes throws, the result is false.
        /// </summary>
        static bool HayManoo()
        {
            if (Environment.GetEnvironmentVariable("MANOO_HAY_AGENTE") == "1") return true;
            try
            {
                int miId = Process.GetCurrentProcess().Id;
                Process[] procesos = Process.GetProcessesByName("node");
                for (int i = 0; i < procesos.Length; i++)
                {
                    if (procesos[i].Id != miId) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Computes the starting position. The default is 7 px from the left and 30 px above the
        /// bottom of the work area. A saved distance from the bottom wins, then a saved top; the
        /// saved x is used as it stands. The result is clamped to the work area, and the anchoring
        /// is recomputed.
        /// </summary>
        void Colocar()
        {
            RECT area;
            // If the work area query fails, the full primary screen is used (system metrics 0 and
            // 1 give its width and height).
            if (!AreaDeTrabajo(out area)) { area.left = 0; area.top = 0; area.right = GetSystemMetrics(0); area.bottom = GetSystemMetrics(1); }

            int x = area.left + 7;
            int y = area.bottom - ClientSize.Height - 30;

            try
            {
                string txt = LeerTexto(ARCHIVO_POSICION);
                if (!string.IsNullOrEmpty(txt))
                {
                    /* El tamaño de la ventana lo pone Acomodar, no el archivo */
                    /* La referencia es el borde de abajo */
                    int abajoGuardado = Entero(txt, "abajo", -1);
                    // With the bottom at 1040 and a 72 px bar, a saved abajo of 68 gives y = 1040
                    // − 68 − 72 = 900. Values that would push the bar above the work area are
                    // ignored.
                    if (abajoGuardado >= 0 && abajoGuardado <= (area.bottom - area.top) - ClientSize.Height)
                        y = area.bottom - abajoGuardado - ClientSize.Height;
                    else
                    {
                        int guardadaY = Entero(txt, "y", -1);
                        int alto = Entero(txt, "h", -1);
                        // Used only when abajo is absent or out of range. The saved y is added to
                        // area.top, and h must only be present and non-negative.
                        if (guardadaY >= 0 && alto >= 0 && guardadaY <= area.bottom - area.top) y = area.top + guardadaY;
                    }
                    int guardadaX = Entero(txt, "x", -1);
                    if (guardadaX >= 0) x = guardadaX;
                }
            }
            catch { }

            // Clamping keeps the whole window inside the work area, whatever the file held.
            x = Math.Min(Math.Max(x, area.left), area.right - ClientSize.Width);
            y = Math.Min(Math.Max(y, area.top), area.bottom - ClientSize.Height);
            Location = new Point(x, y);
            Anclar();
        }

        /* Anclada abajo cuando su centro queda en la mitad de abajo del área */
        void Anclar()
        {
            RECT area;
            if (!AreaDeTrabajo(out area)) { area.left = 0; area.top = 0; area.right = GetSystemMetrics(0); area.bottom = GetSystemMetrics(1); }
            // Anchored to the bottom when the window's vertical centre lies below the middle of
            // the work area. With an area from 0 to 1040, a 72 px bar at Top 900 has its centre at
            // 936, which is greater than 520, so it is anchored.
            ancladaAbajo = Top + ClientSize.Height / 2 > area.top + (area.bottom - area.top) / 2;
        }

        /* Abajo es el sitio por defecto: si lo está ocupando al irse a la
           minimizada, vuelve a él exactamente. Arriba no: ahí una arrastrada
           es un sitio declarado y se deja como quedó. */
        void AcomodarYColocar()
        {
            RECT area;
            if (!AreaDeTrabajo(out area)) {
                area.left = 0;
                area.top = 0;
                area.right = GetSystemMetrics(0);
                area.bottom = GetSystemMetrics(1);
            }
            /* La distancia al borde de abajo se toma antes de cambiar el tamaño */
            int abajo = area.bottom - (Top + Height);
            Acomodar();
            if (ancladaAbajo)
            {
                // The same 68 px gap is kept after resizing: expanding to 282 px puts the top at
                // 1040 − 68 − 282 = 690. The top edge of the work area is the limit. A bar
                // anchored to the top keeps its Top and grows downward.
                Location = new Point(Left, Math.Max(area.top, area.bottom - abajo - ClientSize.Height));
            }
        }

        /// <summary>
        /// Finds the first quoted key, moves to the next colon and collects the first run of digits
        /// and '-' signs. For example, "\"abajo\": 68," gives 68. If no run is found, or the run
        /// does not parse, porDefecto is returned.
        /// </summary>
        static int Entero(string texto, string clave, int porDefecto)
        {
            int a = texto.IndexOf("\"" + clave + "\"");
            if (a < 0) return porDefecto;
            int d = texto.IndexOf(':', a);
            if (d < 0) return porDefecto;
            StringBuilder numero = new StringBuilder();
            for (int i = d + 1; i < texto.Length; i++)
            {
                char c = texto[i];
                if (char.IsDigit(c) || c == '-') numero.Append(c);
                else if (numero.Length > 0) break;
            }
            int n;
            return int.TryParse(numero.ToString(), out n) ? n : porDefecto;
        }

        /// <summary>
        /// Saves position, size, distance from the bottom and the compact flag. It skips saving
        /// when the window is not in the normal state, when it sits above the work area, when it is
        /// far off to the left, or when the bottom distance falls outside the area's height.
        /// </summary>
        void GuardarPosicion()
        {
            RECT area;
            // On failure only right and bottom are filled; left and top stay 0 from the RECT that
            // AreaDeTrabajo created.
            if (!AreaDeTrabajo(out area)) { area.right = GetSystemMetrics(0); area.bottom = GetSystemMetrics(1); }
            if (WindowState != FormWindowState.Normal) return;
            if (Location.Y < area.top - 4) return;
            if (Location.X < area.left - 4000) return;
            int abajo = area.bottom - (Location.Y + ClientSize.Height);
            if (abajo < 0 || abajo > area.bottom - area.top) return;
            var txt = new StringBuilder();
            txt.Append("{\n");
            txt.Append("  \"x\": ").Append(Location.X).Append(",\n");
            txt.Append("  \"y\": ").Append(Location.Y).Append(",\n");
            txt.Append("  \"w\": ").Append(ClientSize.Width).Append(",\n");
            txt.Append("  \"h\": ").Append(ClientSize.Height).Append(",\n");
            txt.Append("  \"abajo\": ").Append(abajo).Append(",\n");
            txt.Append("  \"chica\": ").Append(compacta ? "true" : "false").Append('\n');
            txt.Append("}\n");
            try
            {
                Directory.CreateDirectory(Carpeta());
                string texto = txt.ToString();
                // Writes only when the text differs, and records it as the baseline, so Latido
                // does not react to this bar's own save.
                if (texto != LeerTexto(ARCHIVO_POSICION))
                {
                    File.WriteAllText(ARCHIVO_POSICION, texto, new UTF8Encoding(false));
                    ultimoTextoPosicion = texto;
                }
            }
            catch { }
        }

        /// <summary>
        /// SystemParametersInfo action 0x0030 is SPI_GETWORKAREA: the primary screen minus the
        /// taskbar, in screen pixels.
        /// </summary>
        static bool AreaDeTrabajo(out RECT area)
        {
            area = new RECT();
            return SystemParametersInfo(0x0030, 0, ref area, 0);
        }

        /// <summary>
        /// Returns the first zone containing the point, or null for empty space. The zones built by
        /// Acomodar do not overlap.
        /// </summary>
        Zona ZonaEn(Point p)
        {
            foreach (Zona z in zonas) if (z.Caja.Contains(p)) return z;
            return null;
        }

        /// <summary>
        /// A press on empty space starts a drag. A press on ✕ closes the bar, and one on +/–
        /// toggles compact mode. A press on any other zone flips that setting and saves it.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Zona z = ZonaEn(e.Location);
            if (z == null) { arrastrando = true; dondeAgarre = e.Location; return; }
            if (z.Clave == "_cerrar") { CerrarBarra(); return; }
            if (z.Clave == "_chico")
            {
                compacta = !compacta;
                // Layout and anchoring happen before the save, so the file records the new size
                // and position.
                AcomodarYColocar();
                GuardarPosicion();
                return;
            }

            // A key not yet in encendidos counts as off, so the first press turns it on.
            encendidos[z.Clave] = !(encendidos.ContainsKey(z.Clave) && encendidos[z.Clave]);
            if (z.Clave == "pausa") enPausa = encendidos["pausa"];
            // The settings are re-read just before saving, so changes other processes made to
            // other keys are kept.
            var ajustes = LeerAjustes();
            ajustes[z.Clave] = encendidos[z.Clave];
            GuardarAjustes(ajustes);
            // Re-reads what was just written as the new baseline, so the heartbeat does not
            // re-apply this change.
            ultimoTextoAjustes = LeerTexto(ARCHIVO_AJUSTES);
            Invalidate();
        }

        /// <summary>
        /// While dragging, it moves the window. Otherwise it updates the tooltip and cursor for the
        /// zone under the pointer.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (arrastrando)
            {
                // e is relative to the window, which has already moved, so adding its offset from
                // the grab point each time keeps the grab point under the pointer.
                Location = new Point(Location.X + e.X - dondeAgarre.X, Location.Y + e.Y - dondeAgarre.Y);
                return;
            }
            Zona z = ZonaEn(e.Location);
            string clave = z == null ? null : z.Clave;
            // The tooltip is set again only when the zone changes, not on every movement.
            if (clave != zonaBajoCursor)
            {
                zonaBajoCursor = clave;
                pista.SetToolTip(this, z == null ? Texto(idioma, 0) : z.Pista);
            }
            Cursor = z == null ? Cursors.SizeAll : Cursors.Hand;
        }

        /// <summary>
        /// After a drag, anchoring is decided by where the bar was dropped, and the new position is
        /// saved.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (arrastrando) { arrastrando = false; Anclar(); GuardarPosicion(); }
        }

        /// <summary>
        /// Writes the current UTC time in round-trip "o" format to the closed-marker file, then
        /// closes. The barra setting is left untouched.
        /// </summary>
        void CerrarBarra()
        {
            try
            {
                Directory.CreateDirectory(Carpeta());
                File.WriteAllText(ARCHIVO_CERRADA, DateTime.UtcNow.ToString("o"), Encoding.UTF8);
            }
            catch { }
            Traza("la persona cerró la barra con la ✕ (solo esta sesión)");
            Close();
        }

        /// <summary>
        /// Set once this process owns the mutex; later single-instance checks return true without
        /// touching the mutex again.
        /// </summary>
        static bool esLaBarra = false;
    }

    /* ---------------- Aro que apunta a un lugar ---------------- */

    public class Aro : Form
    {
        /// <summary>
        /// The ring's centre in screen pixels, its label, its lifetime, its base radius and its
        /// creation time. pulso is the phase of the breathing animation.
        /// </summary>
        readonly int centroX, centroY;
        readonly string etiqueta;
        readonly double segundos;
        readonly int radio = 46;
        readonly DateTime nacio = DateTime.Now;
        double pulso = 0;

        /// <summary>
        /// A lifetime of zero or less becomes 8 seconds. The window is 2·46+40 = 132 px square,
        /// plus 30 px below when there is a label.
        /// </summary>
        public Aro(int x, int y, string etiqueta, double segundos)
        {
            centroX = x; centroY = y; this.etiqueta = etiqueta ?? ""; this.segundos = segundos <= 0 ? 8 : segundos;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            // Window background and transparency key share one near-black colour, so every
            // unpainted pixel is invisible.
            BackColor = Color.FromArgb(255, 0, 0, 1);
            TransparencyKey = Color.FromArgb(255, 0, 0, 1);
            DoubleBuffered = true;
            int tamano = radio * 2 + 40;
            int alto = tamano + (string.IsNullOrEmpty(this.etiqueta) ? 0 : 30);
            ClientSize = new Size(tamano, alto);
            // The drawing centre is (66, 66) in the client area, so placing the window at (x − 66,
            // y − 66) puts the ring's centre on the requested point.
            Location = new Point(x - tamano / 2, y - radio - 20);
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        /* No recibe el foco: el aro es solo para señalar */

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // 0x20 is WS_EX_TRANSPARENT, 0x80 WS_EX_TOOLWINDOW and 0x08000000
                // WS_EX_NOACTIVATE: no taskbar or Alt+Tab entry, and the window is not activated.
                cp.ExStyle |= 0x00000020 | 0x00000080 | 0x08000000;
                return cp;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The ready line echoes the requested centre.
            EscribirLinea("{\"ok\":true,\"listo\":true,\"aro\":{\"x\":" + centroX + ",\"y\":" + centroY + "}}");
            Timer t = new Timer();
            t.Interval = 40;
            t.Tick += delegate
            {
                // Every 40 ms the phase advances by 0.12 radians, so one full breath takes about
                // 52 ticks, roughly 2.1 seconds.
                pulso += 0.12;
                Invalidate();
                // Closes on the first tick after the lifetime passes and reports aro_terminado
                // just before.
                if ((DateTime.Now - nacio).TotalSeconds > segundos)
                {
                    EscribirLinea("{\"ok\":true,\"evento\":\"aro_terminado\"}");
                    Close();
                }
            };
            t.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The scale swings between 0.92 and 1.08, so the drawn radius moves between 42 and 49
            // px.
            float respiracion = (float)(1 + 0.08 * Math.Sin(pulso));
            int r = (int)(radio * respiracion);
            int cx = ClientSize.Width / 2, cy = radio + 20;

            /* resplandor */
            for (int i = 3; i >= 1; i--)
            {
                // Three glow rings are drawn outermost first, 18, 12 and 6 px outside the ring,
                // with alpha 120, 80 and 40.
                int extra = i * 6;
                int a = 40 * i;
                using (Pen p = new Pen(Color.FromArgb(Math.Min(255, a), CIAN), 3f))
                    g.DrawEllipse(p, cx - (r + extra), cy - (r + extra), (r + extra) * 2, (r + extra) * 2);
            }
            /* aro */
            using (Pen p = new Pen(CIAN, 4f))
                g.DrawEllipse(p, cx - r, cy - r, r * 2, r * 2);
            /* punto central */
            using (SolidBrush b = new SolidBrush(CIAN)) g.FillEllipse(b, cx - 4, cy - 4, 8, 8);

            if (!string.IsNullOrEmpty(etiqueta))
            {
                using (Font f = new Font("Segoe UI", 11f, FontStyle.Bold))
                using (SolidBrush b = new SolidBrush(CIAN))
                {
                    SizeF m = g.MeasureString(etiqueta, f);
                    // The label box sits 6 px below the current ring radius, padded by 8 px on
                    // each side and 2 px vertically, over a rounded, mostly opaque background.
                    int y = cy + r + 6;
                    RectangleF caja = new RectangleF(cx - m.Width / 2 - 8, y, m.Width + 16, m.Height + 4);
                    using (SolidBrush fondo = new SolidBrush(Color.FromArgb(230, FONDO)))
                    using (GraphicsPath camino = Barra.CaminoRedondo(Rectangle.Round(caja), 6))
                        g.FillPath(fondo, camino);
                    g.DrawString(etiqueta, f, b, caja.X + 8, caja.Y + 2);
                }
            }
        }
    }

    /* ---------------- Cursor neón: la mano de Manoo siguiendo al ratón ---------------- */

    public class CursorNeon : Form
    {
        /// <summary>
        /// Drives both following the mouse and the animation frames. cuadro cycles through 0 to 3.
        /// </summary>
        readonly Timer reloj = new Timer();
        int cuadro = 0;

        public CursorNeon()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(255, 0, 0, 2);
            TransparencyKey = Color.FromArgb(255, 0, 0, 2);
            DoubleBuffered = true;
            // A 56 px square drawn in the four frame images or in the fallback dot.
            ClientSize = new Size(56, 56);
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        /* No recibe el foco: el cursor es solo vistoso, el ratón de verdad sigue debajo */

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000020 | 0x00000080 | 0x08000000;
                return cp;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            EscribirLinea("{\"ok\":true,\"listo\":true,\"cursor\":true}");
            reloj.Interval = 60;
            reloj.Tick += delegate
            {
                POINT m;
                // The window is offset 6 px right and 8 px down from the pointer, so it sits
                // beside the hotspot rather than on it.
                if (GetCursorPos(out m)) Location = new Point(m.x + 6, m.y + 8);
                // A new frame every 60 ms: all four frames take 240 ms.
                cuadro = (cuadro + 1) % 4;
                Invalidate();
            };
            reloj.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            try
            {
                // Frames are read from assets/cursor-frame-N.png on every paint. If the file is
                // missing or fails to load, the paint falls through to the cyan dot.
                string f = Path.Combine(Barra.RaizDeAssets(), "cursor-frame-" + cuadro + ".png");
                if (File.Exists(f))
                {
                    using (Image img = Image.FromFile(f)) g.DrawImage(img, 0, 0, ClientSize.Width, ClientSize.Height);
                    return;
                }
            }
            catch { }
            /* Respaldo: un punto neón */
            using (SolidBrush b = new SolidBrush(CIAN)) g.FillEllipse(b, 20, 20, 12, 12);
        }
    }

    /* ---------------- Permiso la primera vez ---------------- */

    public class Permiso : Form
    {
        /// <summary>
        /// app is the name shown in the message, and segundos the countdown length. restantes
        /// counts down once per second. respondida lets OnFormClosing tell a real answer from a
        /// plain close.
        /// </summary>
        readonly string app;
        readonly int segundos;
        /* El archivo donde se anota la respuesta; llega con --archivo. */
        public static string ArchivoDeRespuesta;
        Label cuenta;
        int restantes;
        bool respondida = false;

        /// <summary>
        /// Builds a dialog in the effective settings language, with Allow and Deny buttons and a
        /// countdown that denies when it reaches zero.
        /// </summary>
        public Permiso(string app, int segundos)
        {
            this.app = app;
            // A countdown of zero or less becomes 60 seconds.
            this.segundos = segundos <= 0 ? 60 : segundos;
            restantes = this.segundos;
            string idioma = IdiomaEfectivo(LeerAjustes());

            Text = idioma == "zh" ? "允许 Manoo 操作？" : idioma == "en" ? "Allow Manoo?" : "¿Permito a Manoo?";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = true;
            ClientSize = new Size(470, 190);
            BackColor = FONDO_OPACO;
            ForeColor = BLANCO;
            Font = new Font("Segoe UI", 10f);

            string mensaje = idioma == "zh"
                ? "Manoo 想在这台电脑上操作：" + app + "\n\n你随时可以用 Escape 或动一下鼠标把它停下来。"
                : idioma == "en"
                ? "Manoo wants to work on this computer with: " + app + "\n\nYou can always stop it with Escape or by moving the mouse."
                : "Manoo quiere trabajar en esta computadora con: " + app + "\n\nSiempre puedes detenerlo con Escape o moviendo el mouse.";

            Label texto = new Label();
            texto.Text = mensaje;
            texto.SetBounds(18, 16, 434, 90);
            texto.ForeColor = BLANCO;
            Controls.Add(texto);

            Button permitir = new Button();
            permitir.Text = idioma == "zh" ? "允许" : idioma == "en" ? "Allow" : "Permitir";
            permitir.SetBounds(250, 132, 100, 34);
            permitir.BackColor = CIAN_BOTON;
            permitir.ForeColor = Color.White;
            permitir.FlatStyle = FlatStyle.Flat;
            permitir.Click += delegate { Terminar(true); };
            Controls.Add(permitir);

            Button rechazar = new Button();
            rechazar.Text = idioma == "zh" ? "拒绝" : idioma == "en" ? "Deny" : "Rechazar";
            rechazar.SetBounds(358, 132, 100, 34);
            rechazar.BackColor = ROJO_BOTON;
            rechazar.ForeColor = Color.White;
            rechazar.FlatStyle = FlatStyle.Flat;
            // Deny is both the accept and cancel button, so Enter and Escape both deny.
            AcceptButton = rechazar;
            CancelButton = rechazar;
            rechazar.Click += delegate { Terminar(false); };
            Controls.Add(rechazar);

            cuenta = new Label();
            cuenta.Text = "(" + restantes + " s)";
            cuenta.SetBounds(18, 138, 220, 24);
            cuenta.ForeColor = Color.FromArgb(180, 235, 240, 245);
            Controls.Add(cuenta);

            Timer t = new Timer();
            t.Interval = 1000;
            // Ticks every second. With 60 seconds the label goes 59, 58 and so on, and the tick
            // that reaches 0 denies. The label never shows a negative number.
            t.Tick += delegate
            {
                restantes--;
                cuenta.Text = "(" + Math.Max(0, restantes) + " s)";
                if (restantes <= 0) Terminar(false);
            };
            t.Start();
        }

        /// <summary>
        /// Reports the answer on stdout and in the answer file, then closes the window.
        /// </summary>
        void Terminar(bool permitido)
        {
            // Set before Close, so OnFormClosing lets this close through instead of denying again.
            respondida = true;
            string respuesta = "{\"ok\":true,\"permitido\":" + (permitido ? "true" : "false") + "}";
            EscribirLinea(respuesta);
            AnotarRespuesta(respuesta);
            Close();
        }

        /// <summary>
        /// Does nothing without a path. Otherwise it creates the parent folder and writes the same
        /// JSON line, ignoring any failure.
        /// </summary>
        static void AnotarRespuesta(string linea)
        {
            if (string.IsNullOrEmpty(ArchivoDeRespuesta)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ArchivoDeRespuesta));
                File.WriteAllText(ArchivoDeRespuesta, linea, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Unlike the other windows, the dialog takes focus, so the user can answer at once with
        /// the keyboard.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            TopMost = true;
            Activate();
            EscribirLinea("{\"ok\":true,\"listo\":true}");
        }

        /* Cerrarla con la ✕ de la ventana es rechazar: se responde y luego se cierra */
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any close before an answer, such as the title-bar ✕, is cancelled. A deny is then
            // posted to run after this closing event finishes; Terminar reports it and closes
            // again with respondida set.
            base.OnFormClosing(e);
            if (respondida) return;
            e.Cancel = true;
            BeginInvoke(new MethodInvoker(delegate { Terminar(false); }));
        }
    }
}

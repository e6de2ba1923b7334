/*
 * Starts ManooUI.exe under mono with a private config folder and collects each line of its
 * standard output into a blocking queue, which Esperar and Lineas consume in order. Tests write
 * commands to its standard input, read files from the config folder and wait for the exit code;
 * Dispose kills the process if it is still running. Static helpers run X tools such as xdotool and
 * xwininfo, click, and send a window-close client message through libX11.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

/* Todas las pruebas comparten la pantalla y el puntero: una a la vez. */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/* ManooUI.exe corriendo bajo Mono, con su propia carpeta de ajustes, como lo lanza el agente. */
sealed class Programa : IDisposable
{
    readonly Process proceso;
    /// <summary>
    /// Filled by the output handler on another thread and drained by Esperar and Lineas; a line
    /// once taken is gone for later calls.
    /// </summary>
    readonly BlockingCollection<string> lineas = new BlockingCollection<string>();
    public readonly string Config;

    public static string NuevaCarpeta()
    {
        // The GUID in N format makes each folder name unique.
        string carpeta = Path.Combine(Path.GetTempPath(), "manoo-prueba-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    public Programa(string config, string[] args)
    {
        Config = config;
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManooUI.exe");
        // Each argument is wrapped in double quotes so ones with spaces, such as "Aquí mismo",
        // reach the program whole.
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        // Points the program at this folder, the one Archivo and EsperarArchivo read.
        info.EnvironmentVariables["MANOO_CONFIG"] = config;
        info.EnvironmentVariables["MANOO_HAY_AGENTE"] = "1";
        proceso = new Process { StartInfo = info };
        // A null Data marks the end of output and is not queued.
        proceso.OutputDataReceived += (s, e) => { if (e.Data != null) lineas.Add(e.Data); };
        proceso.Start();
        proceso.BeginOutputReadLine();
    }

    public Programa(params string[] args) : this(NuevaCarpeta(), args) { }

    /* La siguiente línea que contenga el texto; las de antes se descartan. */
    public string Esperar(string contiene, int ms = 20000)
    {
        // TryTake waits only the time left until the deadline, clamped at zero; once it passes,
        // lines already queued are still checked but no new ones are awaited. Non-matching lines
        // are dropped.
        DateTime limite = DateTime.Now.AddMilliseconds(ms);
        string l;
        while (lineas.TryTake(out l, Math.Max(0, (int)(limite - DateTime.Now).TotalMilliseconds)))
            if (l.Contains(contiene)) return l;
        throw new Exception("ninguna línea con " + contiene);
    }

    /* Las líneas que lleguen en ese tiempo. */
    public string[] Lineas(int ms)
    {
        // Sleeps the whole time, then drains without waiting.
        Thread.Sleep(ms);
        var res = new System.Collections.Generic.List<string>();
        string l;
        while (lineas.TryTake(out l)) res.Add(l);
        return res.ToArray();
    }

    /// <summary>
    /// Flushing makes the line reach the program at once.
    /// </summary>
    public void Escribir(string linea) { proceso.StandardInput.WriteLine(linea); proceso.StandardInput.Flush(); }

    public int Salida(int ms = 20000)
    {
        // Fails the test if there is no exit within ms; the untimed second wait lets the
        // asynchronous output handler finish so every line is queued.
        Assert.True(proceso.WaitForExit(ms), "el programa no terminó");
        proceso.WaitForExit();
        return proceso.ExitCode;
    }

    public string Archivo(string nombre)
    {
        // A missing file or folder raises an IOException subclass and reads as "".
        try { return File.ReadAllText(Path.Combine(Config, nombre)); }
        catch (IOException) { return ""; }
    }

    /* Espera a que el archivo contenga el texto y lo devuelve. */
    public string EsperarArchivo(string nombre, string contiene)
    {
        // Polls up to 200 times, 50 ms apart, then reads once more so a failing Assert.Contains
        // shows the actual contents.
        for (int i = 0; i < 200 && !Archivo(nombre).Contains(contiene); i++) Thread.Sleep(50);
        string txt = Archivo(nombre);
        Assert.Contains(contiene, txt);
        return txt;
    }

    public void Dispose()
    {
        // The process may exit between the check and Kill; any error is ignored.
        try { if (!proceso.HasExited) proceso.Kill(); } catch { }
    }

    /* Una herramienta de X (xdotool, xwininfo) en la pantalla de las pruebas. */
    public static string X(string herramienta, string args)
    {
        var info = new ProcessStartInfo(herramienta, args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(info))
        {
            // Reads all output before WaitForExit so a full pipe cannot block the tool; its exit
            // code and stderr are ignored.
            string salida = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return salida;
        }
    }

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr nombre);
    [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr pantalla, string nombre, bool siExiste);
    [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr pantalla, IntPtr ventana, bool propagar, IntPtr mascara, long[] evento);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr pantalla);

    /* Lo que manda la ✕ del gestor de ventanas: un ClientMessage WM_DELETE_WINDOW */
    public static void CerrarVentana(string id)
    {
        // A null name opens the display named by DISPLAY.
        IntPtr pantalla = XOpenDisplay(IntPtr.Zero);
        // Convert.ToInt64 with base 16 accepts the 0x prefix that xwininfo prints.
        long ventana = Convert.ToInt64(id, 16);
        /* XClientMessageEvent en 64 bits: type, serial, send_event, display, window, message_type, format, data */
        long[] evento = new long[24];
        evento[0] = 33; evento[4] = ventana; evento[6] = 32;
        evento[5] = (long)XInternAtom(pantalla, "WM_PROTOCOLS", false);
        evento[7] = (long)XInternAtom(pantalla, "WM_DELETE_WINDOW", false);
        // With an empty mask and no propagation the event goes to the window's owner;
        // XCloseDisplay flushes the request.
        XSendEvent(pantalla, (IntPtr)ventana, false, IntPtr.Zero, evento);
        XCloseDisplay(pantalla);
    }

    public static void Clic(int x, int y)
    {
        // The button stays down for 150 ms before release.
        X("xdotool", "mousemove " + x + " " + y + " mousedown 1");
        Thread.Sleep(150);
        X("xdotool", "mouseup 1");
    }
}

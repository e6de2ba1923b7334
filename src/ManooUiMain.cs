/*
 * Entry point. It sets console input to UTF-8 without a byte order mark and splits the first
 * argument off as the command. It then queries WMI for the process ancestry, sets
 * MANOO_HAY_AGENTE, and hands the command and remaining arguments to ManooUI.Principal, whose
 * result is the exit code.
 */
using System;
using System.Diagnostics;
using System.Management;

/// <summary>Punto de entrada EXE: codificación UTF-8 en consola y argumentos.</summary>
public static class ManooUiMain {
    [STAThread]
    public static int Main(string[] args) {
        // Setting the encoding can throw when no console is attached, and that failure is ignored.
        try { Console.InputEncoding = new System.Text.UTF8Encoding(false); } catch { }
        string comando = args.Length > 0 ? args[0] : "";
        // With args {"a","b","c"}, comando is "a" and resto is {"b","c"}. With no arguments,
        // comando is "" and resto is empty.
        string[] resto = new string[args.Length > 0 ? args.Length - 1 : 0];
        if (args.Length > 1) Array.Copy(args, 1, resto, 0, resto.Length);

        // ¿Lo lanza un agente? Se mira hacia arriba el linaje del proceso: si hay un node/cmd/
        // powershell ancestro, la petición viene de un agente y se marca en MANOO_HAY_AGENTE.
        try {
            string where = "ProcessId = " + Process.GetCurrentProcess().Id;
            using (var s = new ManagementObjectSearcher(
                    "SELECT ParentProcessId FROM Win32_Process WHERE " + where))
            foreach (ManagementObject mi in s.Get()) {
                uint pid = (uint)mi["ParentProcessId"];
                // The climb starts at the parent and checks at most six ancestors, stopping early
                // when pid reaches 0.
                for (int i = 0; i < 6 && pid != 0; i++) {
                    using (var p = new ManagementObjectSearcher(
                        "SELECT Name, ParentProcessId FROM Win32_Process WHERE ProcessId = " + pid)) {
                        string nombre = null; uint abuelo = 0;
                        // If the process no longer exists, nothing is returned, nombre stays null
                        // and abuelo stays 0, which ends the climb.
                        foreach (ManagementObject m2 in p.Get()) {
                            nombre = Convert.ToString(m2["Name"]);
                            abuelo = (uint)m2["ParentProcessId"];
                        }
                        if (nombre != null && System.Text.RegularExpressions.Regex.IsMatch(nombre,
                                "^(node|cmd|powershell|pwsh|WindowsTerminal|conhost|Code)\\.exe$",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                            Environment.SetEnvironmentVariable("MANOO_HAY_AGENTE", "1");
                            // Setting pid to 0 and breaking stops the climb at the first matching
                            // ancestor.
                            pid = 0;
                            break;
                        }
                        pid = abuelo;
                    }
                }
            }
        } catch { }
        // Any WMI error is swallowed, leaving the variable unset, so startup still reaches
        // Principal.
        return ManooUI.Principal(comando, resto);
    }
}

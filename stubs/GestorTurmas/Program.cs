// Stand-in for the two outside programs that the updater's --job runs, which this project does not
// hold: the Gestor's installer (run with /DIR=… and /LOG=…) and the Gestor application itself
// (--verificar-portatil FILE for its self-check, no argument for its window).
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: AssemblyInformationalVersion(GestorTurmasStandIn.Version)]

internal static class GestorTurmasStandIn {
    internal const string Version = "1.0.0";

    [STAThread]
    public static int Main(string[] args) {
        string dir = null, log = null;
        foreach (string arg in args) {
            if (arg.StartsWith("/DIR=")) dir = arg.Substring(5);
            if (arg.StartsWith("/LOG=")) log = arg.Substring(5);
        }
        if (dir != null) {
            // As the installer: the application goes into DIR, and the Uninstall key keeps DIR.
            Directory.CreateDirectory(dir);
            File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(dir, "GestorTurmas.exe"), true);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{FE1D5A1D-1A7A-47DB-9096-E64AC251BDF8}_is1")) key.SetValue("InstallLocation", dir);
            if (log != null) File.WriteAllText(log, "Versão " + Version + " instalada em " + dir + Environment.NewLine);
            return 0;
        }
        if (args.Length == 2 && args[0] == "--verificar-portatil") {
            File.WriteAllText(args[1], "{\"ok\":true,\"version\":\"" + Version + "\"}");
            return 0;
        }
        if (args.Length != 0) return 2;
        Application.EnableVisualStyles();
        Application.Run(new Form { Text = "Gestor de turmas " + Version, StartPosition = FormStartPosition.CenterScreen });
        return 0;
    }
}

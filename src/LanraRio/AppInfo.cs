using System.Diagnostics;
using System.IO;

namespace LanraRio;

/// <summary>Métadonnées de l'application et raccourcis diagnostics partagés par l'interface.</summary>
internal static class AppInfo
{
    public static string Version => typeof(AppInfo).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    public static string LogsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraRio", "logs");

    public static void OpenLogs()
    {
        Directory.CreateDirectory(LogsDirectory);
        // The directory is created first so the shell always has a folder to open in the default
        // file browser.
        Process.Start(new ProcessStartInfo(LogsDirectory) { UseShellExecute = true });
    }
}

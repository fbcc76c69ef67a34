/*
 * Stores a mode override for each executable. Find normalizes both names and compares them
 * ignoring case, so "Foo.exe" matches "foo"; it returns the first matching profile, or null.
 */
using System.ComponentModel;

namespace LanraRio;

/// <summary>Surcharge mémorisée pour un exécutable foreground.</summary>
public sealed class ApplicationProfile
{
    [Browsable(false)] public string ProcessName { get; set; } = "";
    /// <summary>
    /// The Auto default matches no case in Classify, so such a profile falls through to the process
    /// lists.
    /// </summary>
    public string Mode { get; set; } = Settings.ActivityModes.Auto;
    [Browsable(false)] public string MonitorDevice { get; set; } = "";
}

public static class ApplicationProfileResolver
{
    public static ApplicationProfile? Find(Settings settings, string processName)
    {
        return settings.ApplicationProfiles.FirstOrDefault(profile =>
            string.Equals(ActivityModeController.NormalizeProcess(profile.ProcessName), ActivityModeController.NormalizeProcess(processName),
                StringComparison.OrdinalIgnoreCase));
    }
}

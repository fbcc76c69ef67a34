using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

public class Settings {
    public static class ActivityModes { public const string Auto = "Auto", Normal = "Normal", Gaming = "Gaming", Developer = "Developer"; }
    private static readonly string DefaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanraRio", "settings.json");
    public static Settings Current = Load(DefaultPath);
    public string Accent = "#168CFF"; public string Background = "#000000";
    public double Opacity = 1, CornerRadius = 22, TextScale = 1;
    public double CollapsedW = 190, CollapsedH = 34, ExpandedW = 540, ExpandedH = 190;
    public double TopOffset = 6;
    public double Speed = 0.18;
    public bool ExpandOnHover = true, AlwaysOnTop = true, HideInFullscreen = true;
    public bool ShowClock = true, ShowMedia = true, ShowStats = true, ShowBattery = true, ShowNotes = true;
    public bool Use24h = true;
    public bool ShowDate = true;
    public string Notes = "";
    public bool ShowWeather = true;
    public WeatherLocation? WeatherCity;
    public string MonitorDevice = "";
    public double HorizontalPosition = 0.5;
    public bool ReduceMotion;
    public bool GlobalShortcut = true;
    public bool ShowTimerTab = true;
    public bool ShowAppsTab = true;
    public bool ShowCalendarTab = true;
    public string CompactMode = "Auto", Layout = "Auto";
    public string ActivityMode = "Auto";
    public bool GamingOverlayEnabled = true;
    public bool RtssAutoDetection = true;
    public List<ApplicationProfile> ApplicationProfiles = [];
    public string GamingProcesses = "FortniteClient-Win64-Shipping;VALORANT-Win64-Shipping;cs2;League of Legends;RocketLeague;Minecraft.Windows;GTA5;GTA5_Enhanced;Overwatch;RainbowSix;ApexLegends;r5apex;Cyberpunk2077";
    public string DeveloperProcesses = "Code;Code - Insiders;devenv;rider64;idea64;pycharm64;webstorm64;clion64;goland64;phpstorm64;datagrip64;studio64;WindowsTerminal;wt;pwsh;powershell;cmd";
    public List<string> WidgetOrder = ["Media", "Stats", "Notes"];
    public List<int> TabOrder = [0, 1, 2, 3, 4, 5, 6];
    public bool NotifyEnabled = true, ClipEnabled = true;
    public double NotifySeconds = 2.5;
    public int ClipMax = 20;
    public bool ShowSeconds;
    public bool StartWithWindows;
    public bool CalendarReminders;
    public bool CalendarCompact;
    public List<AppItem> Apps = [];
    private string storagePath = DefaultPath;
    // Parameterless constructor used by deserializers.
    public Settings() { }
    // Default settings bound to a specific storage file.
    public Settings(string settingsPath) => storagePath = settingsPath;
    // Reads settings.json and returns defaults when the file does not yet exist.
    public static Settings Load(string path) {
        try {
            var loadedSettings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true })
                                ?? new Settings();
            loadedSettings.storagePath = path;
            loadedSettings.Normalize();
            return loadedSettings;
        } catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) {
            return new Settings(path);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) {
            // Corrupt or temporarily unavailable settings must not prevent
            // LanraRio from starting with a safe default configuration.
            Trace.TraceError($"Impossible de charger les paramètres LanraRio : {exception}");
            return new Settings(path);
        }
    }
    // Writes to a temporary file first, then replaces the settings file.
    public void Save() {
        Normalize();
        string fullPath = Path.GetFullPath(storagePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        string temporaryPath = fullPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true, IncludeFields = true }));
        File.Move(temporaryPath, fullPath, true);
    }
    public void UpdateStartupRegistration() {
        using var runKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)
            ?? throw new InvalidOperationException("La clé de démarrage de Windows est inaccessible.");
        if (!StartWithWindows) {
            runKey.DeleteValue("LanraRio", throwOnMissingValue: false);
            return;
        }
        string executablePath = Environment.ProcessPath ?? throw new InvalidOperationException("Impossible de déterminer le chemin de l'application.");
        var entryPoint = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name;
        bool dotNetHost = Path.GetFileNameWithoutExtension(executablePath).Equals("dotnet", StringComparison.OrdinalIgnoreCase);
        string startupCommand = dotNetHost && !string.IsNullOrWhiteSpace(entryPoint)
            ? $"\"{executablePath}\" \"{Path.Combine(AppContext.BaseDirectory, entryPoint + ".dll")}\""
            : $"\"{executablePath}\"";
        runKey.SetValue("LanraRio", startupCommand);
    }
    private void Normalize() {
        Accent = IsHexColor(Accent) ? Accent : "#168CFF";
        Background = IsHexColor(Background) ? Background : "#000000";
        Notes ??= "";
        MonitorDevice ??= "";
        ActivityMode = ActivityMode is "Auto" or "Normal" or "Gaming" or "Developer" ? ActivityMode : "Auto";
        GamingProcesses ??= "";
        DeveloperProcesses ??= "";
        ApplicationProfiles = (ApplicationProfiles ?? [])
            .Where(profile => profile != null && !string.IsNullOrWhiteSpace(profile.ProcessName))
            .GroupBy(profile => ActivityModeController.NormalizeProcess(profile.ProcessName), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(128)
            .ToList();
        foreach (var applicationProfile in ApplicationProfiles) {
            applicationProfile.ProcessName = ActivityModeController.NormalizeProcess(applicationProfile.ProcessName);
            applicationProfile.MonitorDevice ??= "";
            applicationProfile.Mode = applicationProfile.Mode is "Auto" or "Normal" or "Gaming" or "Developer" ? applicationProfile.Mode : "Auto";
        }
        HorizontalPosition = Clamp(HorizontalPosition, 0, 1, 0.5);
        CompactMode = CompactMode is "Auto" or "Weather" or "Media" or "Timer" or "None" ? CompactMode : "Auto";
        Layout = Layout is "Auto" or "Cards" or "Stack" ? Layout : "Auto";
        WidgetOrder = [.. (WidgetOrder ?? []).Where(id => id is "Media" or "Stats" or "Notes").Concat(["Media", "Stats", "Notes"]).Distinct()];
        TabOrder = [.. (TabOrder ?? []).Where(id => id is >= 0 and <= 6).Concat([0, 1, 2, 3, 4, 5, 6]).Distinct()];
        if (WeatherCity != null && (string.IsNullOrWhiteSpace(WeatherCity.Name) || !double.IsFinite(WeatherCity.Latitude) ||
            !double.IsFinite(WeatherCity.Longitude) || Math.Abs(WeatherCity.Latitude) > 90 || Math.Abs(WeatherCity.Longitude) > 180))
            WeatherCity = null;
        Opacity = Clamp(Opacity, .3, 1, 1); CornerRadius = Clamp(CornerRadius, 6, 40, 22); TextScale = Clamp(TextScale, .8, 1.6, 1);
        CollapsedW = Clamp(CollapsedW, 120, 320, 190); CollapsedH = Clamp(CollapsedH, 24, 60, 34);
        ExpandedW = Clamp(ExpandedW, 360, 900, 540); ExpandedH = Clamp(ExpandedH, 120, 400, 190);
        TopOffset = Clamp(TopOffset, 0, 40, 6);
        Speed = Clamp(Speed, .05, .5, .18);
        NotifySeconds = Clamp(NotifySeconds, 1, 6, 2.5);
        ClipMax = Math.Clamp(ClipMax, 5, 50);
        Apps ??= [];
        Apps.RemoveAll(app => app is null || string.IsNullOrWhiteSpace(app.Path));
        foreach (var app in Apps) app.Name ??= Path.GetFileNameWithoutExtension(app.Path);
    }
    private static double Clamp(double value, double min, double max, double fallback)
        => double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
    public static bool IsHexColor(string? value) => value is { Length: 7 } && value[0] == '#' && value[1..].All(Uri.IsHexDigit);
}
public class AppItem { public string Name = "", Path = ""; }

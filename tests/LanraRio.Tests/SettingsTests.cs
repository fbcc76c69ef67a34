using System.Text;

namespace LanraRio.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("lanrario-settings").FullName;
    /// <summary>
    /// The "sub" folder does not exist before the first Save, so Save has to create it.
    /// </summary>
    private string SettingsPath => Path.Combine(folder, "sub", "settings.json");

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void MissingFileGivesDefaultsAndSaveThenLoadKeepsTheValues()
    {
        var settings = Settings.Load(SettingsPath);
        Assert.Equal("#168CFF", settings.Accent);
        Assert.Equal(Settings.ActivityModes.Auto, settings.ActivityMode);

        settings.Accent = "#FF0000";
        settings.ActivityMode = Settings.ActivityModes.Gaming;
        settings.WeatherCity = new WeatherLocation("Lyon, Auvergne-Rhône-Alpes, France", 45.75, 4.85);
        settings.Apps.Add(new AppItem { Name = "Bloc-notes", Path = @"C:\Windows\notepad.exe" });
        settings.ApplicationProfiles.Add(new ApplicationProfile { ProcessName = "cs2", Mode = Settings.ActivityModes.Developer, MonitorDevice = @"\\.\DISPLAY2" });
        settings.Save();

        var loaded = Settings.Load(SettingsPath);
        Assert.Equal("#FF0000", loaded.Accent);
        Assert.Equal(Settings.ActivityModes.Gaming, loaded.ActivityMode);
        Assert.Equal(settings.WeatherCity, loaded.WeatherCity);
        Assert.Equal(@"C:\Windows\notepad.exe", Assert.Single(loaded.Apps).Path);
        var profile = Assert.Single(loaded.ApplicationProfiles);
        Assert.Equal((Settings.ActivityModes.Developer, @"\\.\DISPLAY2"), (profile.Mode, profile.MonitorDevice));
    }

    [Fact]
    public void LoadRepairsInvalidValues()
    {
        // The folder is created by hand here because the file is written directly rather than
        // through Save.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, """
            {"Accent":"red","Background":"#12345G","Opacity":7,"CollapsedW":10,"ExpandedH":9999,"ClipMax":500,
             "ActivityMode":"Turbo","CompactMode":"Nope","Layout":"Grid",
             "WidgetOrder":["Notes","Bogus","Notes"],"TabOrder":[6,9,6,-1],
             "ApplicationProfiles":[{"ProcessName":"Game.exe","Mode":"Gaming"},{"ProcessName":"game","Mode":"Normal"},{"ProcessName":" ","Mode":"Gaming"},{"ProcessName":"code","Mode":"Wild"}],
             "WeatherCity":{"Name":"Nulle part","Latitude":123,"Longitude":0},
             "Apps":[{"Name":null,"Path":"/tools/tool.exe"},{"Name":"vide","Path":""}]}
            """, Encoding.UTF8);

        var settings = Settings.Load(SettingsPath);

        Assert.Equal(("#168CFF", "#000000"), (settings.Accent, settings.Background));
        // Out-of-range numbers come back bounded: Opacity 7 gives 1, CollapsedW 10 gives 120,
        // ExpandedH 9999 gives 400 and ClipMax 500 gives 50.
        Assert.Equal((1d, 120d, 400d, 50), (settings.Opacity, settings.CollapsedW, settings.ExpandedH, settings.ClipMax));
        Assert.Equal(("Auto", "Auto", "Auto"), (settings.ActivityMode, settings.CompactMode, settings.Layout));
        // Unknown and repeated widgets are dropped, then missing ones are appended, so [Notes,
        // Bogus, Notes] becomes Notes, Media, Stats.
        Assert.Equal(new[] { "Notes", "Media", "Stats" }, settings.WidgetOrder);
        // In [6, 9, 6, -1], 9, -1 and the second 6 are dropped, 6 stays first and 0 to 5 follow.
        Assert.Equal(new[] { 6, 0, 1, 2, 3, 4, 5 }, settings.TabOrder);
        // "Game.exe" is stored as "Game". The later "game" is dropped as a duplicate whatever its
        // case, the blank name is dropped, and an unknown mode becomes Auto.
        Assert.Equal(new[] { ("Game", "Gaming"), ("code", "Auto") }, settings.ApplicationProfiles.Select(p => (p.ProcessName, p.Mode)));
        // A latitude of 123 is impossible, so the whole location is discarded.
        Assert.Null(settings.WeatherCity);
        // A null name is taken from the path's file name without extension, and the entry with an
        // empty path is removed.
        Assert.Equal("tool", Assert.Single(settings.Apps).Name);
    }

    [Fact]
    public void UnreadableFileGivesDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, "{ pas du json");
        Assert.Equal("#168CFF", Settings.Load(SettingsPath).Accent);
    }
}

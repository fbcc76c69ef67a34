namespace LanraRio.Tests;

public sealed class ActivityModeTests
{
    private sealed class Foreground(string name, int id = 42) : IActivitySource
    {
        public ForegroundActivity Current { get; set; } = new(name, false, id);
        public ForegroundActivity Read() => Current;
    }

    private sealed class Fps(double? value) : IFpsSource
    {
        public FpsReading Read(int processId, string processName) => new(value, "test");
    }

    private static Settings NewSettings() => new(Path.Combine(Path.GetTempPath(), "lanrario-unused.json"))
    {
        GamingProcesses = "cs2;Game.exe", DeveloperProcesses = "Code;devenv"
    };

    [Fact]
    public void ProcessListsChooseTheModeAndTheManualModeWins()
    {
        var settings = NewSettings();
        var source = new Foreground("game.EXE");
        var controller = new ActivityModeController(source);

        Assert.True(controller.Update(settings));
        Assert.Equal((ActivityMode.Gaming, ActivityDetection.ProcessList, "game"), (controller.Mode, controller.Detection, controller.ApplicationName));

        source.Current = new ForegroundActivity("devenv", false, 7);
        controller.Update(settings);
        Assert.Equal(ActivityMode.Developer, controller.Mode);

        settings.ActivityMode = Settings.ActivityModes.Normal;
        controller.Update(settings);
        Assert.Equal((ActivityMode.Normal, ActivityDetection.Manual, false), (controller.Mode, controller.Detection, controller.Automatic));
        Assert.Equal(("devenv", 7), (controller.TargetProcessName, controller.TargetProcessId));
    }

    [Fact]
    public void ProfileOverridesTheProcessLists()
    {
        var settings = NewSettings();
        settings.ApplicationProfiles.Add(new ApplicationProfile { ProcessName = "cs2", Mode = Settings.ActivityModes.Developer });
        var controller = new ActivityModeController(new Foreground("cs2.exe"));
        controller.Update(settings);
        Assert.Equal((ActivityMode.Developer, ActivityDetection.Profile), (controller.Mode, controller.Detection));
    }

    [Fact]
    public void GameMeasuredByRtssIsGamingOnlyWhenFramesAreMeasured()
    {
        var settings = NewSettings();
        var measured = new ActivityModeController(new Foreground("unknown"), isMeasuredGame: GameRecognition.MeasuredByRtss(new Fps(144)));
        measured.Update(settings);
        Assert.Equal((ActivityMode.Gaming, ActivityDetection.MeasuredGame), (measured.Mode, measured.Detection));

        var idle = new ActivityModeController(new Foreground("unknown"), isMeasuredGame: GameRecognition.MeasuredByRtss(new Fps(null)));
        idle.Update(settings);
        Assert.Equal((ActivityMode.Normal, ActivityDetection.None), (idle.Mode, idle.Detection));
    }

    [Fact]
    public void AutomaticChangeWaitsForTheDebounce()
    {
        var now = DateTimeOffset.UnixEpoch;
        var source = new Foreground("notepad");
        var controller = new ActivityModeController(source, TimeSpan.FromSeconds(1), () => now);
        controller.Update(NewSettings());

        source.Current = new ForegroundActivity("cs2", false, 9);
        Assert.False(controller.Update(NewSettings()));
        Assert.Equal((ActivityMode.Normal, (ActivityMode?)ActivityMode.Gaming), (controller.Mode, controller.PendingMode));

        now = now.AddSeconds(1);
        Assert.True(controller.Update(NewSettings()));
        Assert.Equal((ActivityMode.Gaming, 9), (controller.Mode, controller.TargetProcessId));
    }
}

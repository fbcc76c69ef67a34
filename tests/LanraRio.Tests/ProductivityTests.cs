namespace LanraRio.Tests;

public sealed class ProductivityTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2030, 1, 7, 12, 0, 0, TimeSpan.Zero);
    private readonly string folder = Directory.CreateTempSubdirectory("lanrario-productivity").FullName;
    private string StatePath => Path.Combine(folder, "sub", "productivity.json");

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void TasksAreKeptAcrossLoad()
    {
        var workspace = ProductivityWorkspace.Load(StatePath);
        var task = workspace.AddTask(" Rapport ", Now);
        workspace.SetTaskCompleted(task.Id, true);

        var loaded = Assert.Single(ProductivityWorkspace.Load(StatePath).Tasks);
        Assert.Equal(task with { Completed = true }, loaded);
        Assert.Equal("Rapport", loaded.Title);
    }

    [Fact]
    public void PollDueReturnsADueTaskOnceEvenAfterReload()
    {
        var workspace = ProductivityWorkspace.Load(StatePath, () => Now);
        var due = workspace.AddTask("Appeler", Now.AddMinutes(-1));
        workspace.AddTask("Plus tard", Now.AddHours(1));
        workspace.AddTask("Sans échéance");
        workspace.SetTaskCompleted(workspace.AddTask("Faite", Now.AddMinutes(-5)).Id, true);

        Assert.Equal(due.Id, Assert.Single(workspace.PollDue(Now)).Id);
        Assert.Empty(workspace.PollDue(Now));
        var reloaded = ProductivityWorkspace.Load(StatePath);
        Assert.Empty(reloaded.PollDue(Now));
        Assert.Equal("Plus tard", Assert.Single(reloaded.PollDue(Now.AddHours(1))).Title);
    }

    [Theory]
    [InlineData("{ pas du json")]
    [InlineData("""{"Version":1,"Tasks":[],"Projects":[],"History":[],"FocusMinutes":0,"BreakMinutes":5}""")]
    [InlineData("""{"Version":2,"Tasks":[],"Projects":[],"History":[],"FocusMinutes":25,"BreakMinutes":5}""")]
    public void AnInvalidFileIsRefusedAndKept(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, text);

        Assert.Throws<InvalidDataException>(() => ProductivityWorkspace.Load(StatePath));
        Assert.Equal(text, File.ReadAllText(StatePath));
    }

    [Fact]
    public void ADuplicateProjectFolderIsRefused()
    {
        var workspace = ProductivityWorkspace.Load(StatePath);
        var project = Directory.CreateDirectory(Path.Combine(folder, "Projet")).FullName;
        Assert.Equal("Projet", workspace.AddProject(project).Name);

        Assert.Throws<ArgumentException>(() => workspace.AddProject(project + Path.DirectorySeparatorChar));
        Assert.Single(ProductivityWorkspace.Load(StatePath).Projects);
    }

    [Fact]
    public void PomodoroIsRecordedWithinTheMinuteBounds()
    {
        var workspace = ProductivityWorkspace.Load(StatePath, () => Now);
        var entry = workspace.RecordPomodoro(Now.AddMinutes(-25), 25, isBreak: false, completed: true);
        Assert.Equal(Now, entry.EndedAt);
        foreach (var minutes in new[] { 0, 181 })
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => workspace.ConfigurePomodoro(minutes, 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => workspace.ConfigurePomodoro(25, minutes));
            Assert.Throws<ArgumentOutOfRangeException>(() => workspace.RecordPomodoro(Now, minutes, isBreak: true, completed: false));
        }
        workspace.ConfigurePomodoro(180, 1);

        var loaded = ProductivityWorkspace.Load(StatePath);
        Assert.Equal((180, 1), (loaded.FocusMinutes, loaded.BreakMinutes));
        Assert.Equal(entry, Assert.Single(loaded.History));
        loaded.ClearHistory();
        Assert.Empty(ProductivityWorkspace.Load(StatePath).History);
    }
}

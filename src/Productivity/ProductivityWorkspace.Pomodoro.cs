public sealed partial class ProductivityWorkspace
{
    /// <summary>
    /// Both durations are checked against the 1–180 range before Change, so one invalid value
    /// leaves both unchanged.
    /// </summary>
    public void ConfigurePomodoro(int focusMinutes, int breakMinutes)
    {
        Minutes(focusMinutes); Minutes(breakMinutes);
        Change(s => { s.FocusMinutes = focusMinutes; s.BreakMinutes = breakMinutes; });
    }
    public PomodoroEntry RecordPomodoro(DateTimeOffset startedAt, int minutes, bool isBreak, bool completed)
    {
        Minutes(minutes);
        // The end time comes from the injected clock and is clamped to startedAt, which keeps
        // EndedAt >= StartedAt as Validate requires.
        DateTimeOffset end = clock();
        if (end < startedAt) end = startedAt;
        var entry = new PomodoroEntry(Guid.NewGuid(), startedAt, end, minutes, isBreak, completed);
        // The oldest entries are dropped first. At 301 entries, one is removed from index 0.
        Change(s => { s.History.Add(entry); if (s.History.Count > MaxHistory) s.History.RemoveRange(0, s.History.Count - MaxHistory); });
        return entry;
    }
    public void ClearHistory() => Change(s => s.History.Clear());
}

/// <summary>
/// Immutable records for a to-do task, a timed focus or break session, and a favourite project
/// folder.
/// </summary>
public sealed record ProductivityTask(Guid Id, string Title, DateTimeOffset? DueAt, bool Completed, DateTimeOffset? NotifiedAt);
public sealed record PomodoroEntry(Guid Id, DateTimeOffset StartedAt, DateTimeOffset EndedAt, int Minutes, bool IsBreak, bool Completed);
public sealed record ProductivityProject(Guid Id, string Name, string Folder);

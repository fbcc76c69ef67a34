/// <summary>
/// Outcome of a captured process run, including its cancellation, timeout and truncation flags.
/// </summary>
public sealed record WorkspaceProcessResult(
    int? ExitCode,
    string Output,
    bool Cancelled,
    bool TimedOut,
    bool OutputTruncated);
public enum WorkspaceBuildCommand
{
    Build,
    Test
}

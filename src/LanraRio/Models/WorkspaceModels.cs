/*
 * Immutable record of a process run's exit code, output and cancel, timeout or truncation flags.
 */
using System.Text.Json.Serialization;
using System.Windows;

namespace LanraRio.Models;

public sealed record WorkspaceProcessResult(
    int? ExitCode,
    string Output,
    bool Cancelled,
    bool TimedOut,
    bool Truncated);

/*
 * Immutable positional records describing tasks, projects with a folder, and timed pomodoro work
 * or break sessions.
 */
using System;
using System.Text.Json.Serialization;

namespace LanraRio.Models;

/// <summary>
/// Completed and NotifiedAt may be omitted at construction and then default to false and null.
/// </summary>
public sealed record ProductivityTask(
    Guid Id,
    string Title,
    DateTimeOffset? DueAt,
    bool Completed = false,
    DateTimeOffset? NotifiedAt = null);

public sealed record ProductivityProject(
    Guid Id,
    string Name,
    string Folder);

public sealed record PomodoroEntry(
    Guid Id,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    int Minutes,
    bool IsBreak,
    bool Completed);

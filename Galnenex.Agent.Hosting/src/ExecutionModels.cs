/*
 * Immutable records describe one execution at three stages: while running, as progress with line
 * counts, the command and pause state, and once finished with its duration, status and optional
 * error.
 */
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Hosting;

public sealed record RunningExecution(
    string ExecutionId,
    string TaskName,
    DateTimeOffset StartedAt);

public sealed record ExecutionProgress(
    string ExecutionId,
    string TaskName,
    DateTimeOffset StartedAt,
    int Line,
    int TotalLines,
    string Command,
    bool IsPaused,
    string? PauseMessage = null);

public sealed record FinishedExecution(
    string ExecutionId,
    string TaskName,
    DateTimeOffset StartedAt,
    TimeSpan Duration,
    ExecutionStatus Status,
    string? Error);

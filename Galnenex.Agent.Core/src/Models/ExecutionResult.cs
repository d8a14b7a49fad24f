namespace Galnenex.Agent.Core.Models;

/// <summary>How a run ended and what it returned; only a failed run carries an <see cref="Error"/>.</summary>
public sealed record ExecutionResult(
    ExecutionStatus Status,
    IReadOnlyDictionary<string, object?> Outputs,
    ExecutionError? Error = null);

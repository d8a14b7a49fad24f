namespace Galnenex.Agent.Core.Models;

public sealed record ExecutionResult(
    ExecutionStatus Status,
    IReadOnlyDictionary<string, object?> Outputs,
    ExecutionError? Error);

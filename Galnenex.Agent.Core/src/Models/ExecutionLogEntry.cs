namespace Galnenex.Agent.Core.Models;

/// <summary>Запись журнала запуска для UI.</summary>
public sealed record ExecutionLogEntry(
    DateTimeOffset Timestamp,
    ExecutionLogLevel Level,
    string Message,
    int? Line = null,
    string? CommandType = null);

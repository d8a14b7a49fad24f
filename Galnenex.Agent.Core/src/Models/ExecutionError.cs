namespace Galnenex.Agent.Core.Models;

/// <summary>
/// Снимок контекста на момент сбоя: текущие переменные сессии и последний кадр экрана.
/// </summary>
public sealed record FailureSnapshot(
    IReadOnlyDictionary<string, object?> Variables,
    ScreenPicture? Screen);

/// <summary>Ошибка выполнения с контекстом (строка, тип команды, время, снимок).</summary>
public sealed record ExecutionError(
    string Message,
    int? CommandLine,
    string? CommandType,
    DateTimeOffset Timestamp,
    FailureSnapshot? Snapshot = null,
    ErrorType Type = ErrorType.System);

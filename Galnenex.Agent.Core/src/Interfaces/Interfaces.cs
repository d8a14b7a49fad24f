/*
 * Declares immutable records for requesting a human task and reporting its state, plus records
 * describing AI fields and pictures. InMemoryTaskResolver builds a name-keyed dictionary once at
 * construction and answers each lookup from it without further I/O.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Galnenex.Agent.Core.Interfaces;

public sealed record HumanTaskRequest(
    string Title,
    string? Description,
    string? Fields,
    string? Required,
    string? ReadOnly,
    object? Values,
    IReadOnlyList<string>? Outcomes,
    IReadOnlyList<string>? Assignees,
    double TimeoutMinutes,
    HumanTaskFile? File,
    bool CancelWithRun);

public sealed record HumanTaskFieldInfo(string Name, string Type);

public sealed record HumanTaskState(
    int Id,
    string Title,
    string Status,
    string? Outcome,
    string? CompletedBy,
    DateTimeOffset? CompletedAt,
    IReadOnlyList<HumanTaskFieldInfo> Fields,
    IReadOnlyDictionary<string, object?> Values);

public sealed class InMemoryTaskResolver : ITaskResolver
{
    private readonly Dictionary<string, ResolvedTask> _tasks;

    public InMemoryTaskResolver(IEnumerable<ResolvedTask> tasks)
    {
        // Names are matched ignoring case, so "Review" and "review" count as one key and
        // ToDictionary throws ArgumentException if both appear in the input.
        _tasks = tasks.ToDictionary(task => task.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An unknown name yields a completed task whose result is null rather than an exception.
    /// </summary>
    public Task<ResolvedTask?> ResolveAsync(string name, CancellationToken cancellationToken)
        => Task.FromResult(_tasks.GetValueOrDefault(name));
}

public sealed record AiField(string Name, string Type, IReadOnlyList<AiField>? Columns = null);

public sealed record AiPicture(string ContentType, byte[] Data);

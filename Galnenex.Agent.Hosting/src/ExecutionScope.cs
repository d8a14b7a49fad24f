using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// The server run the current code belongs to. Set when a run starts and carried along its
/// awaits, so the server-backed clients can say which run asks without being handed the context.
/// </summary>
public static class ExecutionScope
{
    private static readonly AsyncLocal<string?> Current = new();

    /// <summary>The execution id of the server run in progress here; null outside one.</summary>
    public static string? ExecutionId
    {
        get => Current.Value;
        set => Current.Value = value;
    }
}

/// <summary>
/// The tasks a run may call with <c>runtask</c>: the ones the server sent with that run (and the
/// run's own task), for as long as the run lasts.
/// </summary>
public sealed class ExecutionScopeTaskResolver : ITaskResolver
{
    private static readonly AsyncLocal<InMemoryTaskResolver?> Current = new();

    /// <summary>Makes <paramref name="tasks"/> resolvable in this run until the result is disposed.</summary>
    public static IDisposable Use(IEnumerable<ResolvedTask> tasks)
    {
        var previous = Current.Value;
        // A task sent twice under one name is one task: the first one wins.
        Current.Value = new InMemoryTaskResolver(tasks.DistinctBy(task => task.Name, StringComparer.OrdinalIgnoreCase));
        return new Scope(previous);
    }

    /// <summary>The task of that name sent with the run; null when the run has none.</summary>
    public Task<ResolvedTask?> ResolveAsync(string name, CancellationToken cancellationToken) =>
        Current.Value is { } tasks ? tasks.ResolveAsync(name, cancellationToken) : Task.FromResult<ResolvedTask?>(null);

    private sealed class Scope(InMemoryTaskResolver? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}

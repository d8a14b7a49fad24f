using System;
using System.Threading;
using System.Threading.Tasks;
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Client to the work-item queue.</summary>
public interface IWorkQueueClient
{
    /// <summary>Adds one work item to <paramref name="queue"/>. Returns the id and whether it was deduplicated.</summary>
    Task<(string? Id, bool Deduplicated)> AddAsync(string queue, object? data, string? reference, int priority, DateTimeOffset? due, CancellationToken cancellationToken);

    /// <summary>Claims the next ready item, or null when none is ready.</summary>
    Task<WorkItem?> NextAsync(string queue, CancellationToken cancellationToken);

    /// <summary>Marks an item done with the result.</summary>
    Task CompleteAsync(string itemId, object? result, CancellationToken cancellationToken);

    /// <summary>Marks an item failed with the reason. Returns true when it was requeued for retry.</summary>
    Task<bool> FailAsync(string itemId, string reason, bool allowRetry, CancellationToken cancellationToken);

    /// <summary>Counts items in the queue, optionally filtered by status.</summary>
    Task<int> CountAsync(string queue, string? status, CancellationToken cancellationToken);
}

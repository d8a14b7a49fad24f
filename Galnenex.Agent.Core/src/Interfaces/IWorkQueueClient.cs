using System;
using System.Threading;
using System.Threading.Tasks;
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Client to the work-item queue.</summary>
public interface IWorkQueueClient
{
    /// <summary>Adds one work item to <paramref name="queue"/>. Returns the id and whether a new item was made: false when
    /// the queue already held an item with that reference, whose id comes back instead.</summary>
    Task<(string? Id, bool Added)> AddAsync(string queue, object? data, string? reference, int priority, DateTimeOffset? due, CancellationToken cancellationToken);

    /// <summary>Claims the next ready item, or null when none is ready.</summary>
    Task<WorkItem?> NextAsync(string queue, CancellationToken cancellationToken);

    /// <summary>Marks an item done with the result; <paramref name="due"/>, when given, is the item's new due moment.</summary>
    Task CompleteAsync(string itemId, object? result = null, DateTimeOffset? due = null, CancellationToken cancellationToken = default);

    /// <summary>Marks an item failed with the reason. Returns true when it was requeued for retry, not before
    /// <paramref name="due"/> when one is given.</summary>
    Task<bool> FailAsync(string itemId, string reason, bool allowRetry, DateTimeOffset? due = null, CancellationToken cancellationToken = default);

    /// <summary>Counts items in the queue, optionally filtered by status.</summary>
    Task<int> CountAsync(string queue, string? status, CancellationToken cancellationToken);
}

/*
 * Keeps a rolling, lock-guarded log of the latest 1000 timestamped agent messages and notifies
 * subscribers of each new entry.
 */
using System;
using System.Collections.Generic;
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Hosting;

public sealed record AgentActivity(DateTimeOffset Timestamp, ExecutionLogLevel Level, string Message);

public sealed class AgentActivityLog
{
    private const int Capacity = 1000;

    private readonly Queue<AgentActivity> _entries = new();

    public event Action<AgentActivity>? Added;

    public IReadOnlyList<AgentActivity> Entries
    {
        get
        {
            lock (_entries)
            {
                // Copies under the lock, so callers get a snapshot that later adds can't change.
                return [.. _entries];
            }
        }
    }

    public void Add(ExecutionLogLevel level, string message)
    {
        var entry = new AgentActivity(DateTimeOffset.Now, level, message);
        lock (_entries)
        {
            _entries.Enqueue(entry);
            // The 1001st entry evicts the oldest, so the count stays at 1000.
            if (_entries.Count > Capacity)
            {
                _entries.Dequeue();
            }
        }

        // Raised outside the lock, so a slow handler can't block other threads adding entries.
        Added?.Invoke(entry);
    }
}

using System.Threading;

namespace Galnenex.Agent.Execution.Context;

/// <summary>
/// Lets the agent pause and continue a running flow: a human checks something in the
/// system, the flow waits until they say to go on. Every change of state is broadcast.
/// </summary>
public sealed class ExecutionControl
{
    private readonly object _gate = new();
    private TaskCompletionSource? _resume;
    private string? _message;

    /// <summary>Raised with the new paused state and message, from the thread that changed it.</summary>
    public event Action<bool, string?>? Changed;

    /// <summary>True while a pause is in effect.</summary>
    public bool IsPaused
    {
        get { lock (_gate) return _resume != null; }
    }

    /// <summary>The note left by whoever paused, kept until the run continues.</summary>
    public string? Message
    {
        get { lock (_gate) return _message; }
    }

    /// <summary>Stops commands from starting until <see cref="Resume"/>; false if already paused.</summary>
    public bool Pause(string? message = null)
    {
        lock (_gate)
        {
            if (_resume != null)
                return false;

            // Continuations run asynchronously so that Resume, which completes this source, never
            // runs a waiting command on its own thread while the caller still expects it to
            // return.
            _resume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _message = string.IsNullOrWhiteSpace(message) ? null : message;
        }

        // Raised outside the lock so a handler that reads IsPaused or calls Resume cannot
        // deadlock. It is passed the message as given, even when a blank one was stored as null.
        Changed?.Invoke(true, message);
        return true;
    }

    /// <summary>Lets the run go on from a Pause command or from here; false if not paused.</summary>
    public bool Resume()
    {
        TaskCompletionSource? resume;
        lock (_gate)
        {
            // The source is taken and cleared under the lock, so only one of two racing Resume
            // calls completes it and raises Changed.
            resume = _resume;
            _resume = null;
            _message = null;
        }

        if (resume == null)
            return false;

        resume.TrySetResult();
        Changed?.Invoke(false, null);
        return true;
    }

    /// <summary>Waits while paused; lets the run be stopped while it sits there.</summary>
    public Task WaitIfPausedAsync(CancellationToken cancellationToken)
    {
        Task? resume;
        lock (_gate)
        {
            // This captures the task at this moment. A Pause that comes after this read does not
            // hold back this caller, only the next one.
            resume = _resume?.Task;
        }

        return resume is null ? Task.CompletedTask : resume.WaitAsync(cancellationToken);
    }
}

/*
 * Marks the host as busy across processes by keeping a named system event open while the host has
 * a current execution. Start hooks Update to the host's Changed event and runs it once; Update,
 * under a lock, creates or disposes the event to match, and IsBusy reports whether the event
 * exists.
 */
using System.Threading;

namespace Galnenex.Agent.Hosting;

public sealed class ExecutionBusySignal : IDisposable
{
    public const string Name = @"Global\Galnenex.Agent.Busy";

    private readonly ExecutionHost _host;
    private readonly object _gate = new();

    private EventWaitHandle? _event;

    public ExecutionBusySignal(ExecutionHost host)
    {
        _host = host;
    }

    public static bool IsBusy()
    {
        // Opening succeeds only while some process still holds the event, and the signal state is
        // never read; the opened handle is closed at once, and the helper returns true to complete
        // the check.
        return EventWaitHandle.TryOpenExisting(Name, out EventWaitHandle? handle) && Dispose(handle);
    }

    public void Start()
    {
        _host.Changed += Update;
        Update();
    }

    public void Dispose()
    {
        _host.Changed -= Update;
        lock (_gate)
        {
            _event?.Dispose();
            _event = null;
        }
    }

    private void Update()
    {
        lock (_gate)
        {
            if (_host.Current != null && _event == null)
            {
                _event = new EventWaitHandle(false, EventResetMode.ManualReset, Name);
                return;
            }

            if (_host.Current == null && _event != null)
            {
                _event.Dispose();
                _event = null;
            }
        }
    }

    private static bool Dispose(EventWaitHandle handle)
    {
        handle.Dispose();
        return true;
    }
}

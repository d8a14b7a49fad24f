namespace Galnenex.Agent.Hosting;

/// <summary>
/// A desktop recording, held for the length of the recording.
/// </summary>
public interface IDesktopRecorder
{
    /// <summary>
    /// skipProcess returns true for a process string to leave out; an editorWindow of zero passes
    /// no window handle.
    /// </summary>
    IDesktopRecording Start(Func<string, bool> skipProcess, nint editorWindow = 0);
}

public interface IDesktopRecording : IAsyncDisposable
{
    /// <summary>
    /// Raised when the recording asks to be stopped.
    /// </summary>
    event Action? StopRequested;

    /// <summary>
    /// Ends the recording and returns its steps.
    /// </summary>
    Task<IReadOnlyList<DesktopRecordedStep>> StopAsync();
}

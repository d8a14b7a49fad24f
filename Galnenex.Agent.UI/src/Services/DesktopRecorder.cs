using System.Windows;
using Microsoft.Extensions.Logging;
using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// Builds a <see cref="DesktopRecordingSession"/> and starts it on the UI thread.
/// </summary>
public sealed class DesktopRecorder : IDesktopRecorder
{
    private readonly ILogger<DesktopRecorder> _logger;

    public DesktopRecorder(ILogger<DesktopRecorder> logger) => _logger = logger;

    /// <summary>
    /// Invoke blocks until the session has started on the UI thread, so the returned session is
    /// already running.
    /// </summary>
    public IDesktopRecording Start(Func<string, bool> skipProcess, IntPtr editorWindow = default)
    {
        var session = new DesktopRecordingSession(skipProcess, editorWindow, _logger);
        Application.Current.Dispatcher.Invoke(session.Start);
        return session;
    }
}

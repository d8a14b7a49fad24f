using System.ComponentModel;
using System.Text.Json;

namespace Galnenex.Agent.Sessions;

/// <summary>
/// Keeps one tray in every signed-in session. The service runs as SYSTEM in session 0, where the
/// desktop and the user's tray are out of reach, so every session gets its own agent, started as
/// the session's user. A tray its user closes stays closed, unless the machine is an unattended
/// robot: then nobody is there to start it again, so the supervisor does.
/// </summary>
public sealed class SessionSupervisor(IWindowsSessions sessions, IUserProcessLauncher launcher,
    SupervisorOptions options, TimeProvider time, ILogger<SessionSupervisor> logger)
{
    /// <summary>Puts the tray in machine mode (the tray's AgentUiMode.MachineArgument), wherever it is installed.</summary>
    private const string TrayArguments = "--machine";

    /// <summary>A tray that ends right after starting, or cannot be started, is not retried in a tight loop.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    private readonly Dictionary<int, Tracked> _sessions = [];
    private string? _settingsProblem;

    /// <summary>One pass over the sessions: starts the tray where it is missing and due.</summary>
    public void Check()
    {
        var now = time.GetUtcNow();
        var unattended = Unattended();
        var current = sessions.SignedIn();
        // A session that ended is forgotten: signing in again, even under the same id, is a new
        // sign-in that gets a tray again.
        foreach (var ended in _sessions.Keys.Except(current.Select(session => session.Id)).ToList())
        {
            _sessions.Remove(ended);
        }

        foreach (var session in current)
        {
            if (!_sessions.TryGetValue(session.Id, out var tracked))
            {
                _sessions[session.Id] = tracked = new Tracked();
            }

            // A tray the user started, or one left from before a service restart, counts too.
            if (launcher.IsRunning(session.Id, options.TrayPath))
            {
                tracked.HasRun = true;
                continue;
            }

            if ((tracked.HasRun && !unattended) || now - tracked.LastAttempt < RetryAfter)
            {
                continue;
            }

            tracked.LastAttempt = now;
            try
            {
                var process = launcher.Start(session.Id, options.TrayPath, TrayArguments);
                logger.LogInformation("{What} the agent for {User} in session {Session} (process {Process})",
                    tracked.HasRun ? "Restarted" : "Started", session.UserName, session.Id, process);
                tracked.HasRun = true;
            }
            catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
            {
                logger.LogWarning("Could not start the agent for {User} in session {Session}: {Error}",
                    session.UserName, session.Id, ex.Message);
            }
        }
    }

    /// <summary>
    /// A settings file that cannot be read counts as attended: the trays are still started at
    /// sign-in, and the problem is logged once rather than on every pass.
    /// </summary>
    private bool Unattended()
    {
        try
        {
            var unattended = options.Unattended();
            _settingsProblem = null;
            return unattended;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException)
        {
            if (_settingsProblem != ex.Message)
            {
                _settingsProblem = ex.Message;
                logger.LogWarning("Could not read whether this machine is unattended: {Error}", ex.Message);
            }
            return false;
        }
    }

    private sealed class Tracked
    {
        /// <summary>The tray was seen running or was started in this session.</summary>
        public bool HasRun { get; set; }

        public DateTimeOffset LastAttempt { get; set; } = DateTimeOffset.MinValue;
    }
}

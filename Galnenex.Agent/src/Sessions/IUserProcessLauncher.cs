namespace Galnenex.Agent.Sessions;

/// <summary>
/// Starts a program inside a user's session, as that user, and tells whether it runs there; an
/// interface so the supervisor's rules do not depend on Windows.
/// </summary>
public interface IUserProcessLauncher
{
    /// <summary>Starts <paramref name="path"/> in the session as the user signed in there.</summary>
    /// <returns>The id of the new process.</returns>
    int Start(int sessionId, string path, string arguments);

    /// <summary>Whether a process of the program runs in the session, whoever started it.</summary>
    bool IsRunning(int sessionId, string path);
}

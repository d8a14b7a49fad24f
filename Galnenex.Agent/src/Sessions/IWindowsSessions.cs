namespace Galnenex.Agent.Sessions;

/// <summary>
/// The sessions users are signed in to, as the service in session 0 sees them; an interface so the
/// supervisor's rules do not depend on Windows.
/// </summary>
public interface IWindowsSessions
{
    /// <summary>Every session with a signed-in user, connected or not: a robot's session may be disconnected.</summary>
    IReadOnlyList<SignedInSession> SignedIn();
}

/// <param name="UserName">DOMAIN\user, for the log.</param>
public sealed record SignedInSession(int Id, string UserName);

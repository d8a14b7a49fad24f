namespace Galnenex.Agent.Updates;

/// <summary>
/// What <see cref="UpdatePolicy"/> tells the updater to do with the offered release; the updater
/// also uses it to choose when to ask again.
/// </summary>
public enum UpdateDecision
{
    /// <summary>Nothing newer is offered, or auto-update is off.</summary>
    None,

    /// <summary>A newer release is offered and nothing is running: install it now.</summary>
    Install,

    /// <summary>A newer release is offered but a task is running; asked again soon.</summary>
    WaitUntilIdle,

    /// <summary>The same release failed to install a short while ago; not tried again yet.</summary>
    RecentlyFailed,
}

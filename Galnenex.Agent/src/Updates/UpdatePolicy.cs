namespace Galnenex.Agent.Updates;

/// <summary>Decides whether a monitored agent should move to a newer release.</summary>
/// <remarks>
/// Kept apart from the side-effecting loop so the rules — auto-update switched on, a failed
/// attempt that should not repeat, an update that must wait for a free agent — can be
/// verified without downloading anything.
/// </remarks>
public static class UpdatePolicy
{
    /// <summary>How long to wait before retrying an install of the same release that just failed.</summary>
    public static readonly TimeSpan RetryFailedAfter = TimeSpan.FromHours(6);

    /// <summary>What to do about the release that is offered.</summary>
    /// <param name="current">Version of the running agent build.</param>
    /// <param name="info">Release policy for this agent, if known.</param>
    /// <param name="busy">True while the agent must not be interrupted.</param>
    /// <param name="lastAttempt">Release and time of the most recent failed install, if any.</param>
    /// <param name="now">Current time, supplied so rules stay testable.</param>
    public static UpdateDecision Decide(
        Version current, AgentUpdateInfo? info, bool busy,
        (Version Version, DateTimeOffset At)? lastAttempt, DateTimeOffset now)
    {
        // Any of these means there is nothing to do: no info, auto-update switched off, no
        // installer, or a version that will not parse.
        if (info is not { AutoUpdate: true, Installer: { } installer }
            || !Version.TryParse(installer.Version, out var available))
            return UpdateDecision.None;
        // Without Normalize, "1.2" would count as older than "1.2.0", because Version treats a
        // missing component as -1.
        if (Normalize(available) <= Normalize(current))
            return UpdateDecision.None;
        // Only a failure of this same release blocks it, and only for six hours; one that failed
        // at 09:00 may run again from 15:00. A newer release is tried at once.
        if (lastAttempt is (var failedVersion, var failedAt)
            && Normalize(failedVersion) == Normalize(available)
            && now - failedAt < RetryFailedAfter)
            return UpdateDecision.RecentlyFailed;
        // Busy is checked last, so a recent failure is still reported while the agent is busy.
        return busy ? UpdateDecision.WaitUntilIdle : UpdateDecision.Install;
    }

    /// <summary>Treats unspecified Minor, Build and Revision components as 0.</summary>
    public static Version Normalize(Version version)
        => new(version.Major, Math.Max(version.Minor, 0), Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}

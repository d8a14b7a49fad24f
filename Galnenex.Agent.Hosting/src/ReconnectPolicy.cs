namespace Galnenex.Agent.Hosting;

/// <summary>
/// How the agent keeps trying to reach its server: quickly at first, then less and less often;
/// a server that refuses this agent (a wrong token, a revoked agent) is asked again only now and
/// then, because it will answer the same until someone changes something.
/// </summary>
public static class ReconnectPolicy
{
    /// <summary>How long a refused agent waits before it asks again.</summary>
    public static readonly TimeSpan RefusedDelay = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(60);

    // What the server says when it refuses, and what the person at the agent can do about it.
    private static readonly (string Marker, string Advice)[] Refusals =
    [
        ("registration token", "Check the registration token in Settings: an administrator finds it under Administration → Agents."),
        ("agent secret", "This machine's agent secret is not the one the server knows: ask an administrator to reset the agent, then enter a new registration token."),
        ("revoked", "An administrator revoked this agent: ask for a new registration token."),
        ("disabled", "An administrator disabled this agent on the server."),
        ("not allowed", "The server does not allow this agent to connect: ask an administrator."),
    ];

    /// <summary>Whether the error is the server refusing this agent, rather than the server not being there.</summary>
    public static bool IsPermanentRefusal(string? error) =>
        error is not null && Refusals.Any(refusal => error.Contains(refusal.Marker, StringComparison.OrdinalIgnoreCase));

    /// <summary>1, 2, 4 … seconds after the first, second, third … failure in a row, at most a minute.</summary>
    public static TimeSpan DelayFor(int failures)
    {
        var seconds = Math.Pow(2, Math.Clamp(failures - 1, 0, 16));
        return TimeSpan.FromSeconds(Math.Min(seconds, MaxDelay.TotalSeconds));
    }

    /// <summary>What to do about a refusal, in words for the person at the agent.</summary>
    public static string AdviceFor(string? refusal) =>
        Refusals.FirstOrDefault(known => refusal?.Contains(known.Marker, StringComparison.OrdinalIgnoreCase) == true).Advice
        ?? "Ask an administrator to check this agent on the server (Administration → Agents).";
}

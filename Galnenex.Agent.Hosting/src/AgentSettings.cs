namespace Galnenex.Agent.Hosting;

/// <summary>
/// What the agent needs to reach its server and who it is there. The store fills it in; the
/// settings window and the local command line change a <see cref="Clone"/> and save that.
/// </summary>
public sealed class AgentSettings
{
    public string ServerUrl { get; set; } = string.Empty;

    public string AgentName { get; set; } = Environment.MachineName;

    public bool StartWithWindows { get; set; } = true;

    public bool Unattended { get; set; }

    /// <summary>Plain-http updates are allowed unless an administrator turned them off (UPDATEOVERHTTP=0).</summary>
    public bool AllowHttpUpdates { get; set; } = true;

    /// <summary>The machine's own key: the server tells this machine from others by it.</summary>
    public string MachineKey { get; set; } = string.Empty;

    /// <summary>The token an administrator handed out for the first connection.</summary>
    public string RegistrationToken { get; set; } = string.Empty;

    /// <summary>The secret the server gave this machine; from then on it stands in for the token.</summary>
    public string AgentSecret { get; set; } = string.Empty;

    /// <summary>
    /// Why the identity (key, token, secret) could not be read, when it could not: the connection
    /// says so instead of asking for settings that are already there.
    /// </summary>
    public string? IdentityError { get; set; }

    /// <summary>
    /// A server, a name and a way to prove who we are (a token, or the secret that replaced it);
    /// an identity that could not be read leaves the settings incomplete.
    /// </summary>
    public bool IsComplete =>
        IdentityError is null
        && !string.IsNullOrWhiteSpace(ServerUrl)
        && !string.IsNullOrWhiteSpace(AgentName)
        && (RegistrationToken.Length > 0 || AgentSecret.Length > 0);

    public AgentSettings Clone() => (AgentSettings)MemberwiseClone();

    /// <summary>
    /// Whether a connection made with <paramref name="other"/> would be the same one: only the
    /// display settings differ.
    /// </summary>
    public bool SameConnectionAs(AgentSettings other) =>
        string.Equals(ServerUrl.Trim().TrimEnd('/'), other.ServerUrl.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
        && AgentName == other.AgentName
        && MachineKey == other.MachineKey
        && RegistrationToken == other.RegistrationToken
        && AgentSecret == other.AgentSecret
        && IdentityError == other.IdentityError;
}

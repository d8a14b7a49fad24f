using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.Hosting;

/// <summary>The state of the agent's connection to the backend.</summary>
public enum ConnectionState
{
    Stopped,
    Connecting,
    Connected,
    /// <summary>
    /// Set while the server decides; its answer arrives on agent:approval.
    /// </summary>
    AwaitingApproval,
    Disconnected,
    Refused,
}

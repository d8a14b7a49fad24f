using System.Net;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Decides whether a browser-bridge peer is admitted, given its own address and the address it reached us on.
/// </summary>
public interface IBridgePeers
{
    /// <summary>
    /// Null admits the peer; any other value is the refusal reason.
    /// </summary>
    string? Refusal(IPEndPoint remote, IPEndPoint local);
}

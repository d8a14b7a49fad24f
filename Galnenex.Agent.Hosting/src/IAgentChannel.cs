namespace Galnenex.Agent.Hosting;

/// <summary>
/// How the runtime talks to the backend.
/// </summary>
public interface IAgentChannel
{
    /// <summary>
    /// The bool tells the caller whether the event was emitted.
    /// </summary>
    Task<bool> EmitAsync(string eventName, object payload, CancellationToken cancellationToken = default);
}

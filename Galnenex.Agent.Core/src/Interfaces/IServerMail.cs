/*
 * Sends a ServerMailMessage under a timeout and cancellation token, returning a string.
 */
namespace Galnenex.Agent.Core.Interfaces;

public interface IServerMail
{
    Task<string> SendAsync(ServerMailMessage message, TimeSpan timeout, CancellationToken cancellationToken);
}

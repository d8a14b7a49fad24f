/*
 * Sends one AI request, bounded by a timeout and a cancellation token.
 */
namespace Galnenex.Agent.Core.Interfaces;

public interface IAiClient
{
    Task<AiAnswer> AskAsync(AiRequest request, TimeSpan timeout, CancellationToken cancellationToken);
}

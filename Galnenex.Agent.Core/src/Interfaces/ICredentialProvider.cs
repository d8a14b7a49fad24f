/*
 * Fetches a named credential's secret from a named vault, cancellable by token.
 */
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Core.Interfaces;

public interface ICredentialProvider
{
    Task<CredentialSecret> GetAsync(string vault, string credential, CancellationToken cancellationToken);
}

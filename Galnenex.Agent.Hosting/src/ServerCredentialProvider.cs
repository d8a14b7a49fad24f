using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Reads vault credentials from the Melvedex server: the vaults live there, and the server
/// decides whether the run asking may have the credential. Works only inside a server run.
/// </summary>
public sealed class ServerCredentialProvider(IServiceProvider services) : ICredentialProvider
{
    public const string RequestEvent = "credential:request";

    public async Task<CredentialSecret> GetAsync(string vault, string credential, CancellationToken cancellationToken)
    {
        var executionId = ExecutionScope.ExecutionId
            ?? throw new InvalidOperationException("Vault credentials can only be read while the agent runs a task from the server");
        var connection = services.GetRequiredService<AgentConnection>();
        var reply = await connection.RequestAsync(RequestEvent, new { executionId, vault, name = credential }, cancellationToken)
            ?? throw new InvalidOperationException($"The server did not answer the request for credential '{credential}'");
        if (!(reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
            throw new InvalidOperationException(AgentConnection.ReadString(reply, "reason") ?? AgentConnection.ReadString(reply, "error") ?? $"The credential '{credential}' could not be read from vault '{vault}'");
        return new CredentialSecret(AgentConnection.ReadString(reply, "username") ?? string.Empty, AgentConnection.ReadString(reply, "password") ?? string.Empty);
    }
}

/*
 * Abstracts loading the agent's identity and storing a secret string it receives.
 */
namespace Galnenex.Agent.Hosting;

public interface IAgentIdentityStore
{
    AgentIdentity Load();

    void StoreSecret(string secret);
}

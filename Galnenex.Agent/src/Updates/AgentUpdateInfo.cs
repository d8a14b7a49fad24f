namespace Galnenex.Agent.Updates;

/// <summary>
/// The answer to agents asking for the update: whether auto-update is on and the published
/// installer the agent applies.
/// </summary>
public sealed record AgentUpdateInfo(bool AutoUpdate, AgentInstaller Installer);

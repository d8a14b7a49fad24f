namespace Galnenex.Agent.Updates;

/// <summary>One Windows Installer package of an agent release.</summary>
public sealed record AgentInstaller(
    string FileName,
    string Version,
    string Url,
    long SizeBytes,
    string Sha256,
    string? Signature = null);

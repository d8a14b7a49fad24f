/*
 * Immutable record pairing a process id and image with an optional session and user name.
 */
namespace Galnenex.Agent.Sessions;

public sealed record IdentityClient(int ProcessId, string Image, int? SessionId, string? UserName);

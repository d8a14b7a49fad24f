namespace Galnenex.Agent.Sessions;

/// <summary>Whether autologon is on, for which account, and whether a password is stored for it.</summary>
public sealed record AutoLogonStatus(bool Enabled, string? User, bool PasswordStored);

namespace Galnenex.Agent.Sessions;

/// <param name="TrayPath">The full path of the tray program started in every session.</param>
/// <param name="Unattended">
/// Asked on every check, so a change of the machine settings applies without restarting the
/// service.
/// </param>
public sealed record SupervisorOptions(string TrayPath, Func<bool> Unattended);

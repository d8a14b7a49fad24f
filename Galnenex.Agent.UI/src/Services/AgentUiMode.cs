using System.Security.Principal;
using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// How this process runs, worked out once from the command line.
/// </summary>
public sealed record AgentUiMode(bool Machine, bool EditSettings, bool IsElevated)
{
    public const string MachineArgument = "--machine";
    public const string EditSettingsArgument = "--edit-settings";

    /// <summary>
    /// Machine-wide settings can only be changed by an elevated process.
    /// </summary>
    public bool CanEditSettings => !Machine || IsElevated;

    /// <remarks>
    /// Machine mode is also assumed when the process runs from the machine-wide installation.
    /// Both switches are removed from the arguments passed on to the host.
    /// </remarks>
    public static AgentUiMode FromArgs(string[] args, out string[] hostArgs)
    {
        // Switches match case-insensitively, so "--MACHINE" counts as well.
        var machine = args.Contains(MachineArgument, StringComparer.OrdinalIgnoreCase) ||
            AgentInstallation.Contains(Environment.ProcessPath);
        var editSettings = args.Contains(EditSettingsArgument, StringComparer.OrdinalIgnoreCase);
        // Both switches are filtered out even when edit mode is not granted, so the host never
        // sees them.
        hostArgs = args
            .Where(arg => !arg.Equals(MachineArgument, StringComparison.OrdinalIgnoreCase) &&
                          !arg.Equals(EditSettingsArgument, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        using var identity = WindowsIdentity.GetCurrent();
        // Membership is checked on the current token, so a non-elevated administrator counts as
        // not elevated.
        var elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        // Edit mode needs machine mode; "--edit-settings" alone yields a normal per-user window.
        return new AgentUiMode(machine, machine && editSettings, elevated);
    }
}

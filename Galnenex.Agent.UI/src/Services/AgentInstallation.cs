using System.IO;
using Microsoft.Win32;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// The machine-wide installation: the folder of the MelvedexAgent service's program, beside which
/// the service starts the tray app in every session.
/// </summary>
public static class AgentInstallation
{
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\MelvedexAgent";

    /// <summary>True when the file lies in the installed service's folder; false without a service.</summary>
    public static bool Contains(string? path)
    {
        if (string.IsNullOrEmpty(path) || Folder() is not { } folder)
        {
            return false;
        }

        return string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), folder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The service's ImagePath is a command line: the program is the quoted part, or all of it.</summary>
    private static string? Folder()
    {
        using var key = Registry.LocalMachine.OpenSubKey(ServiceKey);
        if (key?.GetValue("ImagePath") is not string command || command.Length == 0)
        {
            return null;
        }

        var program = command.StartsWith('"') ? command[1..].Split('"')[0] : command;
        return Path.GetDirectoryName(Path.GetFullPath(Environment.ExpandEnvironmentVariables(program)));
    }
}

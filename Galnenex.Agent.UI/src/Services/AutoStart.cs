using Microsoft.Win32;

namespace Galnenex.Agent.UI.Services;

public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Melvedex Agent";
    /// <summary>The names an earlier version of the installers registered under.</summary>
    private static readonly string[] LegacyValueNames = [ "Peltavex Agent", "Galnenex Agent" ];

    /// <summary>
    /// Registers <c>Melvedex.Agent.UI.exe</c> to start when the current user signs in (or
    /// stops registering it).
    /// </summary>
    /// <remarks>
    /// Skipped during development: <see cref="Environment.ProcessPath"/> is
    /// <c>dotnet.exe</c> then, and a per-user Run entry pointing to it would start the
    /// host at the next sign-in.
    /// </remarks>
    public static void Apply(bool enabled)
    {
        // The key is opened writable; without a Run key nothing is registered or removed.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        if (key is null)
        {
            return;
        }

        // Old entries are always removed, so switching the option either way never leaves a second
        // start entry.
        foreach (var name in LegacyValueNames)
        {
            key.DeleteValue(name, throwOnMissingValue: false);
        }

        var path = Environment.ProcessPath;
        // Enabling outside the installed executable writes nothing and leaves any existing entry
        // in place.
        if (enabled && path is not null && path.EndsWith("Melvedex.Agent.UI.exe", StringComparison.OrdinalIgnoreCase))
        {
            // The path is quoted so a path with spaces starts the right program.
            key.SetValue(ValueName, $"\"{path}\"");
        }
        else if (!enabled)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}

using Microsoft.Win32;

namespace Galnenex.ServerHost;

/// <summary>
/// Finds the Node bundle next to this service and the on-disk data it owns, both under
/// <c>C:\ProgramData\Melvedex\Server</c>.
/// </summary>
public sealed record ServerLayout(string NodeExe, string EntryScript, string WebRoot, string DataDir, int Port)
{
    public const string ServiceName = "MelvedexServer";
    public const string RegistryKey = @"SOFTWARE\Melvedex\Server";
    public const int DefaultPort = 3000;

    public string LogDir => Path.Combine(DataDir, "logs");

    public static ServerLayout FromInstallation()
    {
        var appRoot = AppContext.BaseDirectory;
        var commonApp = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var dataDir = Path.Combine(commonApp, "Melvedex", "Server");

        // Until the trust check has cleared a file, it is an input, not our configuration.
        PutAsideUntrustedSettings(dataDir);

        // Take over data an earlier install wrote before the folder was renamed to Melvedex,
        // so it is not silently replaced by defaults when this version starts the service.
        foreach (var legacyVendor in new[] { "Peltavex", "Galnenex" })
        {
            AdoptLegacyData(Path.Combine(commonApp, legacyVendor, "Server"), dataDir);
        }

        return new ServerLayout(
            Path.Combine(appRoot, "node", "node.exe"),
            Path.Combine(appRoot, "server", "dist", "index.js"),
            Path.Combine(appRoot, "web"),
            dataDir,
            ReadPort());
    }

    /// <summary>
    /// Carries an older install's data into the Melvedex tree. Only entries owned by a
    /// trusted account are taken over, and ones already present here win, so a newer
    /// install is never overwritten by an old one.
    /// </summary>
    static void AdoptLegacyData(string legacyDir, string dataDir)
    {
        var legacyConfig = Path.Combine(legacyDir, "server.json");
        var newConfig = Path.Combine(dataDir, "server.json");

        // An existing config here means this tree is already in use, so nothing legacy is merged
        // into it.
        if (File.Exists(newConfig) || !File.Exists(legacyConfig))
        {
            return;
        }

        // Checked before any move so an untrusted legacy tree is left alone entirely.
        if (!TrustedFiles.IsTrustedOwner(legacyConfig))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(dataDir);

            foreach (var file in Directory.GetFiles(legacyDir))
            {
                var destination = Path.Combine(dataDir, Path.GetFileName(file));
                // Skips names already present here, so current data wins over legacy data.
                if (!File.Exists(destination) && TrustedFiles.IsTrustedOwner(file))
                {
                    File.Move(file, destination);
                    // Drops the ACL the entry carried from its old location and takes this
                    // folder's rules instead.
                    TrustedFiles.InheritFromFolder(new FileInfo(destination));
                }
            }

            foreach (var directory in Directory.GetDirectories(legacyDir))
            {
                var destination = Path.Combine(dataDir, Path.GetFileName(directory));
                if (!Directory.Exists(destination) && TrustedFiles.IsTrustedOwner(directory))
                {
                    Directory.Move(directory, destination);
                    TrustedFiles.InheritFromFolder(new DirectoryInfo(destination));
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // An older install that cannot be moved is left in place.
        }
    }

    /// <summary>
    /// Moves a server.json that is not owned by a trusted account out of the way, so
    /// nothing any other account could write reaches the server unchecked.
    /// </summary>
    static void PutAsideUntrustedSettings(string dataDir)
    {
        var configFile = Path.Combine(dataDir, "server.json");

        try
        {
            if (File.Exists(configFile) && !TrustedFiles.IsTrustedOwner(configFile))
            {
                // A timestamped suffix keeps earlier set-aside copies instead of overwriting them.
                File.Move(configFile, configFile + $".untrusted-{DateTime.Now:yyyyMMddHHmmss}");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be moved is left where it is.
        }
    }

    static int ReadPort()
    {
        // The older vendor key is read only when the current key is missing.
        using var key = Registry.LocalMachine.OpenSubKey(RegistryKey)
            ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Peltavex\Server");

        // Accepts DWORD or string values; anything outside 1 to 65535 or unparsable falls back to
        // 3000.
        return key?.GetValue("Port") switch
        {
            int port when port is > 0 and < 65536 => port,
            string raw when int.TryParse(raw, out var port) && port is > 0 and < 65536 => port,
            _ => DefaultPort,
        };
    }
}

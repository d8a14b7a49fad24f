using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galnenex.Agent.Hosting;

/// <summary>Loads and saves local settings; only the machine key is stored as plain text.</summary>
public sealed partial class AgentSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// The separate entropy values mean a token blob cannot be unprotected as a secret, or the
    /// other way round.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Galnenex.Agent.RegistrationToken");
    private static readonly byte[] SecretEntropy = Encoding.UTF8.GetBytes("Galnenex.Agent.AgentSecret");

    /// <summary>Pre-release product folders. Their settings are adopted when no canonical file exists.</summary>
    public static readonly string[] LegacyFolderNames = ["Peltavex", "Galnenex"];
    private readonly string _path;
    private readonly DataProtectionScope _scope;
    private readonly IAgentIdentityStore? _identity;

    /// <param name="scope">Per-user or machine-wide DPAPI protection. Machine scope lets the LocalSystem service
    /// and the per-user tray share the secret; it defaults to <see cref="DataProtectionScope.CurrentUser"/>.</param>
    public AgentSettingsStore(string path, DataProtectionScope scope = DataProtectionScope.CurrentUser, IAgentIdentityStore? identity = null)
    {
        _path = path;
        _scope = scope;
        _identity = identity;
    }

    /// <summary>Settings file in <c>%LocalAppData%</c>, protected for the current user only.</summary>
    public static AgentSettingsStore ForCurrentUser()
    {
        var path = Adopted(Environment.SpecialFolder.LocalApplicationData, false);
        return new AgentSettingsStore(path, DataProtectionScope.CurrentUser);
    }

    /// <summary>Settings file in <c>%ProgramData%</c> for the Windows service, readable by every user on this
    /// machine. Administrators can change <c>server_url</c>, but the token is DPAPI-protected.</summary>
    public static AgentSettingsStore ForMachine()
    {
        var path = Adopted(Environment.SpecialFolder.CommonApplicationData, true);
        return new AgentSettingsStore(path, DataProtectionScope.LocalMachine, IsElevated()
            ? ProtectedIdentityFile.ForMachine()
            : new IdentityPipeClient(IdentityPipeClient.DefaultPipeName));
    }

    private static bool IsElevated()
    {
        using var current = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Targets the product-named path. A settings file at a legacy path is adopted by moving it there, so its
    /// registration survives the rename without re-enrolling. An existing canonical file always wins, and a
    /// machine-wide legacy file is adopted only when its owner is trusted.</summary>
    private static string Adopted(Environment.SpecialFolder folder, bool machine)
    {
        var root = Environment.GetFolderPath(folder);
        var canonical = Path.Combine(root, "Melvedex", "agent.json");

        // The first listed legacy folder that holds a file is the one adopted; later ones are left
        // in place.
        var legacy = LegacyFolderNames.Select(name => Path.Combine(root, name, "agent.json")).FirstOrDefault(File.Exists);
        if (!File.Exists(canonical) && legacy is not null && (!machine || MachineDataFolder.IsTrustedOwner(legacy)))
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(canonical)!);
                // File.Move fails if the canonical file appeared meanwhile, and the exception
                // filter below keeps the legacy file untouched.
                File.Move(legacy, canonical);
                if (machine)
                {
                    // A moved file keeps its old access rules; for the machine-wide file they are
                    // replaced by those of the new folder.
                    ResetToInherited(canonical);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }

        return canonical;
    }

    /// <summary>Drops the moved file's own access rules so it inherits those of its new folder.</summary>
    private static void ResetToInherited(string path)
    {
        var security = new FileSecurity();
        // Turning protection off with no explicit rules leaves only inherited access.
        security.SetAccessRuleProtection(false, false);
        new FileInfo(path).SetAccessControl(security);
    }

    public string FilePath => _path;
    public IAgentIdentityStore? Identity => _identity;

    /// <summary>Whether a machine-wide settings file exists but is owned by an untrusted account, in which case its
    /// contents are ignored.</summary>
    public bool IsUntrusted => IsMachineWide && File.Exists(_path) && !MachineDataFolder.IsTrustedOwner(_path);

    public bool IsMachineWide => _scope == DataProtectionScope.LocalMachine;

    public string SecretPath => Path.Combine(Path.GetDirectoryName(_path)!, "agent-secret.dat");

    public AgentSettings Load()
    {
        var settings = new AgentSettings();
        // Read once so the trust check and the choice to skip saving rest on the same answer.
        var untrusted = IsUntrusted;
        StoredSettings? stored = null;
        if (File.Exists(_path) && !untrusted)
        {
            stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(_path)) ?? new StoredSettings();
            settings.ServerUrl = stored.ServerUrl ?? settings.ServerUrl;
            settings.AgentName = stored.AgentName ?? settings.AgentName;
            settings.StartWithWindows = stored.StartWithWindows ?? settings.StartWithWindows;
            // A missing Unattended means false and a missing AllowHttpUpdates means true, whatever
            // the defaults of AgentSettings are.
            settings.Unattended = stored.Unattended ?? false;
            settings.AllowHttpUpdates = stored.AllowHttpUpdates ?? true;
        }

        if (_identity is not null)
        {
            // With an identity store, the key, token and secret in this file are not read, so no
            // key is generated or saved here.
            LoadIdentity(settings, stored);
            return settings;
        }

        if (stored is not null)
        {
            settings.MachineKey = stored.MachineKey ?? string.Empty;
            // A token that fails to decrypt, say one protected under another user or scope, loads
            // as empty rather than throwing.
            settings.RegistrationToken = Unprotect(stored.ProtectedToken, Entropy);
            settings.AgentSecret = LoadSecretFile();
        }

        if (untrusted)
        {
            return settings;
        }

        // A fresh install has no key. Persist it now: a machine key that lives only in memory would
        // look different after every restart and leave a new, offline pending machine behind.
        if (string.IsNullOrEmpty(settings.MachineKey))
        {
            settings.MachineKey = NewMachineKey();
            try
            {
                Save(settings);
            }
            catch (UnauthorizedAccessException)
            {
                // The settings file may not be writable by this caller; the key is kept for this in-memory run.
            }
        }

        return settings;
    }

    /// <summary>
    /// Takes the key, token and secret from the identity store. An elevated caller (the identity
    /// file) first moves what an earlier version kept in this settings file into it, once.
    /// </summary>
    private void LoadIdentity(AgentSettings settings, StoredSettings? stored)
    {
        AgentIdentity identity;
        try
        {
            identity = _identity!.Load();
            var legacySecret = _identity is ProtectedIdentityFile ? LoadSecretFile() : string.Empty;
            if (_identity is ProtectedIdentityFile file
                && (stored?.MachineKey is { Length: > 0 } || stored?.ProtectedToken is not null || legacySecret.Length > 0))
            {
                // The registration the old file holds is the one the server knows: it wins.
                identity = new AgentIdentity(
                    stored?.MachineKey is { Length: > 0 } key ? key : identity.MachineKey,
                    Unprotect(stored?.ProtectedToken, Entropy) is { Length: > 0 } token ? token : identity.RegistrationToken,
                    legacySecret.Length > 0 ? legacySecret : identity.AgentSecret);
                file.Save(identity);
                RemoveLegacyIdentity(stored);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or CryptographicException or JsonException or TimeoutException)
        {
            settings.IdentityError = "The agent's identity could not be read: " + ex.Message;
            return;
        }

        settings.MachineKey = identity.MachineKey;
        settings.RegistrationToken = identity.RegistrationToken;
        settings.AgentSecret = identity.AgentSecret;
    }

    private void RemoveLegacyIdentity(StoredSettings? stored)
    {
        if (stored?.MachineKey is not null || stored?.ProtectedToken is not null)
        {
            // The null check above only ensures stored is not null when one of the two fields is
            // set.
            stored.MachineKey = null;
            stored.ProtectedToken = null;
            File.WriteAllText(_path, JsonSerializer.Serialize(stored, JsonOptions));
        }

        if (File.Exists(SecretPath))
        {
            File.Delete(SecretPath);
        }
    }

    private static string NewMachineKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    public void Save(AgentSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Previous contents are read only to detect a server change; an untrusted file counts as
        // no previous server.
        var previous = File.Exists(_path) && !IsUntrusted
            ? JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(_path))
            : null;
        var stored = new StoredSettings
        {
            ServerUrl = settings.ServerUrl.Trim(),
            AgentName = settings.AgentName.Trim(),
            StartWithWindows = settings.StartWithWindows,
            Unattended = settings.Unattended,
            AllowHttpUpdates = settings.AllowHttpUpdates
        };
        var serverChanged = previous?.ServerUrl is { } oldUrl
                            && !string.Equals(oldUrl.Trim().TrimEnd('/'), stored.ServerUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        if (serverChanged)
        {
            // A secret issued by one server is dropped when the agent points at another.
            settings.AgentSecret = string.Empty;
        }

        if (_identity is not null)
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(stored, JsonOptions));
            if (_identity is ProtectedIdentityFile file)
            {
                var current = file.Load();
                // Empty values in settings keep what the identity file already holds instead of
                // wiping it.
                file.Save(new AgentIdentity(
                    settings.MachineKey.Length > 0 ? settings.MachineKey : current.MachineKey,
                    settings.RegistrationToken.Length > 0 ? settings.RegistrationToken : current.RegistrationToken,
                    serverChanged ? string.Empty : current.AgentSecret));
            }
            // Another identity store receives only the plain settings here; it is not given the
            // key, token or cleared secret.
            return;
        }

        stored.MachineKey = settings.MachineKey;
        stored.ProtectedToken = settings.RegistrationToken.Length == 0
            ? null
            : Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(settings.RegistrationToken), Entropy));
        File.WriteAllText(_path, JsonSerializer.Serialize(stored, JsonOptions));
        KeepToOwner(_path);
        if (serverChanged)
        {
            TrySaveSecretFile(string.Empty);
        }
    }

    /// <summary>Stores the agent secret in a separate DPAPI file, or hands it to the identity store when there is one.</summary>
    public void SaveSecret(string secret)
    {
        if (_identity is not null)
        {
            _identity.StoreSecret(secret);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // An empty secret writes an empty file, which LoadSecretFile reads back as no secret.
        var bytes = secret.Length == 0
            ? []
            : Encoding.UTF8.GetBytes(Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(secret), SecretEntropy)));
        File.WriteAllBytes(SecretPath, bytes);
        KeepToOwner(SecretPath);

        if (secret.Length > 0 && File.Exists(_path))
        {
            var stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(_path));
            // Once a secret exists the registration token is removed from the settings file.
            if (stored?.ProtectedToken is not null)
            {
                stored.ProtectedToken = null;
                File.WriteAllText(_path, JsonSerializer.Serialize(stored, JsonOptions));
            }
        }
    }

    private void TrySaveSecretFile(string secret)
    {
        // The secret file may not be writable by this caller; the cleared secret is then kept in memory for this run.
        try { SaveSecret(secret); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private string LoadSecretFile()
    {
        try
        {
            // Trim drops any whitespace or line break around the base64 text before decoding.
            return File.Exists(SecretPath)
                ? Unprotect(File.ReadAllText(SecretPath).Trim(), SecretEntropy)
                : string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    private string Unprotect(string? protectedToken, byte[] entropy)
    {
        if (string.IsNullOrEmpty(protectedToken))
        {
            return string.Empty;
        }

        try
        {
            var data = Convert.FromBase64String(protectedToken);
            return Encoding.UTF8.GetString(OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, entropy, _scope) : data);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// DPAPI exists on Windows only. Elsewhere (the console agent run with --settings) the token and
    /// secret are kept as they are, in files that <see cref="KeepToOwner"/> makes readable by their
    /// owner alone, as such systems keep their credentials.
    /// </summary>
    private byte[] Protect(byte[] data, byte[] entropy) =>
        OperatingSystem.IsWindows() ? ProtectedData.Protect(data, entropy, _scope) : data;

    private static void KeepToOwner(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    private sealed class StoredSettings
    {
        public string? ServerUrl { get; set; }
        public string? AgentName { get; set; }

        // Left out of the file when null, as when an identity store holds the machine key and token.
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? MachineKey { get; set; }
        public bool? StartWithWindows { get; set; }
        public bool? Unattended { get; set; }
        public bool? AllowHttpUpdates { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? ProtectedToken { get; set; }
    }
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// The browser extensions this user paired with the agent, each with the key it presented the
/// first time. A browser of this user that comes back under a known extension id must bring the
/// same key, so another extension cannot take over a paired one's place.
/// </summary>
public sealed class ExtensionPairings(string path)
{
    private readonly object _gate = new();
    private Dictionary<string, string>? _keys;

    public static ExtensionPairings ForCurrentUser() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melvedex", "extension-pairings.json"));

    /// <summary>
    /// Null when the extension may use the bridge; otherwise why not. An extension seen for the
    /// first time is paired with the key it brings (<paramref name="paired"/> says so).
    /// </summary>
    public string? Admit(string extensionId, string key, out bool paired)
    {
        paired = false;
        if (string.IsNullOrWhiteSpace(extensionId) || key.Length < 16)
            return "The extension did not say who it is";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        lock (_gate)
        {
            var keys = Load();
            if (keys.TryGetValue(extensionId, out var known))
                return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(known), Encoding.ASCII.GetBytes(hash))
                    ? null
                    : "The extension's key is not the one it was paired with; remove and add the extension again, then pair it in the agent";
            keys[extensionId] = hash;
            Save(keys);
            paired = true;
            return null;
        }
    }

    private Dictionary<string, string> Load()
    {
        if (_keys is not null) return _keys;
        try
        {
            _keys = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
                : [];
        }
        catch (JsonException) { _keys = []; }
        _keys = new Dictionary<string, string>(_keys, StringComparer.Ordinal);
        return _keys;
    }

    private void Save(Dictionary<string, string> keys)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(keys));
    }
}

/*
 * Checks AgentSettingsStore against real files in a per-test temporary folder. A first Load
 * creates a machine key, and Save and Load round-trip the connection settings. A hand-written file
 * is filled in with defaults, and an identity store supplies the key and token instead of the
 * file. The second test points the per-user data folder at the same temporary folder and checks
 * which legacy settings file is moved into the product folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.Tests.Hosting;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("agent-settings").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Settings_are_saved_and_loaded_and_a_fresh_file_keeps_its_machine_key()
    {
        var path = Path.Combine(_folder, "agent.json");
        var store = new AgentSettingsStore(path);
        var fresh = store.Load();
        Assert.Equal(48, fresh.MachineKey.Length);
        Assert.False(fresh.IsComplete);
        // A second Load on the same path returns the same key, so the fresh key is not regenerated
        // on each read.
        Assert.Equal(fresh.MachineKey, store.Load().MachineKey);

        fresh.ServerUrl = " http://127.0.0.1:5055/ ";
        fresh.AgentName = "Robot-1";
        fresh.Unattended = true;
        fresh.AllowHttpUpdates = false;
        store.Save(fresh);
        var loaded = store.Load();
        // The spaces around the URL are gone after the round trip, while the trailing slash stays.
        Assert.Equal(("http://127.0.0.1:5055/", "Robot-1", true, false), (loaded.ServerUrl, loaded.AgentName, loaded.Unattended, loaded.AllowHttpUpdates));
        Assert.True(loaded.SameConnectionAs(fresh));
        Assert.DoesNotContain("ProtectedToken", File.ReadAllText(path));

        // A file written by hand: what is missing has its default.
        File.WriteAllText(path, """{"ServerUrl":"http://127.0.0.1:1","AgentName":"x","MachineKey":"K"}""");
        var written = store.Load();
        // When the file omits them, Unattended defaults to false and AllowHttpUpdates to true.
        Assert.Equal(("K", false, true), (written.MachineKey, written.Unattended, written.AllowHttpUpdates));

        // With an identity store the file holds no key and no token; the identity comes from the store.
        var identity = new GivenIdentity("t0ken");
        var kept = new AgentSettingsStore(path, DataProtectionScope.CurrentUser, identity);
        kept.Save(written);
        var fromIdentity = kept.Load();
        // Both the machine key and the registration token are taken from GivenIdentity rather than
        // from the file.
        Assert.Equal(("TESTt0ken", "t0ken"), (fromIdentity.MachineKey, fromIdentity.RegistrationToken));
        Assert.True(fromIdentity.IsComplete);
        kept.SaveSecret("s3cret");
        Assert.Equal("s3cret", kept.Load().AgentSecret);
        Assert.DoesNotContain("MachineKey", File.ReadAllText(path));
    }

    [Fact]
    public void A_legacy_settings_folder_is_adopted_unless_the_product_folder_has_settings()
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so the folders below
        // land in the test's temporary folder. The variable is process-wide and is restored in
        // finally.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        try
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var (name, url) in new[] { ("Peltavex", "http://127.0.0.1:1"), ("Galnenex", "http://127.0.0.1:2") })
            {
                Directory.CreateDirectory(Path.Combine(root, name));
                File.WriteAllText(Path.Combine(root, name, "agent.json"), JsonSerializer.Serialize(new { ServerUrl = url, AgentName = name, MachineKey = "KEY-" + name }));
            }

            var store = AgentSettingsStore.ForCurrentUser();
            Assert.Equal(Path.Combine(root, "Melvedex", "agent.json"), store.FilePath);
            var adopted = store.Load();
            Assert.Equal(("http://127.0.0.1:1", "KEY-Peltavex"), (adopted.ServerUrl, adopted.MachineKey));
            // Adoption moves the file: the first legacy file in the array is the one read, and it
            // no longer exists in its old folder.
            Assert.False(File.Exists(Path.Combine(root, "Peltavex", "agent.json")));

            // Now the product folder has settings: the other legacy file stays where it is.
            Assert.Equal("http://127.0.0.1:1", AgentSettingsStore.ForCurrentUser().Load().ServerUrl);
            Assert.True(File.Exists(Path.Combine(root, "Galnenex", "agent.json")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}

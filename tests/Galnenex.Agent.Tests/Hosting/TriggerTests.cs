/*
 * Checks that triggers synced from the server start watching locally and send trigger:fire events.
 * It also checks that a fire made while the server is gone is kept and sent after the agent
 * reconnects. PressedKeys replaces the hotkey registry through dependency injection, so the test
 * can press a registered key by calling its action. The StandInServer reads the trigger
 * definitions from a JSON file. It is disposed partway through the test and started again on the
 * same port, and the agent reconnects to it.
 */
using System.Text.Json;
using Galnenex.Agent.Hosting.Triggers;
using Microsoft.Extensions.DependencyInjection;

namespace Galnenex.Agent.Tests.Hosting;

public sealed class TriggerTests
{
    /// <summary>Key combinations as the tray registers them, pressed by the test.</summary>
    private sealed class PressedKeys : IHotkeyRegistry
    {
        /// <summary>
        /// Each entry pairs the parsed key combination with the action the trigger host wants
        /// called on a press.
        /// </summary>
        public List<(Hotkey Hotkey, Action Pressed)> Registered { get; } = [];

        /// <summary>
        /// Every registration succeeds with no error. Disposing the returned handle removes the
        /// entries that hold the same action delegate.
        /// </summary>
        public IDisposable? Register(Hotkey hotkey, Action pressed, out string? error)
        {
            error = null;
            lock (Registered) Registered.Add((hotkey, pressed));
            return new Registration(() => { lock (Registered) Registered.RemoveAll(r => r.Pressed == pressed); });
        }

        private sealed class Registration(Action release) : IDisposable
        {
            public void Dispose() => release();
        }
    }

    [Fact]
    public async Task Synced_file_and_hotkey_triggers_fire_and_a_fire_without_answer_is_kept_and_sent_again()
    {
        var folder = Directory.CreateTempSubdirectory("trigger-folder").FullName;
        // The triggers file sits beside the watched folder rather than inside it.
        var triggers = Path.Combine(folder, "..", Path.GetFileName(folder) + "-triggers.json");
        File.WriteAllText(triggers, JsonSerializer.Serialize(new object[]
        {
            new { id = 1, type = "file", name = "Invoices", config = new { folder, filter = "*.csv" } },
            new { id = 2, type = "hotkey", name = "Go", config = new { keys = "Ctrl+Shift+F9" } },
        }));
        // This file exists before the watcher starts. The first file fire asserted below is for
        // new.csv, not for this file.
        File.WriteAllText(Path.Combine(folder, "before.csv"), "already there");
        var keys = new PressedKeys();
        // Declared without await using because the variable is later replaced by a second server
        // on the same port. The finally block disposes whichever server is current.
        var server = await StandInServer.StartAsync("--triggers", triggers);
        try
        {
            await using var agent = await AgentUnderTest.StartAsync(server.Url, configure: services => services.AddSingleton<IHotkeyRegistry>(keys));
            var host = agent.Services.GetRequiredService<TriggerHost>();
            await AgentUnderTest.WaitUntilAsync(() => host.Watched.Count == 2, what: "both triggers");
            var (hotkey, press) = Assert.Single(keys.Registered);
            // Ctrl+Shift+F9 parses to the Control and Shift modifiers and virtual key 0x78.
            Assert.Equal((HotkeyParser.Control | HotkeyParser.Shift, 0x78u), (hotkey.Modifiers, hotkey.VirtualKey));

            // new.txt does not match *.csv, so the first file fire for trigger 1 is the one for
            // new.csv.
            File.WriteAllText(Path.Combine(folder, "new.txt"), "not for this filter");
            File.WriteAllText(Path.Combine(folder, "new.csv"), "a;b");
            var file = await server.WaitForAsync("trigger:fire", fire => fire.GetProperty("triggerId").GetInt32() == 1);
            Assert.Equal("new.csv", file.GetProperty("data").GetProperty("Name").GetString());
            // Calls the registered action, as a real key press would.
            press();
            var key = await server.WaitForAsync("trigger:fire", fire => fire.GetProperty("triggerId").GetInt32() == 2);
            Assert.Equal("Ctrl+Shift+F9", key.GetProperty("data").GetProperty("Keys").GetString());

            // The server goes away: a key press is kept, and sent when the server is back.
            var port = server.Port;
            await server.DisposeAsync();
            await AgentUnderTest.WaitUntilAsync(() => agent.Connection.State != Galnenex.Agent.Hosting.ConnectionState.Connected, what: "the disconnect");
            press();
            // With no connection, the fire is held, and Pending counts held fires.
            await AgentUnderTest.WaitUntilAsync(() => host.Pending == 1, what: "the kept event");
            server = await StandInServer.StartAsync("--port", port.ToString(), "--triggers", triggers);
            // Waits up to 40 seconds, since the agent has to reconnect before the kept fire is
            // sent.
            var again = await server.WaitForAsync("trigger:fire", fire => fire.GetProperty("triggerId").GetInt32() == 2, seconds: 40);
            Assert.Equal("Ctrl+Shift+F9", again.GetProperty("data").GetProperty("Keys").GetString());
            await AgentUnderTest.WaitUntilAsync(() => host.Pending == 0, what: "the sent event");
            // The restarted server records only its own events, and none of them is a file fire,
            // so the earlier file fire is not sent again.
            Assert.DoesNotContain(server.Events("trigger:fire"), fire => fire.GetProperty("triggerId").GetInt32() == 1);
        }
        finally
        {
            await server.DisposeAsync();
            Directory.Delete(folder, recursive: true);
            File.Delete(triggers);
        }
    }
}

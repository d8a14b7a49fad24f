/*
 * Gives machines without a display an Xvfb server on a free display number and points DISPLAY at
 * it for the test class, then restores the old value and removes the server's leftover files. The
 * test serves a sign-up page and starts an explorer on it with a screenshot. It reads element
 * numbers from the snapshot JSON, then types, selects and clicks by those numbers, checking the
 * recorded steps and the page's reaction. It also checks that a navigate step with perform false
 * stays on the page, and that an unknown number comes back as an error with a new snapshot. The
 * explorer is disposed in finally, so it also closes when an assertion fails.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Galnenex.Agent.Automation.Web;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Tests.Web;

/// <summary>
/// The explorer always opens a windowed browser; on a machine without a display it gets Xvfb's.
/// </summary>
public sealed class VirtualDisplay : IDisposable
{
    private readonly Process? _server;
    private readonly int _number;
    private readonly string? _previous = Environment.GetEnvironmentVariable("DISPLAY");

    public VirtualDisplay()
    {
        // On Windows, or when DISPLAY is already set, no server is started; _server stays null,
        // which makes Dispose return at once.
        if (OperatingSystem.IsWindows() || !string.IsNullOrEmpty(_previous))
        {
            return;
        }

        // Display numbers 90 to 99 are tried in order, skipping any with an X socket or lock file;
        // if all ten are taken, First throws and the fixture fails.
        var number = _number = Enumerable.Range(90, 10).First(candidate => !File.Exists($"/tmp/.X11-unix/X{candidate}") && !File.Exists($"/tmp/.X{candidate}-lock"));
        _server = Process.Start(new ProcessStartInfo("Xvfb", $":{number} -screen 0 1280x800x24 -nolisten tcp") { RedirectStandardError = true })!;
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Polls every 50 ms for the server's socket, for up to 10 seconds, and stops early if Xvfb
        // exits; DISPLAY is set afterwards in every case.
        while (!File.Exists($"/tmp/.X11-unix/X{number}") && DateTime.UtcNow < deadline && !_server.HasExited)
        {
            Thread.Sleep(50);
        }

        Environment.SetEnvironmentVariable("DISPLAY", $":{number}");
    }

    public void Dispose()
    {
        if (_server is null)
        {
            return;
        }

        // DISPLAY is restored before the server is killed; _previous is null or empty here, and
        // either value removes the variable.
        Environment.SetEnvironmentVariable("DISPLAY", _previous);
        _server.Kill();
        _server.WaitForExit();
        _server.Dispose();
        // A killed Xvfb leaves its lock and socket behind, which would use up the display numbers.
        File.Delete($"/tmp/.X{_number}-lock");
        File.Delete($"/tmp/.X11-unix/X{_number}");
    }
}

[Collection("Web browser")]
public sealed class WebExplorerTests : IClassFixture<VirtualDisplay>
{
    [Fact]
    public async Task StartsAndActsOnItsNumberedSnapshot()
    {
        using var site = new WebTestSite(url => url.AbsolutePath == "/explore"
            ? WebTestSite.Html("""
                <title>Explore</title><main><h1>Sign up</h1>
                <label for="user">User</label><input id="user">
                <select id="plan"><option>Free</option><option>Pro</option></select>
                <button onclick="document.getElementById('done').textContent = 'Welcome ' + document.getElementById('user').value + ' on ' + document.getElementById('plan').value">Join</button>
                <p id="done"></p></main>
                """)
            : null);
        IWebExplorer explorer = new WebExplorerFactory(new WebAutomationOptions { Fallback = BrowserKind.Chrome }).Create();
        try
        {
            var start = JsonNode.Parse(await explorer.StartAsync(site.Url("/explore"), screenshot: true))!;
            Assert.Equal("Explore", (string?)start["snapshot"]!["title"]);
            Assert.False(string.IsNullOrEmpty((string?)start["screenshot"]));
            var elements = start["snapshot"]!["elements"]!.AsArray();
            // Returns the snapshot number "n" of the first element with that tag; the acts below
            // pass these numbers from this first snapshot.
            int Number(string tag) => (int)elements.First(element => (string?)element!["tag"] == tag)!["n"]!;
            Assert.Equal("User", (string?)elements.First(element => (string?)element!["tag"] == "input")!["label"]);

            // With $$, only double braces interpolate, so the single braces stay literal JSON.
            var typed = JsonNode.Parse(await explorer.ActAsync($$"""{"type":"type","element":{{Number("input")}},"text":"Ada"}"""))!;
            Assert.Equal("settext", (string?)typed["step"]!["action"]);
            // The capture is the picker script's: the CSS path starts at the unique id.
            Assert.Equal("#user", (string?)typed["step"]!["element"]!["selector"]);
            Assert.Equal("user", (string?)typed["step"]!["element"]!["properties"]!["match"]!["id"]);

            await explorer.ActAsync($$"""{"type":"select","element":{{Number("select")}},"option":"Pro"}""");
            var clicked = JsonNode.Parse(await explorer.ActAsync($$"""{"type":"click","element":{{Number("button")}}}"""))!;
            // The page's script writes the typed name and the chosen option into the paragraph, so
            // this proves all three acts reached the page.
            Assert.Contains("Welcome Ada on Pro", (string?)clicked["snapshot"]!["text"]);

            // A step only described leaves the page where it is.
            var described = JsonNode.Parse(await explorer.ActAsync($$"""{"type":"navigate","url":"{{site.Url("/other")}}","perform":false}"""))!;
            // The title is still "Explore", which shows the navigate step was recorded but not
            // carried out.
            Assert.Equal(("navigate", "Explore"), ((string?)described["step"]!["action"], (string?)described["snapshot"]!["title"]));

            // A number the latest snapshot did not give is an error in the answer, with a fresh snapshot.
            var stale = JsonNode.Parse(await explorer.ActAsync("""{"type":"click","element":99}"""))!;
            Assert.Contains("not on the page any more", (string?)stale["error"]);
            Assert.NotNull(stale["snapshot"]);
        }
        finally
        {
            await explorer.DisposeAsync();
        }
    }
}

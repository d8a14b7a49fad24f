/*
 * Checks the agent's answers to the editor's requests, sent through StandInServer. files:list
 * returns a folder's entries, and windows:list reads the windows from a StandInDesktopFile.
 * Without a registered IDesktopElementPicker, the window, exploration and path-pick requests are
 * refused with a reason naming the tray app. With the picker and a browser fallback, an
 * exploration session opens a local page, types, clicks, and after its end answers as ended.
 */
using System.Text.Json;
using Galnenex.Agent.Automation.Web;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.Tests.Desktop;
using Galnenex.Agent.Tests.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Galnenex.Agent.Tests.Hosting;

/// <summary>The tray's element picker, which these requests only need to be there.</summary>
internal sealed class NoPicker : IDesktopElementPicker
{
    /// <summary>
    /// Every pick is cancelled at once; each request under test only needs a picker to be
    /// registered.
    /// </summary>
    public Task<DesktopPickResult> PickAsync(CancellationToken cancellationToken, DesktopTechnology technology = DesktopTechnology.Auto) =>
        Task.FromResult(DesktopPickResult.Cancelled("no picker in tests"));

    public Task<RegionPickResult> PickRegionAsync(CancellationToken cancellationToken, bool point = false) =>
        Task.FromResult(RegionPickResult.Cancelled("no picker in tests"));

    public Task<DesktopPickResult> WatchBrowserUiAsync(IReadOnlyCollection<string> browserProcesses, CancellationToken cancellationToken) =>
        Task.FromResult(DesktopPickResult.Cancelled("no picker in tests"));
}

/// <summary>
/// Tests in this xUnit collection run one at a time, since they share the desktop file.
/// </summary>
[Collection(StandInDesktopCollection.Name)]
public sealed class EditorRequestTests
{
    [Fact]
    public async Task Files_and_windows_of_this_machine_are_listed_for_the_editor()
    {
        // The folder holds one subfolder, one 5-byte file and one dot-file, so listing, order,
        // size and hiding can all be checked.
        var folder = Directory.CreateTempSubdirectory("files-list").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "b-folder"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "12345");
        File.WriteAllText(Path.Combine(folder, ".hidden"), "x");
        // The second window has an empty name, and the test expects it to be left out of the list.
        using var desktop = new StandInDesktopFile("""
            [ { "name": "Invoice - Editor", "processId": 4242, "handle": 1001, "bounds": [0, 0, 400, 300] },
              { "name": "", "processId": 4243, "handle": 1002 } ]
            """);
        await using var server = await StandInServer.StartAsync();
        // Registering a picker is what lets windows:list answer instead of refusing.
        await using var agent = await AgentUnderTest.StartAsync(server.Url, configure: services => services.AddSingleton<IDesktopElementPicker, NoPicker>());
        await AgentUnderTest.WaitUntilAsync(() => agent.Connection.State == ConnectionState.Connected);

        var files = await server.EmitAsync("files:list", new { path = folder });
        Assert.Equal(folder, files.GetProperty("path").GetString());
        Assert.Equal(Path.GetDirectoryName(folder), files.GetProperty("parent").GetString());
        var entries = files.GetProperty("entries").EnumerateArray().Select(e => (e.GetProperty("name").GetString(), e.GetProperty("kind").GetString())).ToList();
        // Folders come before files, and ".hidden" is absent.
        Assert.Equal([("b-folder", "folder"), ("a.txt", "file")], entries);
        // Entry 1 is a.txt, and "12345" gives it size 5.
        Assert.Equal(5, files.GetProperty("entries")[1].GetProperty("size").GetInt64());
        // The type "folder" filters the list down to b-folder.
        var folders = await server.EmitAsync("files:list", new { path = folder, type = "folder" });
        Assert.Single(folders.GetProperty("entries").EnumerateArray());
        // A missing path still gets an ack, carrying an error that names the path.
        var missing = await server.EmitAsync("files:list", new { path = Path.Combine(folder, "nope") });
        Assert.Contains("nope", missing.GetProperty("error").GetString());

        var windows = await server.EmitAsync("windows:list", new { });
        var window = Assert.Single(windows.GetProperty("windows").EnumerateArray());
        Assert.Equal("Invoice - Editor", window.GetProperty("title").GetString());
        // Cleanup runs only when every assert passed.
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Without_the_tray_windows_and_exploring_are_refused_with_the_reason()
    {
        await using var server = await StandInServer.StartAsync();
        await using var agent = await AgentUnderTest.StartAsync(server.Url);
        await AgentUnderTest.WaitUntilAsync(() => agent.Connection.State == ConnectionState.Connected);
        // Without a picker each request gets an error that mentions the tray app, and
        // explore:start also answers ok false.
        Assert.Contains("tray app", (await server.EmitAsync("windows:list", new { })).GetProperty("error").GetString());
        var explore = await server.EmitAsync("explore:start", new { sessionId = "s", url = "about:blank" });
        Assert.False(explore.GetProperty("ok").GetBoolean());
        Assert.Contains("tray app", explore.GetProperty("error").GetString());
        Assert.Contains("tray app", (await server.EmitAsync("path:pick", new { type = "file" })).GetProperty("error").GetString());
    }
}

/// <summary>
/// Browser tests share one collection so they don't run side by side; the VirtualDisplay fixture is
/// shared by this class's tests.
/// </summary>
[Collection("Web browser")]
public sealed class ExploreRequestTests : IClassFixture<VirtualDisplay>
{
    [Fact]
    public async Task The_server_explores_a_local_page_through_the_agent()
    {
        // Only /form is served; clicking the button sets the title to "Sent " plus the field's
        // value.
        using var site = new WebTestSite(url => url.AbsolutePath == "/form"
            ? WebTestSite.Html("""<title>Form</title><label for="q">Query</label><input id="q"><button onclick="document.title='Sent '+q.value">Send</button>""")
            : null);
        await using var server = await StandInServer.StartAsync();
        await using var agent = await AgentUnderTest.StartAsync(server.Url, configure: services =>
        {
            services.AddSingleton<IDesktopElementPicker, NoPicker>();
            // Fallback names the browser to use.
            services.AddSingleton(new WebAutomationOptions { Fallback = BrowserKind.Chrome });
        });
        await AgentUnderTest.WaitUntilAsync(() => agent.Connection.State == ConnectionState.Connected);

        // Starting may have to launch the browser, hence the 90 s wait.
        var start = await server.EmitAsync("explore:start", new { sessionId = "s1", url = site.Url("/form") }, seconds: 90);
        Assert.True(start.GetProperty("ok").GetBoolean(), start.GetRawText());
        var snapshot = start.GetProperty("value").GetProperty("snapshot");
        Assert.Equal("Form", snapshot.GetProperty("title").GetString());
        // Looks up the number 'n' of the first element with that tag in the starting snapshot; act
        // requests address elements by this number.
        int Number(string tag) => snapshot.GetProperty("elements").EnumerateArray().First(e => e.GetProperty("tag").GetString() == tag).GetProperty("n").GetInt32();

        var typed = await server.EmitAsync("explore:act", new { sessionId = "s1", action = new { type = "type", element = Number("input"), text = "robots" } }, seconds: 60);
        Assert.True(typed.GetProperty("ok").GetBoolean(), typed.GetRawText());
        // The click's answer carries a fresh snapshot, whose title shows that the typed text
        // reached the page.
        var clicked = await server.EmitAsync("explore:act", new { sessionId = "s1", action = new { type = "click", element = Number("button") } }, seconds: 60);
        Assert.Equal("Sent robots", clicked.GetProperty("value").GetProperty("snapshot").GetProperty("title").GetString());
        // Another session's step, and a step after the end, find no exploration.
        Assert.False((await server.EmitAsync("explore:act", new { sessionId = "other", action = new { type = "click", element = 1 } })).GetProperty("ok").GetBoolean());
        Assert.True((await server.EmitAsync("explore:end", new { sessionId = "s1" }, seconds: 60)).GetProperty("ok").GetBoolean());
        // Once the session has ended, a step for it is refused with an error that mentions
        // "ended".
        var after = await server.EmitAsync("explore:act", new { sessionId = "s1", action = new { type = "click", element = 1 } });
        Assert.Contains("ended", after.GetProperty("error").GetString());
    }
}

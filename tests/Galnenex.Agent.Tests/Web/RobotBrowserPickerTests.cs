using System.Diagnostics;
using Galnenex.Agent.Automation.Web;
using Galnenex.Agent.Core.Interfaces;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Playwright;

namespace Galnenex.Agent.Tests.Web;

/// <summary>
/// A robot browser as the agent leaves one running: Chrome with its own profile under the agent's
/// browser-profiles folder and a DevTools port of its choosing. It is started here headless, as root
/// needs, which the agent's own windowed start does not allow.
/// </summary>
public sealed class RobotBrowser : IAsyncLifetime
{
    private readonly string _profile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melvedex", "browser-profiles", Guid.NewGuid().ToString("N"));
    private Process? _browser;

    internal WebTestSite Site { get; } = new(url => url.AbsolutePath == "/list"
        ? WebTestSite.Html("""
            <title>Shop</title><ul>
            <li class="item"><b>Tea</b> <a href="/tea">more</a></li>
            <li class="item"><b>Cake</b> <a href="/cake">more</a></li>
            <li class="item"><b>Jam</b></li></ul>
            <button id="buy" name="buy">Buy now</button>
            """)
        : null);

    public string Port => File.ReadLines(Path.Combine(_profile, "DevToolsActivePort")).First();

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_profile);
        // Its complaints about a missing desktop bus are read away rather than filling the test log.
        var start = new ProcessStartInfo(OperatingSystem.IsWindows() ? "chrome.exe" : "/opt/google/chrome/chrome") { RedirectStandardError = true };
        foreach (var argument in new[]
                 {
                     "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
                     "--disable-component-update", "--disable-sync", "--remote-debugging-port=0", $"--user-data-dir={_profile}", Site.Url("/list")
                 })
        {
            start.ArgumentList.Add(argument);
        }

        _browser = Process.Start(start)!;
        _browser.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!File.Exists(Path.Combine(_profile, "DevToolsActivePort")) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }
    }

    /// <summary>Ends the browser and waits until it is gone, so that its profile no longer counts as in use.</summary>
    public async Task StopAsync()
    {
        if (_browser is { HasExited: false })
        {
            _browser.Kill(entireProcessTree: true);
            await _browser.WaitForExitAsync();
        }
    }

    public async Task DisposeAsync()
    {
        await StopAsync();
        _browser?.Dispose();
        Site.Dispose();
        Directory.Delete(_profile, recursive: true);
    }
}

[Collection("Web browser")]
public sealed class RobotBrowserPickerTests(RobotBrowser robot) : IClassFixture<RobotBrowser>
{
    [Fact]
    public async Task PreviewsAnExtractAndPicksAnElementInTheRunningBrowser()
    {
        await using var picker = new RobotBrowserPicker(NullLogger<RobotBrowserPicker>.Instance);
        Assert.True(picker.HasOpenBrowsers);

        // Another address of the same site still finds the page.
        var preview = await picker.PreviewExtractAsync(robot.Site.Url("/elsewhere"), "//li[@class='item']",
            [new WebExtractColumn("Name", "b", "text"), new WebExtractColumn("Link", "./a/@href", "text")], 2, CancellationToken.None);
        Assert.NotNull(preview);
        Assert.Equal((3, "Shop"), (preview.Count, preview.Title));
        Assert.Equal([["Tea", "/tea"], ["Cake", "/cake"]], preview.Rows.Select(row => row.ToArray()).ToArray());

        // The operator's click, made here over the same DevTools port.
        var picked = new TaskCompletionSource<RobotPick>(TaskCreationOptions.RunContinuationsAsynchronously);
        var start = await picker.StartAsync(robot.Site.Url("/list"), true, false, pick => picked.TrySetResult(pick), CancellationToken.None);
        Assert.Equal(new RobotPickStart(true, "Shop"), start);
        using (var playwright = await Playwright.CreateAsync())
        {
            var browser = await playwright.Chromium.ConnectOverCDPAsync($"http://127.0.0.1:{robot.Port}");
            await browser.Contexts[0].Pages.First(page => page.Url.EndsWith("/list")).Locator("#buy").ClickAsync();
            var pick = await picked.Task.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.Equal("captured", pick.Status);
            var element = pick.Element!.Value;
            Assert.Equal("//button[@id='buy']", element.GetProperty("dompath").GetString());
            Assert.Equal("Buy now", element.GetProperty("properties").GetProperty("other").GetProperty("text").GetString());
            Assert.StartsWith("data:image/jpeg;base64,", element.GetProperty("screenshot").GetProperty("image").GetString());
            await browser.CloseAsync();
        }

        await picker.StopAsync();
        await robot.StopAsync();
        Assert.False(picker.HasOpenBrowsers);
    }
}

/*
 * Exercises the Playwright-backed IWebAutomation against a local WebTestSite whose pages
 * WebBrowserFixture.Pages builds. The fixture creates one automation object and opens the home
 * page in a headless Chrome session. It shares both with every test of the class, so each test
 * starts by navigating and leaves the fixture's session current for the next one. The tests cover
 * navigation and sessions, element actions by each locator kind, waits and their timeouts, and
 * frames and tabs. They also cover cookies, dialogs, uploads and downloads, element screenshots,
 * and extracting rows across next-page links.
 */
using System.Buffers.Binary;
using System.Text;
using Galnenex.Agent.Automation.Web;
using Galnenex.Agent.Core.Input;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Tests.Web;

/// <summary>One headless Chrome (the chrome channel) and one site for the whole class.</summary>
public sealed class WebBrowserFixture : IAsyncLifetime
{
    internal WebTestSite Site { get; } = new(Pages);

    /// <summary>
    /// The fallback is Chrome, which is what Resolve returns for BrowserKind.Default in
    /// DrivesAPage.
    /// </summary>
    public IWebAutomation Web { get; } = new PlaywrightWebAutomationFactory(new WebAutomationOptions { Fallback = BrowserKind.Chrome }).Create();

    public string Url(string path) => Site.Url(path);

    /// <summary>
    /// The id of the session opened in InitializeAsync, which tests switch back to with Use.
    /// </summary>
    public string Session { get; private set; } = "";

    /// <summary>
    /// Runs once before the first test and keeps the returned session id in Session.
    /// </summary>
    public async Task InitializeAsync() => Session = await Web.OpenAsync(Site.Url("/"), BrowserKind.Chrome, true, CancellationToken.None);

    public async Task DisposeAsync()
    {
        // The browser is disposed first, then the site that served it.
        await Web.DisposeAsync();
        Site.Dispose();
    }

    /// <summary>
    /// Routes by path only, and any unlisted path yields null. For /list the page number comes from
    /// the query: "?page=2" is trimmed to "page=2", split at "=" and parsed to 2.
    /// </summary>
    private static WebTestSite.Reply? Pages(Uri url) => url.AbsolutePath switch
    {
        "/" => WebTestSite.Html("<title>Home</title><h1>Home</h1>"),
        "/b" => WebTestSite.Html("<title>Page B</title><p>B</p>"),
        "/form" => WebTestSite.Html("""
            <title>Form</title>
            <label for="name">Name</label><input id="name" value="old">
            <input name="email" class="mail" value="a@b.c">
            <select id="color"><option value="r">Red</option><option value="g">Green</option><option value="b">Blue</option></select>
            <input type="checkbox" id="agree">
            <span id="hover" onmouseover="this.textContent='hovered'">Hover me</span>
            <p><span>First</span> <input class="field" id="f1"></p>
            <p><span>Second</span> <input class="field" id="f2"></p>
            <table id="t"><thead><tr><th>A</th><th>B</th></tr></thead><tbody><tr><td>1</td><td>2</td></tr><tr><td colspan="2">wide</td></tr></tbody></table>
            <div id="out"></div>
            <button onclick="document.getElementById('out').textContent='clicked'">Press</button>
            """),
        "/waits" => WebTestSite.Html("""
            <title>Waits</title><div id="gone">bye</div>
            <script>setTimeout(() => { const late = document.createElement('div'); late.id = 'late'; late.textContent = 'late'; document.body.append(late); document.getElementById('gone').remove(); history.pushState(null, '', '/waits/done'); }, 300);</script>
            """),
        "/frames" => WebTestSite.Html("<title>Frames</title><iframe id=\"outer\" src=\"/outer\" width=\"400\" height=\"200\"></iframe>"),
        "/outer" => WebTestSite.Html("<iframe name=\"inner\" src=\"/inner\"></iframe>"),
        "/inner" => WebTestSite.Html("<input id=\"deep\">"),
        "/io" => WebTestSite.Html("""
            <title>IO</title>
            <script>let asked = 0;</script>
            <button id="ask" onclick="const answer = prompt('Your name?'); document.getElementById('answer').textContent = (++asked) + ':' + answer">Ask</button>
            <div id="answer"></div>
            <input type="file" id="file" onchange="document.getElementById('chosen').textContent = [...this.files].map((file) => file.name).join(',')">
            <div id="chosen"></div>
            <a id="get" href="/download">Get</a>
            <div id="box" style="width:120px;height:40px;background:#c00"></div>
            """),
        "/download" => new WebTestSite.Reply("text/plain", Encoding.UTF8.GetBytes("report body"), Disposition: "attachment; filename=\"report.txt\""),
        "/list" => ListPage(int.Parse(url.Query.TrimStart('?').Split('=')[1])),
        _ => null
    };

    /// <summary>Three pages of two items; the last page's next link is disabled.</summary>
    private static WebTestSite.Reply ListPage(int page) => WebTestSite.Html(
        $"<title>List {page}</title><ul>"
        + string.Concat(Enumerable.Range(1, 2).Select(item => $"<li class=\"item\"><b>Item {page}-{item}</b> <a href=\"/detail/{page}-{item}\">more</a></li>"))
        + "</ul>"
        + (page < 3 ? $"<a class=\"next\" href=\"/list?page={page + 1}\">Next</a>" : "<a class=\"next\" aria-disabled=\"true\">Next</a>"));
}

/// <summary>
/// Classes in the Web browser collection do not run in parallel with each other. IClassFixture
/// gives every test here the same fixture instance.
/// </summary>
[Collection("Web browser")]
public sealed class PlaywrightWebAutomationTests(WebBrowserFixture fixture) : IClassFixture<WebBrowserFixture>
{
    /// <summary>
    /// Wait bounds steps expected to succeed, and Short bounds those expected to time out or fail
    /// quickly.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(300);
    private readonly IWebAutomation _web = fixture.Web;
    private readonly CancellationToken _none = CancellationToken.None;

    [Fact]
    public async Task DrivesAPage()
    {
        Assert.Equal(BrowserKind.Chrome, _web.Resolve(BrowserKind.Default));
        await _web.NavigateAsync(fixture.Url("/"), Wait, _none);
        await _web.NavigateAsync(fixture.Url("/b"), Wait, _none);
        // Back from /b returns to the home page, and Forward followed by Refresh lands on /b
        // again.
        await _web.BackAsync(_none);
        Assert.Equal("Home", await _web.GetTitleAsync(_none));
        await _web.ForwardAsync(_none);
        await _web.RefreshAsync(_none);
        Assert.Equal(fixture.Url("/b"), await _web.GetUrlAsync(_none));
        Assert.Equal("Page B", await _web.GetTitleAsync(_none));
        Assert.Equal("Page B", await _web.ExecuteScriptAsync("document.title", _none));
        // A function is called and its result returned as text, so 1 + 2 gives "3". undefined
        // becomes an empty string.
        Assert.Equal("3", await _web.ExecuteScriptAsync("() => 1 + 2", _none));
        Assert.Equal("", await _web.ExecuteScriptAsync("undefined", _none));

        // A second browser is a session of its own; a desktop window title finds its page.
        var second = await _web.OpenAsync(fixture.Url("/"), BrowserKind.Chrome, true, _none);
        Assert.Equal("Home", await _web.GetTitleAsync(_none));
        _web.Use(fixture.Session);
        Assert.Equal("Page B", await _web.GetTitleAsync(_none));
        _web.Use(second);
        // The window title with the browser's suffix matches the fixture session showing Page B,
        // which becomes current.
        await _web.UseByTitleAsync("Page B - Google Chrome", Short, _none);
        Assert.Equal(fixture.Url("/b"), await _web.GetUrlAsync(_none));
        _web.Use(second);
        // Closing the current session falls back to the remaining one, and the closed session's id
        // can no longer be used.
        await _web.CloseAsync(_none);
        Assert.Equal("Page B", await _web.GetTitleAsync(_none));
        Assert.Throws<InvalidOperationException>(() => _web.Use(second));
    }

    [Fact]
    public async Task ActsOnElementsFoundByEachTargetKind()
    {
        await _web.NavigateAsync(fixture.Url("/form"), Wait, _none);

        // XPath, absolute XPath, CSS and Playwright's text selector.
        await _web.TypeAsync("//input[@id='name']", "Ada", Wait, _none);
        Assert.Equal("Ada", await _web.GetTextAsync("#name", Wait, _none));
        await _web.ClearAsync("#name", Wait, _none);
        Assert.Equal("", await _web.GetPropertyAsync("#name", "value", Wait, _none));
        // A path starting with /html is taken as an absolute XPath, not as CSS.
        await _web.ClickAsync("/html/body/button", WebClickKind.Single, Wait, _none);
        Assert.Equal("clicked", await _web.GetTextAsync("#out", Wait, _none));
        await _web.HoverAsync("text=Hover me", Wait, _none);
        Assert.Equal("hovered", await _web.GetTextAsync("#hover", Wait, _none));
        // SelectAsync picks an option by its visible text, and Green has the value g.
        await _web.SelectAsync("#color", "Green", Wait, _none);
        Assert.Equal("g", await _web.GetPropertyAsync("#color", "value", Wait, _none));
        // Index 3 selects Blue, the third option, so the index starts at 1. Index 4 throws below.
        await _web.SelectIndexAsync("#color", 3, Wait, _none);
        Assert.Equal("Blue", await _web.GetTextAsync("#color", Wait, _none));
        await _web.SetCheckedAsync("#agree", true, Wait, _none);
        Assert.Equal("true", await _web.GetPropertyAsync("#agree", "checked", Wait, _none));

        // A property that is no plain one is read from the attribute; one that is neither is null.
        Assert.Equal("mail", await _web.GetPropertyAsync("//input[@name='email']", "class", Wait, _none));
        Assert.Null(await _web.GetPropertyAsync("#name", "data-none", Wait, _none));
        await _web.SetPropertyAsync("#name", "value", "set", Wait, _none);
        Assert.Equal("set", await _web.GetTextAsync("#name", Wait, _none));
        // CTRL+A selects the value "set", abc replaces it, BACKSPACE removes the c, and d is
        // added, giving "abd".
        await _web.SendKeysAsync("#name", KeySequence.Parse("[CTRL+A]abc[BACKSPACE]d"), Wait, _none);
        Assert.Equal("abd", await _web.GetTextAsync("#name", Wait, _none));

        // Anchored: the field right of the label "Second".
        var near = await _web.ResolveNearAsync("input.field", "text=Second", AnchorPosition.Right, Wait, _none);
        await _web.TypeAsync(near, "two", Wait, _none);
        Assert.Equal("two", await _web.GetTextAsync("#f2", Wait, _none));

        var table = await _web.GetTableAsync("#t", Wait, _none);
        Assert.Equal(1, table.HeadRows);
        // The colspan cell puts its value in the first column and an empty string in the second,
        // so every row has two entries.
        Assert.Equal([["A", "B"], ["1", "2"], ["wide", ""]], table.Rows.Select(row => row.ToArray()).ToArray());

        var properties = await _web.ReadPropertiesAsync("//input[@name='email']", _none);
        Assert.Equal(("input", "email", "a@b.c"), (properties["tag"], properties["name"], properties["value"]));
        // Candidates include an XPath by id, such as //input[@id='f2'] for the second field.
        Assert.Contains(await _web.FindCandidatesAsync("input", _none), candidate => candidate.Locator == "//input[@id='f2']");

        // What the callers turn into flow errors.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _web.SelectIndexAsync("#color", 4, Wait, _none));
        // #out is a div, so reading it as a table throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _web.GetTableAsync("#out", Wait, _none));
        // No input.field lies above the First label, so the anchored search fails.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _web.ResolveNearAsync("input.field", "text=First", AnchorPosition.Above, Wait, _none));
    }

    [Fact]
    public async Task WaitsForElementsPageLoadAndAddress()
    {
        // After 300 ms the page script adds #late, removes #gone and changes the address to
        // /waits/done without loading a new page.
        await _web.NavigateAsync(fixture.Url("/waits"), Wait, _none);
        await _web.WaitForPageLoadAsync(Wait, _none);
        await _web.WaitForElementAsync("#late", Wait, _none);
        await _web.WaitForElementHiddenAsync("#gone", Wait, _none);
        await _web.WaitForUrlAsync("*/waits/done", Wait, _none);
        // Without a wildcard, the pattern matches part of the address regardless of case.
        await _web.WaitForUrlAsync("WAITS/DONE", Wait, _none);

        // The wait command turns exactly this exception into "not reached".
        await Assert.ThrowsAsync<TimeoutException>(() => _web.WaitForElementAsync("#never", Short, _none));
        await Assert.ThrowsAsync<TimeoutException>(() => _web.WaitForUrlAsync("elsewhere", Short, _none));
        // A click waits for its element and times out in the same way.
        await Assert.ThrowsAsync<TimeoutException>(() => _web.ClickAsync("#never", WebClickKind.Single, Short, _none));
        // Polled by the wait command: answered at once, even for no element.
        Assert.Equal("false", await _web.GetPropertyAsync("#never", "visible", Short, _none));
        Assert.Equal("true", await _web.GetPropertyAsync("#late", "visible", Short, _none));
    }

    [Fact]
    public async Task WorksInFramesAndTabs()
    {
        await _web.NavigateAsync(fixture.Url("/frames"), Wait, _none);
        try
        {
            // Frames are chained with >>: the outer frame by its CSS id, then the inner one by its
            // name.
            _web.UseFrame("#outer >> iframe[name=inner]");
            await _web.TypeAsync("#deep", "inside", Wait, _none);
            Assert.Equal("inside", await _web.GetTextAsync("#deep", Wait, _none));

            // The chain the web explorer writes for frames without id, name or title.
            _web.UseFrame("(//iframe | //frame)[1] >> (//iframe | //frame)[1]");
            Assert.True(await _web.ExistsAsync("#deep", _none));
        }
        finally
        {
            // Returns to the top page, where #deep is not found because it exists only in the
            // inner frame.
            _web.UseFrame(null);
        }
        Assert.False(await _web.ExistsAsync("#deep", _none));

        // The new tab becomes current, as the IsCurrent flags below show.
        await _web.NewTabAsync(fixture.Url("/b"), _none);
        var tabs = await _web.GetTabsAsync(_none);
        Assert.Equal([("Frames", false), ("Page B", true)], tabs.Select(tab => (tab.Title, tab.IsCurrent)).ToArray());
        // A lower-case part of the title is enough to pick the Frames tab.
        await _web.SwitchTabAsync("fram", null, Wait, _none);
        Assert.Equal("Frames", await _web.GetTitleAsync(_none));
        // The second argument matches the address instead. CloseTabAsync then closes Page B, and
        // Frames becomes current.
        await _web.SwitchTabAsync(null, "*/b", Wait, _none);
        await _web.CloseTabAsync(_none);
        Assert.Equal("Frames", await _web.GetTitleAsync(_none));
        Assert.Single(await _web.GetTabsAsync(_none));
        // The closed tab cannot be switched to, and after the Short wait the call throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _web.SwitchTabAsync("Page B", null, Short, _none));
    }

    [Fact]
    public async Task HandlesCookiesDialogsUploadsAndDownloads()
    {
        await _web.NavigateAsync(fixture.Url("/io"), Wait, _none);
        // With no domain or path given, the cookie takes the page's host and the path /, and has
        // no expiry.
        await _web.SetCookieAsync("flavor", "oat", null, null, _none);
        Assert.Contains(await _web.GetCookiesAsync(_none), cookie => cookie is { Name: "flavor", Value: "oat", Domain: "127.0.0.1", Path: "/", Expires: null });
        await _web.ClearCookiesAsync(_none);
        Assert.Empty(await _web.GetCookiesAsync(_none));

        // Accepts the next dialog with this text, so the first click shows "1:" followed by the
        // answer.
        _web.SetDialogAnswer(true, "Ada");
        await _web.ClickAsync("#ask", WebClickKind.Single, Wait, _none);
        await _web.WaitForElementAsync("text=1:Ada", Wait, _none);
        Assert.Equal("Your name?", _web.LastDialogMessage);
        // Dismissing the prompt makes it return null, which the page shows as "2:null".
        _web.SetDialogAnswer(false, null);
        await _web.ClickAsync("#ask", WebClickKind.Single, Wait, _none);
        await _web.WaitForElementAsync("text=2:null", Wait, _none);
        // The answer was for that one dialog: the next is accepted with the prompt's own default.
        await _web.ClickAsync("#ask", WebClickKind.Single, Wait, _none);
        // The prompt has no default, so the accepted answer is empty. text-is requires the whole
        // text to be exactly "3:".
        await _web.WaitForElementAsync("#answer:text-is('3:')", Wait, _none);

        var folder = Directory.CreateTempSubdirectory("web-io-");
        try
        {
            var upload = Path.Combine(folder.FullName, "upload.txt");
            await File.WriteAllTextAsync(upload, "up");
            // The page lists the chosen files' names, so the appearance of upload.txt proves the
            // upload.
            await _web.UploadAsync("#file", [upload], Wait, _none);
            await _web.WaitForElementAsync("text=upload.txt", Wait, _none);

            // A folder path ending in a separator saves under the name the server gives, here
            // report.txt from the Content-Disposition header.
            var saved = await _web.DownloadAsync("#get", folder.FullName + Path.DirectorySeparatorChar, Wait, _none);
            Assert.Equal(Path.Combine(folder.FullName, "report.txt"), saved);
            Assert.Equal("report body", await File.ReadAllTextAsync(saved));
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task TakesAPictureOfAnElement()
    {
        await _web.NavigateAsync(fixture.Url("/io"), Wait, _none);
        // A Guid in the name keeps the path unique.
        var path = Path.Combine(Path.GetTempPath(), $"web-box-{Guid.NewGuid():N}.png");
        try
        {
            await _web.ElementScreenshotAsync("#box", path, Wait, _none);
            var png = await File.ReadAllBytesAsync(path);
            // The PNG header holds width and height at bytes 16 and 20.
            Assert.Equal((120, 40), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task ExtractsRowsOverNextPages()
    {
        // Name reads the text of the b child through a relative XPath. Link reads href, which
        // comes back as an absolute address.
        WebExtractColumn[] columns = [new("Name", "./b", "text"), new("Link", "a", "href")];

        await _web.NavigateAsync(fixture.Url("/list?page=1"), Wait, _none);
        // With 0 as the last argument, all three pages are read: two items each give 6 rows, and
        // extraction stops when the next link is disabled on page 3.
        var all = await _web.ExtractAsync(new WebExtractRequest("//li[@class='item']", columns, "a.next", 10, 0), Wait, _none);
        Assert.Equal((6, 3, "the last page was reached"), (all.Rows.Count, all.Pages, all.StopReason));
        Assert.Equal(["Item 1-1", fixture.Url("/detail/1-1")], all.Rows[0]);
        Assert.Equal("Item 3-2", all.Rows[5][0]);

        await _web.NavigateAsync(fixture.Url("/list?page=1"), Wait, _none);
        // With 3 as the last argument, extraction stops at three rows: two from page 1 and one
        // from page 2, so two pages are read.
        var limited = await _web.ExtractAsync(new WebExtractRequest("li.item", columns, "a.next", 10, 3), Wait, _none);
        Assert.Equal((3, 2), (limited.Rows.Count, limited.Pages));
        Assert.Equal("Item 2-1", limited.Rows[2][0]);

        await _web.NavigateAsync(fixture.Url("/list?page=1"), Wait, _none);
        // No matching rows and no next selector give zero rows and zero pages.
        var none = await _web.ExtractAsync(new WebExtractRequest("li.missing", columns, null, 10, 0), Short, _none);
        Assert.Equal((0, 0), (none.Rows.Count, none.Pages));
    }
}

using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using Galnenex.Agent.Core.Input;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Automation.Web;

/// <summary>
/// Drives Chrome, Edge or Firefox through Playwright for one task. Every browser the task opens is
/// a session of its own, so a flow can keep several pages apart; the commands act on the current one.
/// </summary>
public sealed partial class PlaywrightWebAutomation(WebAutomationOptions options) : IWebAutomation
{
    /// <summary>One wheel notch, as Chromium scrolls it on Windows.</summary>
    private const double NotchPixels = 100;

    /// <summary>Sessions in the order they were opened, so closing one falls back to the one opened before it.</summary>
    private readonly List<Session> _sessions = [];

    /// <summary>Pages whose dialogs are answered already: a second handler would answer a dialog twice.</summary>
    private readonly HashSet<IPage> _watched = [];

    private IPlaywright? _playwright;
    private Session? _current;

    /// <summary>The frame chain set by <see cref="UseFrame"/>, outermost first, joined by " &gt;&gt; ".</summary>
    private string? _frame;

    /// <summary>Unless a flow says otherwise for the next one, dialogs are accepted so that a page never hangs on one.</summary>
    private (bool Accept, string? Text) _dialogAnswer = (true, null);

    /// <inheritdoc />
    public string? LastDialogMessage { get; private set; }

    /// <summary>
    /// The current page of the current session. When that tab was closed, the last open tab of the
    /// same browser takes its place.
    /// </summary>
    /// <exception cref="InvalidOperationException">No browser is open, or it has no tab left.</exception>
    public IPage Page
    {
        get
        {
            var session = Current;
            if (session.Page is null or { IsClosed: true })
            {
                session.Page = session.Context.Pages.LastOrDefault(page => !page.IsClosed);
            }

            return session.Page ?? throw new InvalidOperationException("The browser has no open tab");
        }
    }

    private Session Current => _current
        ?? throw new InvalidOperationException("No browser is open: open one with browser --action:open");

    /// <inheritdoc />
    public async Task<string> OpenAsync(string? url, BrowserKind browser, bool headless = default, CancellationToken cancellationToken = default)
    {
        var kind = Resolve(browser);
        _playwright ??= await Playwright.CreateAsync().WaitAsync(cancellationToken);
        var (launched, detached) = await LaunchAsync(kind, headless, cancellationToken);

        // A browser started outside Playwright already has its window and its one context; a
        // launched one gets a fresh context whose viewport follows the window when there is one.
        var context = detached
            ? launched.Contexts.FirstOrDefault() ?? await launched.NewContextAsync()
            : await launched.NewContextAsync(new() { AcceptDownloads = true, ViewportSize = headless ? null : ViewportSize.NoViewport });

        var session = new Session(Guid.NewGuid().ToString("N"), launched, context, detached,
            options.ShowActions && (!headless || options.ShowActionsWhenHeadless));
        context.Page += (_, page) => Watch(page);
        foreach (var page in context.Pages)
        {
            Watch(page);
        }

        session.Page = context.Pages.FirstOrDefault() ?? await context.NewPageAsync();
        _sessions.Add(session);
        _current = session;
        _frame = null;

        if (url is not null)
        {
            await session.Page.GotoAsync(url).WaitAsync(cancellationToken);
        }

        return session.Id;
    }

    /// <inheritdoc />
    public void Use(string sessionId)
    {
        _current = _sessions.FirstOrDefault(session => session.Id == sessionId)
            ?? throw new InvalidOperationException("That browser is closed or was opened by another task");
    }

    /// <summary>
    /// Looks through the pages of every open session, the current one first, for the page behind a
    /// desktop window title; the title's browser name and Edge profile suffixes are tried away too.
    /// </summary>
    public async Task UseByTitleAsync(string titlePattern, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var patterns = BrowserTitle.Patterns(titlePattern);
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            // The untouched title is tried on every page before any shortened form, so a shortened
            // form cannot pick a different page that the full title names exactly.
            foreach (var pattern in patterns)
            {
                foreach (var session in _sessions.OrderBy(session => session == _current ? 0 : 1))
                {
                    foreach (var page in session.Context.Pages.Where(page => !page.IsClosed))
                    {
                        if (pattern.IsMatch(await TitleOrEmptyAsync(page)))
                        {
                            _current = session;
                            session.Page = page;
                            await page.BringToFrontAsync().WaitAsync(cancellationToken);
                            return;
                        }
                    }
                }
            }

            if (DateTime.UtcNow >= deadline)
            {
                throw new InvalidOperationException($"No open browser page has the title '{titlePattern}'");
            }

            await Task.Delay(250, cancellationToken);
        }
    }

    /// <summary>
    /// Default is the browser Windows opens web addresses with; when that is none the agent can
    /// drive, or outside Windows, it is the configured fallback.
    /// </summary>
    public BrowserKind Resolve(BrowserKind kind) => kind == BrowserKind.Default
        ? (OperatingSystem.IsWindows() ? DefaultBrowser.Detect() : null) ?? options.Fallback
        : kind;

    /// <summary>
    /// Closes the current browser for good, a detached one included, and makes the session opened
    /// before it current.
    /// </summary>
    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        if (_current is not { } session)
        {
            return;
        }

        _sessions.Remove(session);
        _current = _sessions.LastOrDefault();
        _frame = null;

        try
        {
            if (session.Detached)
            {
                await DetachedChromium.CloseAsync(session.Browser).WaitAsync(cancellationToken);
            }

            await session.Browser.CloseAsync().WaitAsync(cancellationToken);
        }
        catch (PlaywrightException)
        {
            // Already gone, which is what closing wanted.
        }
    }

    /// <summary>
    /// Launched browsers end with the task. A detached browser is only let go of: its window stays
    /// open for the operator, and the robot picker can still reach it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var session in _sessions)
        {
            try
            {
                await session.Browser.CloseAsync();
            }
            catch (PlaywrightException)
            {
            }
        }

        _sessions.Clear();
        _current = null;
        _playwright?.Dispose();
        _playwright = null;
    }

    /// <inheritdoc />
    public Task NavigateAsync(string url, TimeSpan timeout, CancellationToken cancellationToken) =>
        Within(Page.GotoAsync(url, new() { Timeout = Ms(timeout) }), $"Opening {url}", timeout, cancellationToken);

    /// <inheritdoc />
    public Task RefreshAsync(CancellationToken cancellationToken) => Page.ReloadAsync().WaitAsync(cancellationToken);

    /// <inheritdoc />
    public Task BackAsync(CancellationToken cancellationToken) => Page.GoBackAsync().WaitAsync(cancellationToken);

    /// <inheritdoc />
    public Task ForwardAsync(CancellationToken cancellationToken) => Page.GoForwardAsync().WaitAsync(cancellationToken);

    /// <inheritdoc />
    public Task ScreenshotAsync(string path, CancellationToken cancellationToken) =>
        Page.ScreenshotAsync(new() { Path = path }).WaitAsync(cancellationToken);

    /// <inheritdoc />
    public Task<string> GetUrlAsync(CancellationToken cancellationToken) => Task.FromResult(Page.Url);

    /// <inheritdoc />
    public Task<string> GetTitleAsync(CancellationToken cancellationToken) => Page.TitleAsync().WaitAsync(cancellationToken);

    /// <summary>
    /// A text result comes back as it is; anything else as its JSON, and nothing (undefined or
    /// null) as an empty text.
    /// </summary>
    public async Task<string> ExecuteScriptAsync(string script, CancellationToken cancellationToken)
    {
        var result = await Page.EvaluateAsync<JsonElement?>(script).WaitAsync(cancellationToken);
        return result switch
        {
            null or { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null } => string.Empty,
            { ValueKind: JsonValueKind.String } text => text.GetString()!,
            { } other => other.GetRawText()
        };
    }

    /// <inheritdoc />
    public Task ClickAsync(string selector, WebClickKind kind, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, kind switch { WebClickKind.Double => "Double-click on", WebClickKind.Right => "Right-click on", _ => "Click on" },
            timeout, cancellationToken, element => kind switch
            {
                WebClickKind.Double => element.DblClickAsync(new() { Timeout = Ms(timeout) }),
                WebClickKind.Right => element.ClickAsync(new() { Button = MouseButton.Right, Timeout = Ms(timeout) }),
                _ => element.ClickAsync(new() { Timeout = Ms(timeout) })
            });

    /// <inheritdoc />
    public Task TypeAsync(string selector, string text, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, "Typing into", timeout, cancellationToken, element => element.FillAsync(text, new() { Timeout = Ms(timeout) }));

    /// <inheritdoc />
    public Task ClearAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, "Clearing", timeout, cancellationToken, element => element.ClearAsync(new() { Timeout = Ms(timeout) }));

    /// <summary>The option is matched by its value or by the text it shows.</summary>
    public Task SelectAsync(string selector, string option, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, "Choosing in", timeout, cancellationToken, element => element.SelectOptionAsync(option, new() { Timeout = Ms(timeout) }));

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">The element is no list, or the list is shorter.</exception>
    public Task SelectIndexAsync(string selector, int index, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, "Choosing in", timeout, cancellationToken, async element =>
        {
            var count = await element.EvaluateAsync<int>("element => element.options ? element.options.length : -1", null, new() { Timeout = Ms(timeout) });
            if (count < 0)
            {
                throw new InvalidOperationException($"Web element '{selector}' is not a <select> list");
            }

            if (index > count)
            {
                throw new InvalidOperationException($"The list '{selector}' has {count} options, so there is no option {index}");
            }

            await element.SelectOptionAsync(new SelectOptionValue { Index = index - 1 }, new() { Timeout = Ms(timeout) });
        });

    /// <inheritdoc />
    public Task SetCheckedAsync(string selector, bool isChecked, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, isChecked ? "Checking" : "Unchecking", timeout, cancellationToken,
            element => element.SetCheckedAsync(isChecked, new() { Timeout = Ms(timeout) }));

    /// <inheritdoc />
    public Task HoverAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, "Hovering over", timeout, cancellationToken, element => element.HoverAsync(new() { Timeout = Ms(timeout) }));

    /// <inheritdoc />
    public Task FocusAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, "Focusing", timeout, cancellationToken, element => element.FocusAsync(new() { Timeout = Ms(timeout) }));

    /// <summary>
    /// Submits the way the form's own button would, validation and submit handlers included; a
    /// form element submits itself.
    /// </summary>
    /// <exception cref="InvalidOperationException">The element is in no form.</exception>
    public Task SubmitAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, "Submitting", timeout, cancellationToken, async element =>
        {
            if (!await element.EvaluateAsync<bool>(SubmitScript, null, new() { Timeout = Ms(timeout) }))
            {
                throw new InvalidOperationException($"Web element '{selector}' is in no form");
            }
        });

    /// <inheritdoc />
    public Task ScrollIntoViewAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, "Scrolling to", timeout, cancellationToken, element => element.ScrollIntoViewIfNeededAsync(new() { Timeout = Ms(timeout) }));

    /// <summary>Waits for the element to be visible, not merely present in the document.</summary>
    /// <exception cref="TimeoutException">It did not show within the timeout.</exception>
    public Task WaitForElementAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken) =>
        Within(Element(selector).WaitForAsync(new() { State = WaitForSelectorState.Visible, Timeout = Ms(timeout) }),
            $"Waiting for web element '{selector}'", timeout, cancellationToken);

    /// <inheritdoc />
    /// <exception cref="TimeoutException">It was still visible when the timeout ran out.</exception>
    public Task WaitForElementHiddenAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken) =>
        Within(Element(selector).WaitForAsync(new() { State = WaitForSelectorState.Hidden, Timeout = Ms(timeout) }),
            $"Waiting for web element '{selector}' to go", timeout, cancellationToken);

    /// <summary>Looks once, without waiting; a hidden element counts as there.</summary>
    public async Task<bool> ExistsAsync(string selector, CancellationToken cancellationToken) =>
        await Locate(selector).CountAsync().WaitAsync(cancellationToken) > 0;

    /// <summary>
    /// Every rendered element with the tag, or every element when there is none, with the same
    /// properties <see cref="ReadPropertiesAsync"/> reports; the locator names it by id, name or
    /// test id where that is unique, else by its position among elements of its tag.
    /// </summary>
    public async Task<IReadOnlyList<ElementCandidate>> FindCandidatesAsync(string tag, CancellationToken cancellationToken)
    {
        var found = await Element("xpath=/*").EvaluateAsync<JsonElement>(CandidatesScript, tag).WaitAsync(cancellationToken);
        return found.EnumerateArray()
            .Select(candidate => new ElementCandidate(candidate.GetProperty("locator").GetString()!, Properties(candidate.GetProperty("properties"))))
            .ToList();
    }

    /// <summary>
    /// The tag, every attribute but style and event handlers, the visible text and the current
    /// value, under the names self-healing weighs.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> ReadPropertiesAsync(string selector, CancellationToken cancellationToken) =>
        Properties(await Element(selector).EvaluateAsync<JsonElement>(PropertiesScript).WaitAsync(cancellationToken));

    /// <summary>
    /// Of all elements matching <paramref name="selector"/>, the one that lies on the asked side of
    /// the anchor and closest to it, pinned by its position among the matches.
    /// </summary>
    /// <exception cref="InvalidOperationException">None lies on that side.</exception>
    public async Task<string> ResolveNearAsync(string selector, string anchorSelector, AnchorPosition position, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var anchor = Element(anchorSelector);
        await Within(anchor.WaitForAsync(new() { State = WaitForSelectorState.Visible, Timeout = Ms(timeout) }),
            $"Waiting for the anchor '{anchorSelector}'", timeout, cancellationToken);
        var anchorBox = await anchor.BoundingBoxAsync().WaitAsync(cancellationToken)
            ?? throw new InvalidOperationException($"The anchor '{anchorSelector}' has no size on the page");

        var matches = Locate(selector);
        await Within(matches.First.WaitForAsync(new() { State = WaitForSelectorState.Attached, Timeout = Ms(timeout) }),
            $"Waiting for web element '{selector}'", timeout, cancellationToken);

        var boxes = new List<(double, double, double, double)?>();
        foreach (var match in await matches.AllAsync().WaitAsync(cancellationToken))
        {
            // A hidden match keeps its place in the list with no box, so the index still names it.
            var box = await match.BoundingBoxAsync().WaitAsync(cancellationToken);
            boxes.Add(box is null ? null : (box.X, box.Y, box.Width, box.Height));
        }

        var chosen = AnchorMath.Pick(position, (anchorBox.X, anchorBox.Y, anchorBox.Width, anchorBox.Height), boxes);
        if (chosen < 0)
        {
            throw new InvalidOperationException($"None of the {boxes.Count} elements matching '{selector}' lies {position.ToString().ToLowerInvariant()} the anchor '{anchorSelector}'");
        }

        return $"{Normalize(selector)} >> nth={chosen}";
    }

    /// <summary>A field's text is its value, a list's the option it shows, anything else's the text it renders.</summary>
    public Task<string> GetTextAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken) =>
        Within(Element(selector).EvaluateAsync<string>(TextScript, null, new() { Timeout = Ms(timeout) }),
            $"Reading the text of web element '{selector}'", timeout, cancellationToken);

    /// <summary>
    /// Positive notches scroll up and negative ones down, as a mouse wheel does; with a selector the
    /// wheel turns over that element.
    /// </summary>
    public async Task WheelAsync(string? selector, double notches, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (selector is not null)
        {
            await ActAsync(selector, "Scrolling over", timeout, cancellationToken, element => element.HoverAsync(new() { Timeout = Ms(timeout) }));
        }

        await Page.Mouse.WheelAsync(0, (float)(-notches * NotchPixels)).WaitAsync(cancellationToken);
    }

    /// <summary>Text is typed as it stands; keys are pressed with their modifiers held.</summary>
    public async Task SendKeysAsync(string? selector, IReadOnlyList<KeyToken> keys, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (selector is not null)
        {
            await FocusAsync(selector, timeout, cancellationToken);
        }

        foreach (var key in keys)
        {
            if (key.Text is { } text)
            {
                await Page.Keyboard.TypeAsync(text).WaitAsync(cancellationToken);
            }
            else if (!string.IsNullOrEmpty(key.Key))
            {
                await Page.Keyboard.PressAsync(string.Join('+', key.Modifiers.Append(key.Key).Select(KeyName))).WaitAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// The table the element is, sits in or holds. Head rows are the rows of its thead or, without
    /// one, the leading rows made of header cells only; a cell spanning columns is followed by
    /// empty cells so the columns stay in line.
    /// </summary>
    /// <exception cref="InvalidOperationException">There is no table there.</exception>
    public async Task<WebTable> GetTableAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var table = await Within(Element(selector).EvaluateAsync<JsonElement>(TableScript, null, new() { Timeout = Ms(timeout) }),
            $"Reading the table '{selector}'", timeout, cancellationToken);
        if (table.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException($"Web element '{selector}' is no table and holds none");
        }

        return new WebTable(
            table.GetProperty("rows").EnumerateArray()
                .Select(row => (IReadOnlyList<string>)row.EnumerateArray().Select(cell => cell.GetString() ?? string.Empty).ToList())
                .ToList(),
            table.GetProperty("head").GetInt32());
    }

    /// <summary>
    /// Reads the items page by page, clicking the next-page element between them, until a limit
    /// is reached, there is no next page, or a click changes nothing.
    /// </summary>
    public async Task<WebExtraction> ExtractAsync(WebExtractRequest request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var items = Locate(request.ItemSelector);
        var rows = new List<IReadOnlyList<string>>();
        var pages = 0;
        while (true)
        {
            try
            {
                await items.First.WaitForAsync(new() { State = WaitForSelectorState.Attached, Timeout = Ms(timeout) }).WaitAsync(cancellationToken);
            }
            catch (TimeoutException)
            {
                return new WebExtraction(rows, pages, pages == 0 ? "no item appeared" : $"page {pages + 1} had no items");
            }

            // The script is told how many rows are still wanted, so a row limit also bounds the work
            // on the last page.
            var arguments = WebExtractScript.Arguments(request.Columns, request.MaxRows > 0 ? request.MaxRows - rows.Count : 0);
            var value = await items.EvaluateAllAsync<JsonElement>(WebExtractScript.Expression, arguments).WaitAsync(cancellationToken);
            pages++;
            rows.AddRange(value.GetProperty("rows").EnumerateArray()
                .Select(row => (IReadOnlyList<string>)row.EnumerateArray().Select(cell => cell.GetString() ?? string.Empty).ToList()));

            if (request.MaxRows > 0 && rows.Count >= request.MaxRows)
            {
                return new WebExtraction(rows, pages, $"{request.MaxRows} rows were read (--maxrows)");
            }

            if (request.NextSelector is null)
            {
                return new WebExtraction(rows, pages, "there is no next-page element (--next)");
            }

            if (pages >= request.MaxPages)
            {
                return new WebExtraction(rows, pages, $"{request.MaxPages} pages were read (--maxpages)");
            }

            var next = Element(request.NextSelector);
            if (!await next.IsVisibleAsync().WaitAsync(cancellationToken)
                || !await next.IsEnabledAsync().WaitAsync(cancellationToken)
                || await next.GetAttributeAsync("aria-disabled").WaitAsync(cancellationToken) == "true")
            {
                return new WebExtraction(rows, pages, "the last page was reached");
            }

            var before = value.GetRawText();
            await ActAsync(request.NextSelector, "Click on", timeout, cancellationToken, element => element.ClickAsync(new() { Timeout = Ms(timeout) }));
            if (!await ChangedAsync(items, arguments, before, timeout, cancellationToken))
            {
                return new WebExtraction(rows, pages, "the next-page element changed nothing");
            }
        }
    }

    /// <summary>
    /// "visible" is answered at once, "true" or "false", even for an element that is not there, so
    /// it can be polled. Anything else is the element's property, or its attribute when it has no
    /// such plain property; null when it has neither.
    /// </summary>
    public async Task<string?> GetPropertyAsync(string selector, string property, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (property.Equals("visible", StringComparison.OrdinalIgnoreCase))
        {
            return await Element(selector).IsVisibleAsync().WaitAsync(cancellationToken) ? "true" : "false";
        }

        return await Within(Element(selector).EvaluateAsync<string?>(PropertyScript, property, new() { Timeout = Ms(timeout) }),
            $"Reading '{property}' of web element '{selector}'", timeout, cancellationToken);
    }

    /// <summary>
    /// Sets the plain property when there is one (a boolean one from "true"), else the attribute,
    /// then tells the page's scripts through input and change events.
    /// </summary>
    public Task SetPropertyAsync(string selector, string property, string value, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, $"Setting '{property}' of", timeout, cancellationToken,
            element => element.EvaluateAsync(SetPropertyScript, new[] { property, value }, new() { Timeout = Ms(timeout) }));

    /// <inheritdoc />
    public Task ElementScreenshotAsync(string selector, string path, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, "Taking a picture of", timeout, cancellationToken,
            element => element.ScreenshotAsync(new() { Path = path, Timeout = Ms(timeout) }));

    /// <summary>
    /// Null or blank goes back to the page itself. A chain names nested frames outermost first,
    /// joined by " &gt;&gt; ".
    /// </summary>
    public void UseFrame(string? frameSelector) => _frame = string.IsNullOrWhiteSpace(frameSelector) ? null : frameSelector;

    /// <summary>
    /// Patterns with * or ? match the whole title or address; plain text needs only to occur in it,
    /// ignoring case. A null pattern matches any tab. The first matching tab in opening order wins.
    /// </summary>
    /// <exception cref="InvalidOperationException">No tab matched within the timeout.</exception>
    public async Task SwitchTabAsync(string? titlePattern, string? urlPattern, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var session = Current;
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            foreach (var page in session.Context.Pages.Where(page => !page.IsClosed))
            {
                if ((urlPattern is null || Matches(page.Url, urlPattern))
                    && (titlePattern is null || Matches(await TitleOrEmptyAsync(page), titlePattern)))
                {
                    session.Page = page;
                    await page.BringToFrontAsync().WaitAsync(cancellationToken);
                    return;
                }
            }

            if (DateTime.UtcNow >= deadline)
            {
                throw new InvalidOperationException($"No tab has {(titlePattern is null ? "" : $"the title '{titlePattern}'")}{(titlePattern is not null && urlPattern is not null ? " and " : "")}{(urlPattern is null ? "" : $"the address '{urlPattern}'")}");
            }

            await Task.Delay(250, cancellationToken);
        }
    }

    /// <inheritdoc />
    public async Task NewTabAsync(string? url, CancellationToken cancellationToken)
    {
        var session = Current;
        var page = await session.Context.NewPageAsync().WaitAsync(cancellationToken);
        session.Page = page;
        if (url is not null)
        {
            await page.GotoAsync(url).WaitAsync(cancellationToken);
        }
    }

    /// <summary>The tab opened last among those left becomes current.</summary>
    public async Task CloseTabAsync(CancellationToken cancellationToken)
    {
        var session = Current;
        await Page.CloseAsync().WaitAsync(cancellationToken);
        session.Page = session.Context.Pages.LastOrDefault(page => !page.IsClosed);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<WebTab>> GetTabsAsync(CancellationToken cancellationToken)
    {
        var session = Current;
        var tabs = new List<WebTab>();
        foreach (var page in session.Context.Pages.Where(page => !page.IsClosed))
        {
            tabs.Add(new WebTab(await TitleOrEmptyAsync(page), page.Url, page == session.Page));
        }

        return tabs;
    }

    /// <inheritdoc />
    public Task UploadAsync(string selector, IReadOnlyList<string> files, TimeSpan timeout, CancellationToken cancellationToken) =>
        ActAsync(selector, "Uploading through", timeout, cancellationToken,
            element => element.SetInputFilesAsync(files, new() { Timeout = Ms(timeout) }));

    /// <summary>
    /// Clicks the element and saves what it downloads. A folder, or a path ending in a separator,
    /// keeps the name the site gave the file; the path saved to is returned.
    /// </summary>
    public async Task<string> DownloadAsync(string selector, string path, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var element = Element(selector);
        var download = await Within(
            Page.RunAndWaitForDownloadAsync(() => element.ClickAsync(new() { Timeout = Ms(timeout) }), new() { Timeout = Ms(timeout) }),
            $"Downloading through web element '{selector}'", timeout, cancellationToken);

        var target = Directory.Exists(path) || path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)
            ? Path.Combine(path, download.SuggestedFilename)
            : path;
        await download.SaveAsAsync(target).WaitAsync(cancellationToken);
        return Path.GetFullPath(target);
    }

    /// <summary>Holds for the next dialog only; the one after it is accepted again.</summary>
    public void SetDialogAnswer(bool accept, string? promptText) => _dialogAnswer = (accept, promptText);

    /// <inheritdoc />
    public async Task<IReadOnlyList<WebCookie>> GetCookiesAsync(CancellationToken cancellationToken)
    {
        var cookies = await Current.Context.CookiesAsync().WaitAsync(cancellationToken);

        // Playwright gives -1 for a cookie that ends with the browser.
        return cookies.Select(cookie => new WebCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path,
                cookie.Expires > 0 ? DateTimeOffset.FromUnixTimeMilliseconds((long)(cookie.Expires * 1000)).UtcDateTime : null))
            .ToList();
    }

    /// <summary>Without a domain the cookie belongs to the host of the page shown; without a path, to the whole site.</summary>
    /// <exception cref="InvalidOperationException">No domain is given and no web page is shown.</exception>
    public Task SetCookieAsync(string name, string value, string? domain, string? path, CancellationToken cancellationToken)
    {
        var host = domain
            ?? (Uri.TryCreate(Page.Url, UriKind.Absolute, out var shown) && shown.Scheme is "http" or "https" ? shown.Host : null)
            ?? throw new InvalidOperationException("The cookie needs --domain: the browser shows no web page");
        return Current.Context.AddCookiesAsync([new Cookie { Name = name, Value = value, Domain = host, Path = path ?? "/" }]).WaitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public Task ClearCookiesAsync(CancellationToken cancellationToken) => Current.Context.ClearCookiesAsync().WaitAsync(cancellationToken);

    /// <summary>Waits for the load event, pictures and styles included.</summary>
    public Task WaitForPageLoadAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Within(Page.WaitForLoadStateAsync(LoadState.Load, new() { Timeout = Ms(timeout) }), "Waiting for the page to load", timeout, cancellationToken);

    /// <summary>Matches as <see cref="SwitchTabAsync"/> does: wildcards over the whole address, plain text anywhere in it.</summary>
    public Task WaitForUrlAsync(string pattern, TimeSpan timeout, CancellationToken cancellationToken) =>
        Within(Page.WaitForURLAsync(url => Matches(url, pattern), new() { Timeout = Ms(timeout), WaitUntil = WaitUntilState.Commit }),
            $"Waiting for the address to match '{pattern}'", timeout, cancellationToken);

    /// <summary>
    /// The selector as Playwright reads it. Playwright takes "//…" and "(//…" for XPath by itself;
    /// an absolute path such as "/html/body/div" it would read as CSS, so it is marked as XPath.
    /// </summary>
    internal static string Normalize(string selector)
    {
        var trimmed = selector.Trim();
        return AbsolutePath().IsMatch(trimmed) ? "xpath=" + trimmed : trimmed;
    }

    [GeneratedRegex(@"^\(*/(?!/)")]
    private static partial Regex AbsolutePath();

    private async Task<(IBrowser Browser, bool Detached)> LaunchAsync(BrowserKind kind, bool headless, CancellationToken cancellationToken)
    {
        var playwright = _playwright!;
        try
        {
            var browser = kind == BrowserKind.Firefox
                ? await LaunchFirefoxAsync(playwright, headless)
                : await playwright.Chromium.LaunchAsync(new() { Channel = kind == BrowserKind.Edge ? "msedge" : "chrome", Headless = headless });
            return (browser, false);
        }
        catch (PlaywrightException exception)
        {
            try
            {
                return (await DetachedChromium.LaunchAsync(playwright, options.Fallback, cancellationToken), true);
            }
            catch (InvalidOperationException fallback)
            {
                throw new InvalidOperationException($"{kind} could not be started ({FirstLine(exception.Message)}), nor {options.Fallback} in its place ({fallback.Message})", exception);
            }
        }
    }

    /// <summary>No Firefox of its own comes with the agent: Playwright's build is fetched the first time one is asked for.</summary>
    private static async Task<IBrowser> LaunchFirefoxAsync(IPlaywright playwright, bool headless)
    {
        try
        {
            return await playwright.Firefox.LaunchAsync(new() { Headless = headless });
        }
        catch (PlaywrightException exception) when (exception.Message.Contains("Executable doesn't exist", StringComparison.OrdinalIgnoreCase))
        {
            if (Microsoft.Playwright.Program.Main(["install", "firefox"]) != 0)
            {
                throw;
            }

            return await playwright.Firefox.LaunchAsync(new() { Headless = headless });
        }
    }

    /// <summary>Answers the page's dialogs as <see cref="SetDialogAnswer"/> last said, and remembers their message.</summary>
    private void Watch(IPage page)
    {
        lock (_watched)
        {
            if (!_watched.Add(page))
            {
                return;
            }
        }

        page.Dialog += async (_, dialog) =>
        {
            LastDialogMessage = dialog.Message;
            var (accept, text) = _dialogAnswer;
            _dialogAnswer = (true, null);
            try
            {
                if (accept)
                {
                    await dialog.AcceptAsync(text ?? dialog.DefaultValue);
                }
                else
                {
                    await dialog.DismissAsync();
                }
            }
            catch (PlaywrightException)
            {
                // The page went away with its dialog.
            }
        };
        page.Close += (_, closed) =>
        {
            lock (_watched)
            {
                _watched.Remove(closed);
            }
        };
    }

    /// <summary>Every element the selector matches, inside the frame chain when one is set.</summary>
    private ILocator Locate(string selector)
    {
        IFrameLocator? frame = null;
        if (_frame is not null)
        {
            foreach (var part in _frame.Split(" >> ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                frame = (frame is null ? Page.Locator(Normalize(part)) : frame.Locator(Normalize(part))).First.ContentFrame;
            }
        }

        return frame is null ? Page.Locator(Normalize(selector)) : frame.Locator(Normalize(selector));
    }

    /// <summary>A selector that matches several elements names the first of them, as a recorded step means one element.</summary>
    private ILocator Element(string selector) => Locate(selector).First;

    private async Task ActAsync(string selector, string what, TimeSpan timeout, CancellationToken cancellationToken, Func<ILocator, Task> action)
    {
        var element = Element(selector);
        if (Current.ShowsActions)
        {
            try
            {
                await element.EvaluateAsync(ShowScript, null, new() { Timeout = 1000 });
            }
            catch (PlaywrightException)
            {
                // The mark is a courtesy; the action itself reports what is wrong.
            }
        }

        await Within(action(element), $"{what} web element '{selector}'", timeout, cancellationToken);
    }

    /// <summary>
    /// Waits for the items to read differently from <paramref name="before"/>; a page that is
    /// still being replaced cannot be read and is simply asked again.
    /// </summary>
    private static async Task<bool> ChangedAsync(ILocator items, object arguments, string before, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(200, cancellationToken);
            try
            {
                if (await items.CountAsync() > 0
                    && (await items.EvaluateAllAsync<JsonElement>(WebExtractScript.Expression, arguments)).GetRawText() != before)
                {
                    return true;
                }
            }
            catch (PlaywrightException)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Says which step timed out: Playwright's own message names only its timeout. Its whole
    /// message stays, since its call log tells what the element was doing.
    /// </summary>
    private static Task Within(Task action, string what, TimeSpan timeout, CancellationToken cancellationToken) =>
        Within(action.ContinueWith(done => { done.GetAwaiter().GetResult(); return true; }, TaskScheduler.Default), what, timeout, cancellationToken);

    private static async Task<T> Within<T>(Task<T> action, string what, TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            return await action.WaitAsync(cancellationToken);
        }
        catch (TimeoutException exception)
        {
            throw new TimeoutException($"{what} did not finish within {timeout.TotalSeconds:0.#} s: {exception.Message}", exception);
        }
    }

    /// <summary>Playwright reads a timeout of 0 as "wait for ever"; the shortest wait here is one millisecond.</summary>
    private static float Ms(TimeSpan timeout) => (float)Math.Max(1, timeout.TotalMilliseconds);

    private static Dictionary<string, string> Properties(JsonElement found) =>
        found.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.GetString() ?? string.Empty, StringComparer.OrdinalIgnoreCase);

    private static string FirstLine(string message) => message.Split('\n')[0].Trim();

    /// <summary>A page that is navigating has no title to give yet; it then matches no title pattern.</summary>
    private static async Task<string> TitleOrEmptyAsync(IPage page)
    {
        try
        {
            return await page.TitleAsync();
        }
        catch (PlaywrightException)
        {
            return string.Empty;
        }
    }

    private static bool Matches(string text, string pattern) => pattern.IndexOfAny(['*', '?']) >= 0
        ? BrowserTitle.Wildcard(pattern).IsMatch(text)
        : text.Contains(pattern, StringComparison.OrdinalIgnoreCase);

    /// <summary>The key sequence's names (SAP GUI's, upper case) as Playwright's keyboard spells them.</summary>
    private static string KeyName(string key) => key switch
    {
        "CTRL" => "Control",
        "ALT" => "Alt",
        "SHIFT" => "Shift",
        "WIN" => "Meta",
        "ENTER" => "Enter",
        "TAB" => "Tab",
        "ESC" => "Escape",
        "SPACE" => "Space",
        "BACKSPACE" => "Backspace",
        "DELETE" => "Delete",
        "INSERT" => "Insert",
        "HOME" => "Home",
        "END" => "End",
        "PAGEUP" => "PageUp",
        "PAGEDOWN" => "PageDown",
        "UP" => "ArrowUp",
        "DOWN" => "ArrowDown",
        "LEFT" => "ArrowLeft",
        "RIGHT" => "ArrowRight",
        "CAPSLOCK" => "CapsLock",
        "NUMLOCK" => "NumLock",
        "SCROLLLOCK" => "ScrollLock",
        "PRINTSCREEN" => "PrintScreen",
        "PAUSE" => "Pause",
        "APPS" => "ContextMenu",
        // Letters go lower case: Playwright would press an upper-case one with Shift held.
        { Length: 1 } => key.ToLowerInvariant(),
        _ => key
    };

    /// <summary>One open browser: its context holds the tabs, Page is the tab commands act on.</summary>
    /// <param name="Detached">Started outside Playwright, by <see cref="DetachedChromium"/>.</param>
    private sealed record Session(string Id, IBrowser Browser, IBrowserContext Context, bool Detached, bool ShowsActions)
    {
        public IPage? Page { get; set; }
    }

    /// <summary>Outlines the element for a moment, above everything and without catching the mouse.</summary>
    private const string ShowScript = """
        (element) => {
          const box = element.getBoundingClientRect();
          const mark = document.createElement('div');
          mark.style.cssText = `position:fixed;left:${box.left - 3}px;top:${box.top - 3}px;width:${box.width + 2}px;height:${box.height + 2}px;border:2px solid #e11d48;border-radius:3px;pointer-events:none;z-index:2147483647`;
          document.documentElement.append(mark);
          setTimeout(() => mark.remove(), 600);
        }
        """;

    /// <summary>requestSubmit runs the form's validation and submit handlers, as its button would.</summary>
    private const string SubmitScript = """
        (element) => {
          const form = element.localName === 'form' ? element : element.form ?? element.closest('form');
          if (!form) return false;
          if (form.requestSubmit) form.requestSubmit(); else form.submit();
          return true;
        }
        """;

    private const string TextScript = """
        (element) => {
          if (element.localName === 'input' || element.localName === 'textarea') return element.value;
          if (element.localName === 'select') return element.selectedOptions[0]?.text ?? '';
          return element.innerText ?? element.textContent ?? '';
        }
        """;

    /// <summary>Objects and functions (style, classList, onclick) are no plain property: their attribute is read.</summary>
    private const string PropertyScript = """
        (element, name) => {
          const value = element[name];
          if (value !== undefined && value !== null && typeof value !== 'object' && typeof value !== 'function') return String(value);
          return element.getAttribute(name);
        }
        """;

    private const string SetPropertyScript = """
        (element, [name, value]) => {
          const current = element[name];
          if (name in element && typeof current !== 'object' && typeof current !== 'function') element[name] = typeof current === 'boolean' ? value === 'true' : value;
          else element.setAttribute(name, value);
          element.dispatchEvent(new Event('input', { bubbles: true }));
          element.dispatchEvent(new Event('change', { bubbles: true }));
        }
        """;

    /// <summary>The properties of one element; the names are the ones self-healing weighs (id, name, text, …).</summary>
    private const string PropertiesScript = """
        (element) => {
          const clean = (text, max) => (text ?? '').replace(/\s+/g, ' ').trim().slice(0, max);
          const properties = { tag: element.localName };
          for (const attribute of element.attributes) {
            if (attribute.name === 'style' || attribute.name.startsWith('on')) continue;
            properties[attribute.name] = clean(attribute.value, 200);
          }
          const text = clean(element.innerText ?? element.textContent, 100);
          if (text) properties.text = text;
          if (typeof element.value === 'string' && element.value && element.type !== 'password') properties.value = clean(element.value, 100);
          return properties;
        }
        """;

    /// <summary>Runs on the document element of the frame in use; at most 300 candidates are looked at.</summary>
    private const string CandidatesScript = """
        (root, tag) => {
          const properties =
        """ + PropertiesScript + """
        ;
          const document = root.ownerDocument;
          const literal = (text) => !text.includes("'") ? `'${text}'` : !text.includes('"') ? `"${text}"` : `concat('${text.split("'").join(`', "'", '`)}')`;
          const count = (xpath) => document.evaluate(`count(${xpath})`, document, null, XPathResult.NUMBER_TYPE, null).numberValue;
          return [...document.querySelectorAll(tag || '*')]
            .filter((element) => element.getClientRects().length > 0)
            .slice(0, 300)
            .map((element) => {
              const name = element.localName;
              let locator = null;
              for (const attribute of ['id', 'name', 'data-testid']) {
                const value = element.getAttribute(attribute);
                const xpath = value ? `//${name}[@${attribute}=${literal(value)}]` : null;
                if (xpath && count(xpath) === 1) { locator = xpath; break; }
              }
              locator ??= `(//${name})[${[...document.getElementsByTagName(name)].indexOf(element) + 1}]`;
              return { locator, properties: properties(element) };
            });
        }
        """;

    private const string TableScript = """
        (element) => {
          const table = element.closest('table') ?? element.querySelector('table');
          if (!table) return null;
          const clean = (text) => (text ?? '').replace(/\s+/g, ' ').trim();
          const rows = [...table.rows].map((row) => {
            const cells = [];
            for (const cell of row.cells) {
              cells.push(clean(cell.innerText));
              for (let span = 1; span < cell.colSpan; span++) cells.push('');
            }
            return cells;
          });
          let head = table.tHead ? table.tHead.rows.length : 0;
          if (!table.tHead) {
            while (head < table.rows.length && table.rows[head].cells.length > 0 && [...table.rows[head].cells].every((cell) => cell.localName === 'th')) head++;
          }
          return { rows, head };
        }
        """;
}

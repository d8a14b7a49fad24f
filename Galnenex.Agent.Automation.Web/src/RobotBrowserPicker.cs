/*
 * Attaches over the DevTools protocol to each Chromium browser whose port
 * DetachedChromium.RunningPorts reports, injects the embedded picker script into their pages and
 * reports the first pick or cancel through the caller's callback. A Session holds the browsers and
 * armed pages of one start and is kept in _session until StopAsync or the next start swaps it out
 * and disposes it. StartAsync, StopAsync and PreviewExtractAsync are serialized by _gate, and
 * share one lazily created Playwright instance. The preview connects its own browser handles,
 * evaluates the extraction script on one page and closes those handles before returning.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Playwright;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Automation.Web;

/// <summary>
/// Lets the operator point at an element in the browser windows already open on this
/// machine. Each running browser is attached over the DevTools protocol and the picker
/// script is injected into its pages.
/// </summary>
public sealed class RobotBrowserPicker : IRobotBrowserPicker, IAsyncDisposable
{
    /// <summary>
    /// Applies to each port separately; a port whose connection fails is logged and skipped, and
    /// the other ports are still tried.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    // Gives the page time to repaint before the screenshot is taken.
    private static readonly TimeSpan RepaintDelay = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Manifest resource name of the picker script; if the assembly does not embed it,
    /// LoadPickerScript returns null and the picker reports no browsers.
    /// </summary>
    private const string PickerResource = "Galnenex.Agent.Automation.Web.picker.js";
    /// <summary>
    /// Loaded once on first access; a null result is cached too, so a missing resource is not
    /// looked up again.
    /// </summary>
    private static readonly Lazy<string?> PickerScript = new(LoadPickerScript);
    private readonly ILogger<RobotBrowserPicker> _logger;
    /// <summary>
    /// One permit, so a start, stop or preview never runs while another is running, and the shared
    /// _playwright is created only once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The armed session, or null when nothing is armed; it is swapped with Interlocked.Exchange so
    /// each session is taken out and disposed exactly once.
    /// </summary>
    private Session? _session;
    private IPlaywright? _playwright;

    public RobotBrowserPicker(ILogger<RobotBrowserPicker> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Checks only that the script is embedded and at least one port is listed; it does not try to
    /// connect.
    /// </summary>
    public bool HasOpenBrowsers => PickerScript.Value is not null && DetachedChromium.RunningPorts().Count > 0;

    /// <summary>
    /// Arms every page of every running browser window.
    /// </summary>
    /// <param name="url">
    /// The page the step is about to act on. A window showing it can be brought to the front.
    /// </param>
    /// <param name="focus">
    /// Whether to bring the page showing <paramref name="url"/> to the front.
    /// </param>
    /// <param name="focusAny">
    /// Falls back to the last open page when none shows <paramref name="url"/>.
    /// </param>
    public async Task<RobotPickStart> StartAsync(string? url, bool focus, bool focusAny, Action<RobotPick> onPicked, CancellationToken cancellationToken)
    {
        // Called before taking the gate because StopAsync takes the gate itself, and SemaphoreSlim
        // is not reentrant, so calling it inside would deadlock.
        await StopAsync();
        if (PickerScript.Value is not { } picker)
        {
            return RobotPickStart.None;
        }

        var ports = DetachedChromium.RunningPorts();
        if (ports.Count == 0)
        {
            return RobotPickStart.None;
        }

        // If this wait is cancelled, the previous session has already been stopped, so nothing
        // stays armed.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Kept for later calls and disposed only in DisposeAsync.
            _playwright ??= await Microsoft.Playwright.Playwright.CreateAsync();

            var session = new Session(onPicked, _logger);
            // A start that overlapped this one may have armed its own session meanwhile: it is
            // disarmed here, so only one set of pages stays armed.
            if (Interlocked.Exchange(ref _session, session) is { } overlapped)
            {
                await overlapped.DisposeAsync();
            }

            foreach (var port in ports)
            {
                try
                {
                    var browser = await _playwright.Chromium.ConnectOverCDPAsync(
                        $"http://127.0.0.1:{port}",
                        new() { Timeout = (float)ConnectTimeout.TotalMilliseconds });

                    // Added before arming, so that if arming throws, disposing the session still
                    // closes this browser.
                    session.Browsers.Add(browser);

                    foreach (var context in browser.Contexts)
                    {
                        // Only contexts that exist now are armed; pages opened later inside them
                        // are picked up through the Page event in ArmAsync.
                        await session.ArmAsync(context, picker);
                    }
                }
                catch (PlaywrightException ex)
                {
                    _logger.LogWarning(ex, "Could not show the element picker in the browser on port {Port}", port);
                }
            }

            // With no page armed the session stays in _session, and the first value only tells
            // whether any browser could be connected at all.
            if (session.ArmedPages == 0)
            {
                return new RobotPickStart(session.Browsers.Count > 0, null);
            }

            // The title comes back only when focus was asked for and a page was brought to the
            // front; otherwise it is null.
            var title = focus ? await session.FocusAsync(url, focusAny) : null;

            return new RobotPickStart(true, title);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Disarms the open browsers. Picks made after this are ignored.</summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Clearing the field first means a later start finds nothing to dispose twice.
            var session = Interlocked.Exchange(ref _session, null);
            if (session is not null)
            {
                await session.DisposeAsync();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    // Evaluates the item and column paths against the page of a running browser:
    // the one showing the url, else one of the same origin, else the last open page.
    public async Task<WebExtractPreviewResult?> PreviewExtractAsync(
        string? url,
        string itemSelector,
        IReadOnlyList<WebExtractColumn> columns,
        int maxRows,
        CancellationToken cancellationToken)
    {
        // Without any port, null is returned without taking the gate or creating Playwright.
        var ports = DetachedChromium.RunningPorts();
        if (ports.Count == 0)
        {
            return null;
        }

        await _gate.WaitAsync(cancellationToken);
        // Declared outside the try so the finally can close every browser connected so far,
        // whether the preview succeeds or throws.
        var browsers = new List<IBrowser>();
        try
        {
            _playwright ??= await Microsoft.Playwright.Playwright.CreateAsync();

            var pages = new List<IPage>();
            foreach (var port in ports)
            {
                try
                {
                    var browser = await _playwright.Chromium.ConnectOverCDPAsync(
                        $"http://127.0.0.1:{port}",
                        new() { Timeout = (float)ConnectTimeout.TotalMilliseconds });

                    browsers.Add(browser);
                    pages.AddRange(
                        from context in browser.Contexts
                        from page in context.Pages
                        where !page.IsClosed && IsPickable(page)
                        select page);
                }
                catch (PlaywrightException ex)
                {
                    _logger.LogWarning(ex, "Could not reach the browser on port {Port} for the extraction preview", port);
                }
            }

            var target = url is not null
                ? pages.LastOrDefault(page => page.Url == url) ?? pages.LastOrDefault(page => Session.SameOriginOf(page.Url, url))
                : pages.LastOrDefault();
            if (target is null)
            {
                return null;
            }

            // The locator hands every element that matches the item selector to the expression,
            // together with the column and row-limit arguments.
            var value = await target.Locator(WebExtractScript.Selector(itemSelector)).EvaluateAllAsync<JsonElement>(
                WebExtractScript.Expression,
                WebExtractScript.Arguments(columns, maxRows));

            // The result must be an object with "rows", an array of string arrays, and "count";
            // GetProperty throws when either is absent, and null cells become empty strings.
            var rows = value.GetProperty("rows").EnumerateArray()
                .Select(row => (IReadOnlyList<string>)row.EnumerateArray().Select(cell => cell.GetString() ?? string.Empty).ToList())
                .ToList();
            var count = value.GetProperty("count").GetInt32();

            // The title is read here, before the finally closes the browser handles.
            return new WebExtractPreviewResult(count, rows, target.Url, await target.TitleAsync());
        }
        finally
        {
            // Close errors are swallowed so every browser gets its turn and the gate is always
            // released.
            foreach (var browser in browsers)
            {
                try
                {
                    await browser.CloseAsync();
                }
                catch (PlaywrightException)
                {
                }
            }

            _gate.Release();
        }
    }

    /// <summary>
    /// Disarms and releases anything picker-related on the way out.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Runs before the gate is disposed, because StopAsync still needs it.
        await StopAsync();
        _playwright?.Dispose();
        _gate.Dispose();
    }

    /// <summary>
    /// Wraps the picker so it runs only in the top frame and only once the DOM is parsed. Its
    /// host's send JSON-encodes each message and calls the session's binding. The binding name is
    /// written as a JSON string literal so it is valid inside the script.
    /// </summary>
    private static string InjectionScript(string picker, string binding) =>
        $$"""
        (() => {
          if (window.top !== window) return;
          const run = () => {
            globalThis.__task1PickerHost = { send: (message) => globalThis[{{JsonSerializer.Serialize(binding)}}](JSON.stringify(message)) };
            {{picker}}
          };
          if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', run, { once: true });
          else run();
        })();
        """;

    /// <summary>
    /// Returns null when the resource is missing, which disables the picker and leaves previews
    /// unaffected.
    /// </summary>
    internal static string? LoadPickerScript()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PickerResource);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A case-insensitive scheme check; pages such as about:blank are excluded from focusing and
    /// previewing.
    /// </summary>
    private static bool IsPickable(IPage page) =>
        page.Url.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
        || page.Url.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
        || page.Url.StartsWith("file:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One pick: the browsers it attached and the pages it armed. Disposing it disarms
    /// the pages and detaches from the browsers.
    /// </summary>
    private sealed class Session : IAsyncDisposable
    {
        private readonly Action<RobotPick> _onPicked;
        private readonly ILogger _logger;
        /// <summary>
        /// A fresh name per session ("N" gives 32 hex digits), so each session's binding is
        /// distinct from those of earlier sessions.
        /// </summary>
        private readonly string _binding;
        private readonly List<IPage> _pages = [];
        /// <summary>
        /// 0 while open; set to 1 by the first Finish or by DisposeAsync, so _onPicked runs at most
        /// once.
        /// </summary>
        private int _finished;

        public Session(Action<RobotPick> onPicked, ILogger logger)
        {
            _onPicked = onPicked;
            _logger = logger;
            _binding = $"__task1PickerSend_{Guid.NewGuid():N}";
        }

        /// <summary>
        /// Not locked: it is only changed in StartAsync while the gate is held.
        /// </summary>
        public List<IBrowser> Browsers { get; } = [];

        public int ArmedPages => Pages().Count;

        /// <summary>
        /// Returns a copy taken under the lock, because the Page event can add pages while callers
        /// iterate.
        /// </summary>
        private List<IPage> Pages()
        {
            lock (_pages)
            {
                return [.. _pages];
            }
        }

        private void Add(IPage page)
        {
            lock (_pages)
            {
                _pages.Add(page);
            }
        }

        public async Task ArmAsync(IBrowserContext context, string picker)
        {
            // HandleAsync is queued with Task.Run so the binding callback returns at once, and the
            // screenshot, itself a Playwright call, runs outside it.
            await context.ExposeBindingAsync<string>(_binding, (source, json) =>
            {
                _ = Task.Run(() => HandleAsync(source.Page, json));
            });

            var script = InjectionScript(picker, _binding);
            // The init script covers pages and navigations that come later; the loop below covers
            // pages already loaded.
            await context.AddInitScriptAsync(script);

            foreach (var page in context.Pages)
            {
                try
                {
                    // A page that fails evaluation is left out and does not count towards
                    // ArmedPages.
                    await page.EvaluateAsync(script);
                    Add(page);
                }
                catch (PlaywrightException)
                {
                }
            }

            // New pages count as armed without evaluation because the init script runs in them.
            context.Page += (_, page) => Add(page);
        }

        /// <summary>
        /// Brings the page showing the url to the front and returns its title. Pages are
        /// matched first by the URL, then by its origin; with <paramref name="focusAny"/>
        /// the last open page is taken when none matches.
        /// </summary>
        public async Task<string?> FocusAsync(string? url, bool focusAny)
        {
            var pages = Pages().Where(page => !page.IsClosed && IsPickable(page)).ToList();
            var target = url is not null
                ? pages.LastOrDefault(page => page.Url == url) ?? pages.LastOrDefault(page => SameOrigin(page.Url, url))
                : null;

            // The fallback also applies when no url was given.
            target ??= focusAny ? pages.LastOrDefault() : null;
            if (target is null)
            {
                return null;
            }

            try
            {
                await target.BringToFrontAsync();

                return await target.TitleAsync();
            }
            catch (PlaywrightException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gives the outer class the same origin rule for its preview.
        /// </summary>
        public static bool SameOriginOf(string a, string b) => SameOrigin(a, b);

        private static bool SameOrigin(string a, string b)
        {
            return Uri.TryCreate(a, UriKind.Absolute, out var ua)
                   && Uri.TryCreate(b, UriKind.Absolute, out var ub)
                   && Uri.Compare(ua, ub, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private async Task HandleAsync(IPage page, string json)
        {
            // Drops messages after the pick or after disposal; Finish guards the callback again,
            // since the flag can change while a screenshot is taken.
            if (Volatile.Read(ref _finished) != 0)
            {
                return;
            }

            JsonObject? message;
            try
            {
                // Valid JSON that is not an object gives null and matches no case below.
                message = JsonNode.Parse(json) as JsonObject;
            }
            catch (JsonException)
            {
                return;
            }

            switch (message?["type"]?.GetValue<string>())
            {
                case "picker:cancel":
                    Finish(new("cancelled", null, "Cancelled in the browser"));
                    break;

                case "picker:result":
                    // A result without an element object is ignored, and the session stays armed
                    // for another pick.
                    if (message["element"] is JsonObject element)
                    {
                        // When the screenshot fails, the element is still reported, just without a
                        // "screenshot" property.
                        if (message["geometry"] is JsonObject geometry && await ScreenshotAsync(page, geometry) is { } screenshot)
                        {
                            element["screenshot"] = screenshot;
                        }

                        // Serialized and parsed again so the callback gets a JsonElement that does
                        // not depend on the mutable JsonObject.
                        Finish(new("captured", JsonSerializer.Deserialize<JsonElement>(element.ToJsonString()), null));
                    }

                    break;
            }
        }

        private void Finish(RobotPick pick)
        {
            // The first caller wins, whether a cancel, a result or disposal.
            if (Interlocked.Exchange(ref _finished, 1) == 0)
            {
                _onPicked(pick);
            }
        }

        private async Task<JsonObject?> ScreenshotAsync(IPage page, JsonObject geometry)
        {
            // The viewport size comes from the message; a missing or non-numeric value reads as 0
            // and is raised to 1.
            var width = Math.Max(1, (int)Math.Round(Number(geometry["viewport"]?["width"])));
            var height = Math.Max(1, (int)Math.Round(Number(geometry["viewport"]?["height"])));

            try
            {
                await Task.Delay(RepaintDelay);
                // CSS scale makes the image use CSS pixels, the same units as the viewport and
                // rect values from the page.
                var image = await page.ScreenshotAsync(new()
                {
                    Type = ScreenshotType.Jpeg,
                    Quality = 75,
                    Scale = ScreenshotScale.Css
                });

                var rect = geometry["rect"];
                var x = (int)Math.Round(Number(rect?["x"]));
                var y = (int)Math.Round(Number(rect?["y"]));
                // For an 800x600 viewport and a rect x=-20, y=50, width 100, height 30, the
                // outline is x 0, y 50, width min(800, 100-20)=80 and height min(550, 30)=30.
                var outlineX = Math.Min(width, Math.Max(0, x));
                var outlineY = Math.Min(height, Math.Max(0, y));

                // The outline is clipped to the viewport; x and y are negative for a box
                // that starts above or left of it.
                return new()
                {
                    ["image"] = $"data:image/jpeg;base64,{Convert.ToBase64String(image)}",
                    ["width"] = width,
                    ["height"] = height,
                    ["highlight"] = new JsonObject
                    {
                        ["x"] = outlineX,
                        ["y"] = outlineY,
                        ["width"] = Math.Max(0, Math.Min(width - outlineX, (int)Math.Round(Number(rect?["width"]) + Math.Min(0, x)))),
                        ["height"] = Math.Max(0, Math.Min(height - outlineY, (int)Math.Round(Number(rect?["height"]) + Math.Min(0, y))))
                    }
                };
            }
            catch (Exception ex) when (ex is PlaywrightException or InvalidOperationException or FormatException)
            {
                // The element is reported without an image.
                _logger.LogWarning(ex, "Could not take the capture screenshot");
                return null;
            }
        }

        /// <summary>
        /// Missing, non-numeric or non-value nodes read as 0.
        /// </summary>
        private static double Number(JsonNode? node) => node is JsonValue value && value.TryGetValue<double>(out var number) ? number : 0;

        public async ValueTask DisposeAsync()
        {
            // Set first so picks that arrive during disarming are dropped.
            Interlocked.Exchange(ref _finished, 1);

            foreach (var page in Pages().Where(page => !page.IsClosed))
            {
                try
                {
                    // Calls a stop function only if the picker script put one on its host;
                    // optional chaining makes this a no-op otherwise.
                    await page.EvaluateAsync("() => globalThis.__task1PickerHost?.stop?.()");
                }
                catch (PlaywrightException)
                {
                }
            }

            // Close errors are ignored so each browser is still tried.
            foreach (var browser in Browsers)
            {
                try
                {
                    await browser.CloseAsync();
                }
                catch (PlaywrightException)
                {
                }
            }
        }
    }
}

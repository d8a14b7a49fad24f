/*
 * Drives a browser page one action at a time for a caller that only sees numbered elements. Each
 * reply is a JSON text with a fresh snapshot of the page, an optional marked-up screenshot, the
 * step just taken and any error. A snapshot runs a script in the main frame and in each usable
 * child frame, merges their elements into one list in page coordinates, numbers them with
 * on-screen ones first, and has each frame map those numbers back to its own DOM elements. An
 * element action looks its number up, captures the element's description in that same frame, then
 * acts through the automation wrapper scoped to that frame. Numbers hold only until the next
 * reply, and the frame scope is cleared after every action.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Playwright;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Input;

namespace Galnenex.Agent.Automation.Web;

/// <summary>Explores a web page step by step: the page is read, its elements numbered and worked on one action at a time.</summary>
public sealed class WebExplorer(WebAutomationOptions options) : IWebExplorer, IAsyncDisposable
{
    /// <summary>
    /// Caps the numbered list per snapshot, counting all frames together; it is also reused as the
    /// length limit for the recorded value rule.
    /// </summary>
    private const int MaxElements = 300;
    /// <summary>
    /// Every browser call goes through this one wrapper; its frame scope is set per element action
    /// and cleared again in ActAsync.
    /// </summary>
    private readonly PlaywrightWebAutomation _web = new(options);
    /// <summary>
    /// The capture script source is read once here, and construction fails if it is missing, since
    /// element actions cannot describe their target without it; EnsureCaptureScriptAsync injects it
    /// into frames as needed.
    /// </summary>
    private readonly string _capture = RobotBrowserPicker.LoadPickerScript() ?? throw new InvalidOperationException("This agent was built without the element capture script (extension/dist/content.js)");

    /// <summary>Element number → (frame, selector chain of that frame): the frame's own registry holds the element.</summary>
    private readonly Dictionary<int, (IFrame Frame, string? Chain)> _numbers = [];
    /// <summary>
    /// Sticky: set by StartAsync and changed only when an action carries its own screenshot flag.
    /// </summary>
    private bool _screenshot;

    public async Task<string> StartAsync(string url, bool screenshot, CancellationToken cancellationToken)
    {
        _screenshot = screenshot;
        await _web.OpenAsync(url, BrowserKind.Default, cancellationToken: cancellationToken);
        // Settling before the first snapshot keeps the first reply from listing a half-loaded
        // page.
        await SettleAsync();
        // The opening is recorded as a step with the URL the page ended on, which can differ from
        // the requested one after a redirect.
        return await ReplyAsync(new JsonObject { ["action"] = "open", ["source"] = "web", ["url"] = _web.Page.Url, ["at"] = Now() }, null);
    }

    public async Task<string> ActAsync(string actionJson, CancellationToken cancellationToken)
    {
        // Parsing happens before the try below, so invalid JSON or a non-object action throws to
        // the caller instead of becoming an error reply.
        var action = JsonNode.Parse(actionJson)?.AsObject() ?? throw new ArgumentException("No action");
        var type = (string?)action["type"] ?? "";
        // perform defaults to true; only an explicit false records the step without touching the
        // page, e.g. {"type":"click","element":4,"perform":false} returns the click step but
        // clicks nothing. A non-boolean value here throws before the try.
        var perform = action["perform"] is not JsonValue value || value.GetValue<bool>();
        // A screenshot flag on one action stays in force for the actions after it.
        if (action["screenshot"] is JsonValue screenshot) _screenshot = screenshot.GetValue<bool>();
        try
        {
            // "read" produces no step, so the reply is just a fresh snapshot; a scroll without an
            // amount uses -3.
            JsonObject? step = type switch
            {
                "read" => null,
                "navigate" => await NavigateAsync((string?)action["url"] ?? "", perform, cancellationToken),
                "scroll" => await ScrollAsync(action["amount"]?.GetValue<double>() ?? -3, perform, cancellationToken),
                "type" or "select" or "click" or "check" or "press" or "uncheck" => await OnElementAsync(type, action, perform, cancellationToken),
                _ => throw new ArgumentException($"Unknown action '{type}'"),
            };
            // Waits only when something was actually done; a dry run or a read goes straight to
            // the new snapshot.
            if (perform && step is not null) await SettleAsync();
            return await ReplyAsync(step, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes an error inside an otherwise normal
            // reply, with a fresh snapshot showing the page's current state; Explain adds a hint
            // for known messages.
            return await ReplyAsync(null, Explain(exception.Message));
        }
        finally
        {
            // OnElementAsync scopes the wrapper to the element's frame; clearing it here keeps
            // that scope from leaking into the next action, including after an error.
            _web.UseFrame(null);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Closing can fail when the browser is already gone; those two exception kinds are ignored
        // so disposal still reaches DisposeAsync.
        try { await _web.CloseAsync(CancellationToken.None); }
        catch (Exception exception) when (exception is PlaywrightException or InvalidOperationException) { }
        await _web.DisposeAsync();
    }

    public static string Explain(string message)
    {
        // Only the first line of the message is kept; a known phrase anywhere in the message,
        // matched case-insensitively, appends a hint. For example a message containing "readonly"
        // gets the picker advice, and one with none of the phrases comes back as its first line
        // alone.
        var first = message.Split('\n')[0].Trim();
        if (message.Contains("not editable", StringComparison.OrdinalIgnoreCase)
            || message.Contains("readonly", StringComparison.OrdinalIgnoreCase)
            || message.Contains("read-only", StringComparison.OrdinalIgnoreCase))
            return $"{first} — the field is read-only: it is filled by its picker (a calendar or a list). Click it (or the icon next to it) to open the picker, then choose there.";
        if (message.Contains("Malformed value", StringComparison.OrdinalIgnoreCase))
            return $"{first} — a date field (type=date) takes yyyy-MM-dd, a time field HH:mm, a datetime-local field yyyy-MM-ddTHH:mm.";
        if (message.Contains("intercepts pointer events", StringComparison.OrdinalIgnoreCase))
            return $"{first} — another element covers it (an open menu, dialog or overlay). Close or use that first.";
        if (message.Contains("not a <select>", StringComparison.OrdinalIgnoreCase))
            return $"{first} — it is not a real list: click it to open it, then click the option in the list that appears.";
        return first;
    }

    private async Task<JsonObject> NavigateAsync(string url, bool perform, CancellationToken cancellationToken)
    {
        // Without perform the step echoes the requested URL; with it, the page's URL after
        // navigation, which can differ after a redirect.
        if (perform) await _web.NavigateAsync(url, TimeSpan.FromSeconds(30), cancellationToken);
        return new JsonObject { ["action"] = "navigate", ["source"] = "web", ["url"] = perform ? _web.Page.Url : url, ["at"] = Now() };
    }

    private async Task<JsonObject> ScrollAsync(double amount, bool perform, CancellationToken cancellationToken)
    {
        // The amount goes unchanged to the wrapper's wheel call, with no target selector and
        // ActionTimeout as its limit.
        if (perform) await _web.WheelAsync(null, amount, ActionTimeout, cancellationToken);
        return new JsonObject { ["action"] = "scroll", ["source"] = "web", ["amount"] = amount, ["at"] = Now() };
    }

    private async Task<JsonObject> OnElementAsync(string type, JsonObject action, bool perform, CancellationToken cancellationToken)
    {
        // The element field must be present and hold an integer; it is a number from the last
        // snapshot, not a frame-local one.
        var index = (action["element"] ?? throw new ArgumentException($"{type} needs an element number")).GetValue<int>();
        // A missing number, or a frame detached since the last snapshot, means the list is stale,
        // so the caller is told to read again.
        if (!_numbers.TryGetValue(index, out var place) || place.Frame.IsDetached)
            throw new InvalidOperationException($"Element {index} is not on the page any more; read the page again");

        // A new document in the frame loses its globals, so the capture script is checked for, and
        // injected if absent, on every element action.
        await EnsureCaptureScriptAsync(place.Frame);
        // The very same capture the trace uses, computed in the very same frame.
        var captured = await place.Frame.EvaluateAsync<JsonElement?>(CaptureScript, index);
        // CaptureScript returns null when the number is unknown in that frame or the element has
        // left the DOM; that is reported the same way as a stale number.
        JsonObject element = captured is { ValueKind: JsonValueKind.Object } value ? (JsonObject)JsonNode.Parse(value.GetRawText())! : throw new InvalidOperationException($"Element {index} is not on the page any more; read the page again");
        // Inside a shadow root the CSS path is the selector: Playwright's CSS follows shadow roots.
        if ((string?)element["shadowCss"] is string shadow)
        {
            element["selector"] = shadow;
            element["css"] = shadow;
            // The other locator fields are dropped so the recorded element carries only the shadow
            // CSS path.
            element.Remove("properties");
            element.Remove("candidates");
            element.Remove("dompath");
        }
        // Removed in every case, since shadowCss only carries the path from the script to this
        // method.
        element.Remove("shadowCss");
        // dompath wins over selector when both exist; in the shadow case dompath was removed
        // above, so the CSS path is used.
        var selector = (string?)element["dompath"] ?? (string?)element["selector"] ?? throw new InvalidOperationException($"Element {index} has no selector");
        // dompath serves the action but is not kept in the recorded step.
        element.Remove("dompath");
        // From here on the wrapper's selector calls resolve inside this frame until ActAsync
        // clears the scope.
        _web.UseFrame(place.Chain);
        var text = (string?)action["text"] ?? "";
        var step = new JsonObject { ["source"] = "web", ["at"] = Now(), ["element"] = element };
        // Only child-frame elements record their frame chain.
        if (place.Chain is not null) step["frame"] = place.Chain;
        // How the value was worked out.
        if ((string?)action["computed"] is { Length: > 0 } computed) step["valueRule"] = computed.Length > MaxElements ? computed[..MaxElements] : computed;

        // Each case names the recorded action and acts only when perform is set, with
        // ActionTimeout as the limit for the wrapper call.
        switch (type)
        {
            case "click":
                step["action"] = "click";
                if (perform) await _web.ClickAsync(selector, WebClickKind.Single, ActionTimeout, cancellationToken);
                break;
            case "type":
                // Typing is recorded as "settext" with the whole text as its value.
                step["action"] = "settext";
                step["value"] = text;
                // Checked only when performing, so a dry run on a read-only field still returns
                // its step; the thrown message contains "not editable", which Explain turns into
                // the picker hint.
                if (perform && await place.Frame.EvaluateAsync<bool>(ReadOnlyScript, index))
                    throw new InvalidOperationException($"Element {index} is not editable (read-only)");
                if (perform) await _web.TypeAsync(selector, text, ActionTimeout, cancellationToken);
                break;
            case "select":
                {
                    // An explicit option wins; otherwise the action's text is the option to
                    // choose.
                    var option = (string?)action["option"] ?? text;
                    step["action"] = "select";
                    step["value"] = option;
                    if (perform) await _web.SelectAsync(selector, option, ActionTimeout, cancellationToken);
                    break;
                }
            case "check" or "uncheck":
                step["action"] = type;
                // One wrapper call serves both cases: true for check, false for uncheck.
                if (perform) await _web.SetCheckedAsync(selector, type == "check", ActionTimeout, cancellationToken);
                break;
            case "press":
                {
                    // With no keys given a single Enter is pressed; the string is parsed into a
                    // key sequence before anything is sent.
                    var keys = (string?)action["keys"] ?? "[ENTER]";
                    step["action"] = "keys";
                    step["keys"] = keys;
                    if (perform) await _web.SendKeysAsync(selector, KeySequence.Parse(keys), ActionTimeout, cancellationToken);
                    break;
                }
        }
        return step;
    }

    private async Task<JsonObject> SnapshotAsync()
    {
        // Old numbers are dropped first, so if the snapshot fails midway no stale number stays
        // usable.
        _numbers.Clear();
        var page = _web.Page;
        // Only the main frame is read with isPage set, so only it carries the date, time and
        // locale block.
        var main = await ReadFrameAsync(page.MainFrame, null, isPage: true);
        var found = new List<Found>();
        // Main-frame boxes are already page coordinates, hence the zero offset.
        Collect(main, page.MainFrame, null, 0, 0, found);

        // Every content frame after it: coordinates are moved to the page, numbers continue, the frame is remembered with each element.
        foreach (var frame in page.Frames)
        {
            // Once the cap is reached further frames are not read at all, since their elements
            // could not be numbered anyway.
            if (ReferenceEquals(frame, page.MainFrame) || frame.IsDetached || found.Count >= MaxElements) continue;
            try
            {
                // Yields the frame's selector chain from the top page, a display name and the
                // top-left corner used to shift its boxes.
                var located = await LocateFrameAsync(frame);
                if (located is null) continue; // a hidden or tiny frame is not explored

                var (chain, name, dx, dy) = located.Value;
                // Child frames are read without isPage, and the script tags each of their items
                // with the frame's name.
                var part = await ReadFrameAsync(frame, name, false);
                Collect(part, frame, chain, dx, dy, found);
                if ((string?)part["text"] is { Length: > 0 } frameText)
                    main["text"] = $"{main["text"]}\n[frame {name}] {frameText}";
                // A dialog inside a frame is reported only when the main page has none, so the
                // first one found wins.
                if ((string?)part["dialog"] is { Length: > 0 } dialog && main["dialog"] is null)
                    main["dialog"] = dialog; // a dialog opened inside the frame in front of the page
            }
            catch (PlaywrightException) { } // a frame that vanished or a document that refuses access (cross-origin)
        }

        // On screen first: when the page has more elements than the model is shown, the ones a person would do are not the far-away ones.
        var numbered = new JsonArray();
        // Numbering restarts at 1 on every snapshot.
        var number = 0;
        // OrderBy is stable, so document order holds within the on-screen and the off-screen
        // group. Example: main locals 1, 2, 3 with 2 off-screen, then a frame's locals 1 and 2,
        // become 1 (main 1), 2 (main 3), 3 and 4 (frame 1 and 2) and 5 (main 2); past 300 the rest
        // get no number.
        foreach (var entry in found.OrderBy(entry => entry.Item.ContainsKey("offscreen") ? 1 : 0).Take(MaxElements))
        {
            entry.Item["n"] = ++number;
            entry.Number = number;
            // The frame and chain are what OnElementAsync needs later to find and act on this
            // number.
            _numbers[number] = (entry.Frame, entry.Chain);
            numbered.Add(entry.Item);
        }
        // Each frame maps its own elements to the numbers given here.
        foreach (var frameEntries in found.Where(entry => entry.Number > 0).GroupBy(entry => entry.Frame))
            await frameEntries.Key.EvaluateAsync(RenumberScript, frameEntries.Select(entry => new[] { entry.Local, entry.Number }).ToArray());
        main["elements"] = numbered;
        return main;
    }

    /// <summary>
    /// SnapshotScript also leaves the frame's local-number map in a page global for RenumberScript
    /// to consume; the result is parsed into a mutable JsonObject.
    /// </summary>
    private static async Task<JsonObject> ReadFrameAsync(IFrame frame, string? name, bool isPage)
    {
        var raw = await frame.EvaluateAsync<JsonElement>(SnapshotScript, new { frame = name, page = isPage });
        return (JsonObject)JsonNode.Parse(raw.GetRawText())!;
    }

    private static void Collect(JsonObject part, IFrame frame, string? chain, double dx, double dy, List<Found> into)
    {
        // A frame result without elements contributes nothing.
        var items = part["elements"]?.AsArray() ?? [];
        foreach (var node in items.ToList()) // ToList: the element moves out of the frame's own table into the page's
        {
            var item = node!.AsObject();
            // Detaching the node first is required: a JsonNode can have only one parent, and it is
            // added to the numbered array later.
            items.Remove(item);
            // Boxes are shifted by the frame's corner, e.g. [10, 20, 100, 30] in a frame at (200,
            // 150) becomes [210, 170, 100, 30]; width and height stay.
            if (item["box"] is JsonArray box && (dx != 0 || dy != 0))
                item["box"] = new JsonArray(box[0]!.GetValue<double>() + dx, box[1]!.GetValue<double>() + dy, box[2]!.GetValue<double>(), box[3]!.GetValue<double>());
            // The script's own n is kept as Local, the frame-local key the renumbering maps from.
            into.Add(new Found(item, frame, chain, (int)item["n"]!));
        }
    }

    /// <summary>The selector chain leading to a frame, its name and its top-left corner in the page; null for a frame too small to use.</summary>
    private static async Task<(string Chain, string Name, double X, double Y)?> LocateFrameAsync(IFrame frame)
    {
        var parts = new List<string>();
        string? name = null;
        double x = 0, y = 0;
        var first = true;
        // Walks from the frame up to the top page, one frame element per level; the main frame has
        // no parent and ends the loop.
        for (var current = frame; current.ParentFrame is not null; current = current.ParentFrame)
        {
            // Each frame element's handle is let go once read, so handles do not pile up in the
            // documents with every snapshot.
            await using var element = await current.FrameElementAsync();
            var box = await element.BoundingBoxAsync();
            // Any frame element on the path without a box or under 20 pixels in either direction
            // leaves the whole frame unexplored.
            if (box is null || box.Width < 20 || box.Height < 20) return null;
            // Only the innermost frame element's box is kept: Playwright reports bounding boxes
            // relative to the main frame's viewport, so that box already places the frame on the
            // page.
            if (first) { x = box.X; y = box.Y; first = false; }
            var described = await element.EvaluateAsync<JsonElement>(FrameSelectorScript);
            // Inserting at the front builds the chain outermost first, e.g. "#outer >> (//iframe |
            // //frame)[2]".
            parts.Insert(0, described.GetProperty("selector").GetString()!);
            // The first pass sets the name, so the innermost frame's described name wins.
            name ??= described.GetProperty("name").GetString();
        }
        // No parts would mean the frame had no parent; the last part is the fallback name.
        return parts.Count == 0 ? null : (string.Join(" >> ", parts), name ?? parts[^1], x, y);
    }

    private async Task<string?> ScreenshotAsync(JsonObject snapshot)
    {
        var marks = new List<Mark>();
        // Boxes are read here because ReplyAsync strips them only after the screenshot.
        foreach (var node in snapshot["elements"]!.AsArray())
        {
            var element = node!.AsObject();
            // Off-screen elements and those without a box get no outline, since they would not
            // appear in the picture.
            if (element.ContainsKey("offscreen") || element["box"] is not JsonArray box) continue;
            marks.Add(new Mark((int)element["n"]!, box.Select(value => value!.GetValue<double>()).ToArray()));
        }

        try
        {
            try
            {
                // The overlay is drawn into the top document only, with fixed positions taken from
                // the page-level boxes the snapshot computed.
                await _web.Page.EvaluateAsync(MarksScript, marks);
                // Encoded as JPEG at quality 60 and returned as base64 text for the JSON reply.
                var bytes = await _web.Page.ScreenshotAsync(new PageScreenshotOptions { Type = ScreenshotType.Jpeg, Quality = 60 });
                return Convert.ToBase64String(bytes);
            }
            catch (PlaywrightException)
            {
                return null; // the picture is the least important part of the answer
            }
        }
        finally
        {
            // The overlay is removed whether or not the capture worked, so it does not stay on the
            // page; a failure in this removal is ignored.
            try { await _web.Page.EvaluateAsync("() => document.getElementById('__melvedex_marks')?.remove()"); } catch (PlaywrightException) { }
        }
    }

    /// <summary>Waits until the page is ready: its load, then no more changes and its animations running out.</summary>
    private async Task SettleAsync()
    {
        try
        {
            // Each wait is capped and a timeout is swallowed, so a page that never reaches network
            // idle is still snapshotted after 3 seconds.
            await _web.Page.WaitForLoadStateAsync(LoadState.DOMContentLoaded, new() { Timeout = 10000 });
            await _web.Page.WaitForLoadStateAsync(LoadState.NetworkIdle, new() { Timeout = 3000 });
        }
        catch (TimeoutException) { }

        // QuietScript then waits for the DOM to stop changing; if it cannot run, for example
        // because the page navigated during the call, a fixed 500 ms pause is used instead.
        try { await _web.Page.EvaluateAsync(QuietScript); }
        catch (PlaywrightException) { await Task.Delay(500); }
    }

    private async Task<string> ReplyAsync(JsonObject? step, string? error)
    {
        // Reads again once when the page is mid-navigation; a second failure is thrown.
        string? picture;
        JsonObject snapshot;
        // A PlaywrightException on the first read is retried once after a one-second pause.
        try { snapshot = await SnapshotAsync(); }
        catch (PlaywrightException exception)
        {
            await Task.Delay(1000);
            try { snapshot = await SnapshotAsync(); }
            catch (PlaywrightException) { throw new InvalidOperationException("The page cannot be read: " + exception.Message.Split('\n')[0]); }
        }
        var reply = new JsonObject();
        // The screenshot is taken only when enabled and before boxes are stripped; a failed
        // capture just leaves the field out.
        if (_screenshot && (picture = await ScreenshotAsync(snapshot)) is not null) reply["screenshot"] = picture;
        foreach (var element in snapshot["elements"]!.AsArray()) element!.AsObject().Remove("box"); // geometry serves the picture, not the window
        reply["snapshot"] = snapshot;
        if (step is not null) reply["step"] = step;
        if (error is not null) reply["error"] = error;
        // The reply holds the snapshot, plus screenshot, step and error only when each is present.
        return reply.ToJsonString(Json);
    }

    // `mode: 'explore'`, not 'track': nothing is recorded, the values travel with the numbers to the window.
    private async Task EnsureCaptureScriptAsync(IFrame frame)
    {
        // Checking for the capture function first keeps the script from running more than once per
        // document.
        if (await frame.EvaluateAsync<bool>("() => typeof globalThis.__task1Capture === 'function'")) return;
        // The host object is defined before the capture source runs, with a send that does
        // nothing; wrapping the source in a function body keeps its top-level declarations local
        // to that call.
        await frame.EvaluateAsync("() => {\n  globalThis.__task1PickerHost = { mode: 'explore', send: () => {} };\n  " + _capture + "\n}");
    }
    /// <summary>
    /// Milliseconds since the Unix epoch, as a double for the JSON steps.
    /// </summary>
    private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// Number stays 0 until the element is numbered, which is how elements past the cap are told
    /// apart.
    /// </summary>
    private sealed record Found(JsonObject Item, IFrame Frame, string? Chain, int Local) { public int Number { get; set; } }
    /// <summary>
    /// The lowercase names match the fields MarksScript destructures from each mark.
    /// </summary>
    private sealed record Mark(int n, double[] box);

    /// <summary>
    /// Limit for each single element action and for the scroll.
    /// </summary>
    private static readonly TimeSpan ActionTimeout = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);


    /// <summary>
    /// Looks a global number up in the map RenumberScript built in this frame and runs the injected
    /// capture function on that element; null comes back if the number is unknown or the element is
    /// disconnected. A shadow CSS path stored at snapshot time is attached for OnElementAsync.
    /// </summary>
    private const string CaptureScript = """
        (index) => {
          const entry = globalThis.__melvedexExplore?.get(index);
          if (!entry || !entry.element.isConnected) return null;
          const captured = globalThis.__task1Capture(entry.element);
          if (captured && entry.shadowCss) captured.shadowCss = entry.shadowCss;
          return captured;
        }
        """;

    /// <summary>
    /// True for an element that is read-only, disabled or marked aria-readonly; an unknown number
    /// gives false.
    /// </summary>
    private const string ReadOnlyScript = """
        (index) => {
          const element = globalThis.__melvedexExplore?.get(index)?.element;
          return Boolean(element && (element.readOnly || element.disabled || element.getAttribute('aria-readonly') === 'true'));
        }
        """;

    /// <summary>
    /// Replaces the frame's number map with one keyed by global numbers, built from the pending
    /// local map the last SnapshotScript left; pairs whose local number is absent are dropped, and
    /// a frame without a pending map gets an empty one.
    /// </summary>
    private const string RenumberScript = """
        (pairs) => {
          const pending = globalThis.__melvedexPending ?? new Map();
          globalThis.__melvedexExplore = new Map(pairs.filter(([local]) => pending.has(local)).map(([local, number]) => [number, pending.get(local)]));
        }
        """;

    /// <summary>
    /// A frame element is identified by a unique id, then a unique name, then a unique title, else
    /// by XPath position among all iframe and frame elements of its document. The display name
    /// prefers title, name, id, the last path segment of src without its query, then the tag, cut
    /// to 40 characters.
    /// </summary>
    private const string FrameSelectorScript = """
        (frame) => {
          const tag = frame.localName;
          const unique = (selector) => { try { return frame.ownerDocument.querySelectorAll(selector).length === 1; } catch { return false; } };
          const name = frame.getAttribute('title') || frame.getAttribute('name') || frame.id || (frame.getAttribute('src') ?? '').split('?')[0].split('/').pop() || tag;
          let selector;
          if (frame.id && unique(`#${CSS.escape(frame.id)}`)) selector = `#${CSS.escape(frame.id)}`;
          else if (frame.getAttribute('name') && unique(`${tag}[name="${frame.getAttribute('name')}"]`)) selector = `${tag}[name="${frame.getAttribute('name')}"]`;
          else if (frame.getAttribute('title') && unique(`${tag}[title="${frame.getAttribute('title')}"]`)) selector = `${tag}[title="${frame.getAttribute('title')}"]`;
          else {
            const all = [...frame.ownerDocument.querySelectorAll('iframe, frame')];
            selector = `(//iframe | //frame)[${all.indexOf(frame) + 1}]`;
          }
          return { selector, name: name.slice(0, 40) };
        }
        """;

    /// <summary>
    /// Resolves once the document has gone 400 ms without a mutation, each mutation restarting that
    /// timer, or after 2.5 s at the latest; it then waits up to 800 ms for running animations to
    /// finish. Infinitely repeating animations are left out because they never finish.
    /// </summary>
    private const string QuietScript = """
        () => new Promise((resolve) => {
          let quiet;
          const settle = () => {
            observer.disconnect();
            clearTimeout(quiet);
            clearTimeout(limit);
            const running = (document.getAnimations?.() ?? []).filter((animation) => animation.playState === 'running' && animation.effect?.getTiming?.().iterations !== Infinity);
            Promise.race([Promise.all(running.map((animation) => animation.finished.catch(() => undefined))), new Promise((done) => setTimeout(done, 800))]).then(() => resolve());
          };
          const observer = new MutationObserver(() => { clearTimeout(quiet); quiet = setTimeout(settle, 400); });
          observer.observe(document, { subtree: true, childList: true, attributes: true, characterData: true });
          quiet = setTimeout(settle, 400);
          const limit = setTimeout(settle, 2500);
        })
        """;

    // Draws a numbered outline around every element for the screenshot.
    private const string MarksScript = """
        (marks) => {
          document.getElementById('__melvedex_marks')?.remove();
          const layer = document.createElement('div');
          layer.id = '__melvedex_marks';
          layer.style.cssText = 'position:fixed;inset:0;pointer-events:none;z-index:2147483647';
          const colors = ['#e11d48', '#2563eb', '#16a34a', '#d97706', '#7c3aed', '#0891b2'];
          for (const { n, box: [x, y, w, h] } of marks) {
            const color = colors[n % colors.length];
            const frame = document.createElement('div');
            frame.style.cssText = `position:fixed;left:${x}px;top:${y}px;width:${w}px;height:${h}px;outline:2px solid ${color};outline-offset:-1px`;
            const tag = document.createElement('div');
            tag.textContent = String(n);
            tag.style.cssText = `position:fixed;left:${Math.max(0, x - 2)}px;top:${Math.max(0, y - 14)}px;background:${color};color:#fff;font:bold 11px/13px Arial,sans-serif;padding:0 3px;border-radius:3px`;
            layer.append(frame, tag);
          }
          document.documentElement.append(layer);
        }
        """;

    /// <summary>
    /// Lists the frame's usable elements: those matching interactive selectors, or the outermost
    /// pointer-cursor element outside them, across the document and nested open shadow roots.
    /// Hidden, tiny, horizontally off-viewport elements and those behind the last open modal are
    /// skipped; vertically off-screen ones are flagged, and one whose centre hit-test lands
    /// elsewhere is marked covered. Each item gets a frame-local n, label, state and rounded
    /// viewport box, while a pending map keeps the element and, in shadow roots, its CSS path. Page
    /// text comes from the modal, main region or body, up to 2500 characters.
    /// </summary>
    private const string SnapshotScript = """
        ({ frame: frameName, page }) => {
          const clean = (text, max) => (text ?? '').replace(/\s+/g, ' ').trim().slice(0, max);
          const textOf = (node, max = 80) => clean(node?.innerText ?? node?.textContent, max);
          const INTERACTIVE = 'a[href], button, input:not([type=hidden]), select, textarea, summary, [role=button], [role=link], [role=tab], [role=menuitem], [role=menuitemcheckbox], [role=menuitemradio], [role=checkbox], [role=radio], [role=switch], [role=option], [role=combobox], [role=textbox], [role=searchbox], [role=spinbutton], [role=treeitem], [role=slider], [onclick], [contenteditable=""], [contenteditable=true], [tabindex]:not([tabindex="-1"]), [aria-haspopup]:not([aria-haspopup=false]), [aria-expanded]';
          const FIELD = 'input, select, textarea, [role=combobox], [role=textbox], [role=searchbox], [role=spinbutton], [contenteditable=""], [contenteditable=true]';

          // Every root: the document and the open shadow roots inside it.
          const roots = [document];
          for (let i = 0; i < roots.length; i++) for (const element of roots[i].querySelectorAll('*')) if (element.shadowRoot) roots.push(element.shadowRoot);

          const candidates = new Set();
          for (const root of roots) {
            for (const element of root.querySelectorAll(INTERACTIVE)) candidates.add(element);
            // Clickable by script (frameworks attach handlers, not onclick): the outermost element with a hand cursor.
            for (const element of root.querySelectorAll('div, span, li, td, i, img, svg, p, label, h1, h2, h3, h4, h5, h6')) {
              if (candidates.has(element) || element.closest(INTERACTIVE)) continue;
              if (getComputedStyle(element).cursor !== 'pointer') continue;
              const parent = element.parentElement;
              if (parent && getComputedStyle(parent).cursor === 'pointer') continue;
              candidates.add(element);
            }
          }

          const modal = [...document.querySelectorAll('dialog[open], [aria-modal=true], [role=dialog], [role=alertdialog]')]
            .filter((element) => { const box = element.getBoundingClientRect(); return box.width > 50 && box.height > 50 && getComputedStyle(element).visibility !== 'hidden'; })
            .pop() ?? null;

          const shown = (element, box) => {
            if (box.width < 2 || box.height < 2) return false;
            if (element.closest('[aria-hidden=true], [inert]')) return false;
            const toggle = element.matches('input[type=checkbox], input[type=radio]');
            if (element.checkVisibility) return element.checkVisibility({ checkOpacity: !toggle, checkVisibilityCSS: true });
            const style = getComputedStyle(element);
            return style.visibility !== 'hidden' && style.display !== 'none' && (toggle || Number(style.opacity) !== 0);
          };

          // The name a person reads for a field: its label, or the text written before it.
          const ownName = (element) => {
            const root = element.getRootNode();
            const ids = element.getAttribute('aria-labelledby');
            if (ids) {
              const text = ids.split(/\s+/).map((id) => root.getElementById?.(id) ?? document.getElementById(id)).filter(Boolean).map((node) => textOf(node, 60)).join(' ');
              if (text) return clean(text, 80);
            }
            if (element.getAttribute('aria-label')) return clean(element.getAttribute('aria-label'), 80);
            if (element.labels?.length) return clean([...element.labels].map((label) => textOf(label, 60)).join(' '), 80);
            return '';
          };
          const nearbyName = (element) => {
            const cell = element.closest('td, th, [role=gridcell], [role=cell]');
            if (cell) {
              for (let previous = cell.previousElementSibling; previous; previous = previous.previousElementSibling) {
                const text = textOf(previous, 60);
                if (text) return text;
              }
            }
            let node = element;
            for (let depth = 0; depth < 4 && node; depth++) {
              for (let previous = node.previousElementSibling; previous; previous = previous.previousElementSibling) {
                if (previous.matches(FIELD) || previous.querySelector(FIELD)) break;
                const text = textOf(previous, 60);
                if (text) return text;
              }
              node = node.parentElement;
              // Left the field's own wrapper: what comes before belongs to other fields.
              if (!node || node.querySelectorAll(FIELD).length > 1) break;
            }
            const legend = element.closest('fieldset')?.querySelector('legend');
            return legend ? textOf(legend, 60) : '';
          };
          // Controls built from divs (a drop-down showing "Select…") are named by the cell before theirs, like fields.
          const cellName = (element) => {
            const cell = element.closest('td, th, [role=gridcell], [role=cell]');
            if (!cell || element.closest('a, button')) return '';
            for (let previous = cell.previousElementSibling; previous; previous = previous.previousElementSibling) {
              if (previous.querySelector(FIELD)) return '';
              const text = textOf(previous, 60);
              if (text) return text;
            }
            return '';
          };
          const contextOf = (element) => {
            const dialog = element.closest('dialog, [role=dialog], [role=alertdialog], [aria-modal=true]');
            if (dialog) return `dialog ${clean(dialog.getAttribute('aria-label') || textOf(dialog.querySelector('h1, h2, h3, h4, [class*=title i]'), 40), 40)}`.trim();
            const region = element.closest('nav, [role=navigation], [role=menu], [role=menubar], [role=listbox], [role=tablist], [role=tree], header, footer, aside, form, fieldset, section');
            if (!region) return undefined;
            const kind = region.getAttribute('role') ?? region.localName;
            const title = region.getAttribute('aria-label') || (region.localName === 'fieldset' ? textOf(region.querySelector('legend'), 40) : textOf(region.querySelector('h1, h2, h3, h4, h5, legend'), 40));
            return clean(`${kind}${title ? ` "${title}"` : ''}`, 60);
          };

          // Inside a shadow root: a CSS path, which Playwright follows into shadow roots (XPath cannot).
          const cssPath = (element) => {
            const parts = [];
            for (let node = element; node && node.nodeType === 1; ) {
              const root = node.getRootNode();
              if (node.id && root.querySelectorAll(`#${CSS.escape(node.id)}`).length === 1) {
                parts.unshift(`#${CSS.escape(node.id)}`);
              } else {
                const same = node.parentElement ? [...node.parentElement.children].filter((child) => child.localName === node.localName) : [];
                parts.unshift(same.length > 1 ? `${node.localName}:nth-of-type(${same.indexOf(node) + 1})` : node.localName);
              }
              node = node.parentElement ?? root.host ?? null;
            }
            return parts.join(' > ');
          };

          const items = [];
          const pending = new Map();
          let local = 0;
          for (const element of candidates) {
            const box = element.getBoundingClientRect();
            if (!shown(element, box)) continue;
            // Pushed off to a side (a closed drawer menu): a person cannot see or reach it.
            if (box.right <= 0 || box.left >= innerWidth) continue;
            // Behind an open dialog: only the dialog can be used.
            if (modal && !modal.contains(element) && !(element.getRootNode().host && modal.contains(element.getRootNode().host))) continue;
            const offscreen = box.bottom <= 0 || box.top >= innerHeight;
            let covered = false;
            if (!offscreen) {
              const root = element.getRootNode();
              const x = Math.min(Math.max(box.left + box.width / 2, 0), innerWidth - 1);
              const y = Math.min(Math.max(box.top + box.height / 2, 0), innerHeight - 1);
              const hit = (root.elementFromPoint ? root.elementFromPoint(x, y) : document.elementFromPoint(x, y));
              covered = Boolean(hit && hit !== element && !element.contains(hit) && !hit.contains(element) && hit.closest('label')?.control !== element);
            }

            const tag = element.localName;
            const type = element.getAttribute('type')?.toLowerCase() ?? undefined;
            const role = element.getAttribute('role') ?? undefined;
            const isField = element.matches(FIELD);
            const text = isField && tag !== 'select' ? '' : textOf(element, 80);
            const label = clean(
              ownName(element) || (isField ? nearbyName(element) : tag !== 'a' && tag !== 'button' ? cellName(element) : '') || element.getAttribute('title') || element.getAttribute('alt') || (isField ? element.getAttribute('name') : '') || '',
              80,
            );
            local++;
            const item = { n: local, tag };
            if (type) item.type = type;
            if (role) item.role = role;
            if (text) item.text = text;
            if (label && label !== text) item.label = label;
            if (element.getAttribute('placeholder')) item.placeholder = clean(element.getAttribute('placeholder'), 40);
            if ((tag === 'input' || tag === 'textarea') && type !== 'password' && element.value) item.value = clean(element.value, 60);
            if (element.isContentEditable && !text && element.innerText) item.value = clean(element.innerText, 60);
            if (type === 'checkbox' || type === 'radio') item.checked = element.checked;
            else if (element.getAttribute('aria-checked')) item.checked = element.getAttribute('aria-checked') === 'true';
            if (element.getAttribute('aria-selected') === 'true') item.selected = true;
            if (element.disabled || element.getAttribute('aria-disabled') === 'true') item.disabled = true;
            if (element.readOnly) item.readonly = true;
            if (element.required || element.getAttribute('aria-required') === 'true') item.required = true;
            const expanded = element.getAttribute('aria-expanded');
            if (expanded) item.expanded = expanded === 'true';
            const popup = element.getAttribute('aria-haspopup');
            if (popup && popup !== 'false') item.popup = popup === 'true' ? 'menu' : popup;
            if (type === 'date') item.format = 'yyyy-MM-dd';
            else if (type === 'datetime-local') item.format = 'yyyy-MM-ddTHH:mm';
            else if (type === 'time') item.format = 'HH:mm';
            if (element.getAttribute('min')) item.min = element.getAttribute('min');
            if (element.getAttribute('max')) item.max = element.getAttribute('max');
            if (tag === 'a') item.href = clean(element.getAttribute('href'), 100);
            if (tag === 'select') {
              item.options = [...element.options].slice(0, 40).map((option) => clean(option.text, 40));
              if (element.options.length > 40) item.optionCount = element.options.length;
              if (element.selectedIndex >= 0) item.value = clean(element.options[element.selectedIndex]?.text, 40);
            }
            const context = contextOf(element);
            if (context) item.context = context;
            if (frameName) item.frame = frameName;
            if (offscreen) item.offscreen = true;
            if (covered) item.covered = true;
            item.box = [Math.round(box.left), Math.round(box.top), Math.round(box.width), Math.round(box.height)];
            pending.set(local, { element, shadowCss: element.getRootNode() !== document ? cssPath(element) : null });
            if (element.getRootNode() !== document) item.shadow = true;
            items.push(item);
          }
          globalThis.__melvedexPending = pending;

          const main = modal ?? document.querySelector('main, [role=main]') ?? document.body;
          const result = { url: location.href, title: document.title, text: clean(main?.innerText ?? document.body?.innerText, 2500), elements: items };
          if (modal) result.dialog = clean(modal.getAttribute('aria-label') || textOf(modal.querySelector('h1, h2, h3, h4, [class*=title i]'), 60), 60) || 'a dialog';
          if (page) {
            const now = new Date();
            const pad = (value) => String(value).padStart(2, '0');
            result.today = {
              date: `${now.getFullYear()}-${pad(now.getMonth() + 1)}-${pad(now.getDate())}`,
              time: `${pad(now.getHours())}:${pad(now.getMinutes())}`,
              weekday: now.toLocaleDateString('en-US', { weekday: 'long' }),
              locale: navigator.language,
              timeZone: Intl.DateTimeFormat().resolvedOptions().timeZone,
              localDate: now.toLocaleDateString(navigator.language),
            };
          }
          return result;
        }
        """;
}

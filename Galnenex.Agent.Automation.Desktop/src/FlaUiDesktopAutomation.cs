using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Galnenex.Agent.Core.Input;
using Galnenex.Agent.Core.Interfaces;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;
using FlaUI.Core.Exceptions;
using FlaUI.Core.Input;
using FlaUI.Core.WindowsAPI;
using FlaUI.UIA2;
using FlaUI.UIA3;
using Interop = Galnenex.Agent.Core.Interop;

namespace Galnenex.Agent.Automation.Desktop;

/// <summary>FlaUI (UIA3) implementation of <see cref="IDesktopAutomation"/>.</summary>
public sealed class FlaUiDesktopAutomation : IDesktopAutomation, IWindowProbe, IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private readonly UIA3Automation _automation;
    private IScreenHighlighter? _highlighter;
    private UIA2Automation? _uia2;
    private const int MaxCandidates = 3000;

    // How long a mark stays on screen around the target of an action
    private static readonly TimeSpan ActionMarkTime = TimeSpan.FromMilliseconds(900);

    public FlaUiDesktopAutomation(IScreenHighlighter? highlighter = null)
    {
        _highlighter = highlighter;
        _automation = new UIA3Automation();
    }

    private void Indicate(AutomationElement element, bool movePointer)
    {
        if (_highlighter is null) return;

        Rectangle rect;
        Point clickable = default;
        try
        {
            rect = element.BoundingRectangle;
            // An element without a bounding box is neither marked nor pointed at.
            if (rect.IsEmpty) return;
            if (movePointer)
                Mouse.Position = element.TryGetClickablePoint(out clickable)
                    ? clickable : new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            Mark(new ScreenArea(rect.X, rect.Y, rect.Width, rect.Height));
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or Win32Exception
            or FlaUI.Core.Exceptions.PropertyNotSupportedException)
        {
            // the element vanished meanwhile or is off-screen: the action gets performed as planned
        }
    }

    /// <summary>Shows a mark for <see cref="ActionMarkTime"/> without blocking the agent.</summary>
    private void Mark(ScreenArea area)
    {
        IDisposable mark;
        if (_highlighter is null) return;
        try { mark = _highlighter.Show(area, HighlightStyle.Action); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { return; }
        // The mark is removed on a thread-pool continuation after the delay; the action does not
        // wait for it.
        _ = Task.Delay(ActionMarkTime).ContinueWith(_ => mark.Dispose(), TaskScheduler.Default);
    }

    /// <summary>
    /// A 24×24 box centred on the point.
    /// </summary>
    private void MarkPoint(Point point) =>
        Mark(new ScreenArea(point.X - 12, point.Y - 12, 24, 24));

    /// <inheritdoc />
    public async Task<bool> WaitForWindowStateAsync(WindowQuery window, bool shouldExist,
        TimeSpan timeout, CancellationToken cancellationToken) =>
        await PollAsync(() => (FindWindow(window) is not null) == shouldExist ? (bool?)true : null,
            timeout, cancellationToken) == true;

    /// <inheritdoc />
    public async Task<WindowInfo> WaitForWindowAsync(WindowQuery window, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var found = await RequireWindowAsync(window, timeout, cancellationToken);
        return Describe(found);
    }

    public async Task<WindowInfo> LaunchAsync(string path, string? arguments, string? title,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The window belonging to our process is told apart from one that is merely open:
        // a second launch opens a New window of an already running instance, whose pid is not ours.
        var before = TopLevelWindows().Select(Handle).ToHashSet();
        Process? started;
        try
        {
            started = Process.Start(new ProcessStartInfo(path)
            {
                Arguments = arguments ?? string.Empty,
                UseShellExecute = true,
            });
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException($"Could not start '{path}': {ex.Message}", ex);
        }

        using (started)
        {
            // Null when the shell reused a running instance and returned no process, so the pid
            // comparison below then matches nothing.
            var processId = started?.Id;
            var titleRegex = title is null ? null : WildcardRegex(title);
            var window = await PollAsync(() =>
            {
                var created = TopLevelWindows()
                    .Where(candidate => !before.Contains(Handle(candidate)) && !string.IsNullOrEmpty(candidate.Properties.Name.ValueOrDefault))
                    .Where(candidate => titleRegex?.IsMatch(candidate.Properties.Name.ValueOrDefault ?? string.Empty) != false)
                    .ToList();
                // A new window owned by the started process wins over new windows of other
                // processes.
                var own = created.FirstOrDefault(candidate =>
                    candidate.Properties.ProcessId.ValueOrDefault == processId);
                if (own is not null) return own;
                // While our own process still runs and no title was asked for, keep waiting for
                // its window rather than taking a foreign one; once it has exited (a launcher that
                // handed off) or a title narrows the search, the first new titled window is
                // accepted.
                if (started is not null && !HasExited(started) && titleRegex is null) return null;
                return created.FirstOrDefault();
            }, timeout, cancellationToken);
            return window is not null
                ? Describe(window)
                : throw new TimeoutException($"'{path}' did not open a window{(title is null ? string.Empty : $" titled '{title}'")} within {timeout.TotalSeconds:0.#}s");
        }
    }

    public async Task WindowActionAsync(WindowQuery query, WindowAction action, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var element = await RequireWindowAsync(query, timeout, cancellationToken);
        var window = element.AsWindow();
        await RetryTransientAsync(() => ApplyWindowAction(window, action), cancellationToken);
    }

    /// <summary>Retries a call that landed amid window transitions (a maximize still under way, a foreign
    /// process holding the input) a few times, waiting a little longer after each failure.</summary>
    private static async Task RetryTransientAsync(Action action, CancellationToken cancellationToken)
    {
        // Up to four attempts in total; the waits before retries are 200, 400 and 600 ms, and the
        // fourth COMException propagates.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (COMException) when (attempt < 4)
            {
                // Cancellation during the wait ends the retries with an
                // OperationCanceledException.
                await Task.Delay(200 * attempt, cancellationToken);
            }
        }
    }

    private void ActivateWindowOf(WindowQuery query)
    {
        try
        {
            var window = FindWindow(query);
            if (window?.Properties.NativeWindowHandle.ValueOrDefault is { } handle)
                Interop.Foreground.Activate(handle);
        }
        catch (Exception ex) when (ex is COMException or PropertyNotSupportedException)
        {
            // the window vanished meanwhile: there is nothing to bring to front
        }
    }

    private static void BringToFront(Window window)
    {
        // UI Automation first; Win32 as a second route where the OS refuses the focus change.
        window.SetForeground();

        if (window.Properties.NativeWindowHandle.ValueOrDefault is { } handle)
            Interop.Foreground.Bring(handle);
    }

    private static void ApplyWindowAction(Window window, WindowAction action)
    {
        switch (action)
        {
            case WindowAction.Activate:
                // A minimized window is brought to front un-minimized, which is exactly what asking for it means
                if (VisualState(window) == FlaUI.Core.Definitions.WindowVisualState.Minimized)
                    SetVisualState(window, FlaUI.Core.Definitions.WindowVisualState.Normal);
                BringToFront(window);
                break;
            case WindowAction.Close:
                window.Close();
                break;
            case WindowAction.Minimize:
                SetVisualState(window, FlaUI.Core.Definitions.WindowVisualState.Minimized);
                break;
            case WindowAction.Maximize:
                SetVisualState(window, FlaUI.Core.Definitions.WindowVisualState.Maximized);
                break;
            case WindowAction.Restore:
                SetVisualState(window, FlaUI.Core.Definitions.WindowVisualState.Normal);
                break;
        }
    }

    /// <inheritdoc />
    public async Task ResizeWindowAsync(WindowQuery query, int width, int height,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        var window = await RequireWindowAsync(query, timeout, cancellationToken);
        // Resizing a maximized window is refused; restoring then resizing is what the user means
        await RetryTransientAsync(() =>
        {
            // Restoring runs inside the retry so a repeated attempt restores again before
            // resizing.
            SetVisualState(window.AsWindow(), FlaUI.Core.Definitions.WindowVisualState.Normal);
            window.Patterns.Transform.Pattern.Resize(width, height);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task MoveWindowAsync(WindowQuery query, int x, int y,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        var window = await RequireWindowAsync(query, timeout, cancellationToken);
        // Moving a maximized window is refused; restoring then moving is what the user means
        await RetryTransientAsync(() =>
        {
            // Restoring runs inside the retry so a repeated attempt restores again before moving.
            SetVisualState(window.AsWindow(), FlaUI.Core.Definitions.WindowVisualState.Normal);
            window.Patterns.Transform.Pattern.Move(x, y);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<WindowInfo>> ListWindowsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<WindowInfo>>(
            TopLevelWindows()
                .Where(window => !string.IsNullOrEmpty(window.Name))
                .Select(Describe)
                .ToList());

    /// <inheritdoc />
    public async Task ElementActionAsync(ElementQuery query, ElementAction action, string? value,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        var element = await RequireElementAsync(query, timeout, cancellationToken);

        /* Bring the window forward and mark the target; the pointer moves there too, except when
         * scrolling into view. Finding alone touches nothing. */
        if (action != ElementAction.WaitFor)
        {
            ActivateWindowOf(query.Window);
            Indicate(element, movePointer: action != ElementAction.ScrollTo);
        }

        Uia2Proxies.For(element, () => Act(element, action, value));
    }

    private static void Act(AutomationElement element, ElementAction action, string? value)
    {
        switch (action)
        {
            case ElementAction.WaitFor:
                break;
            case ElementAction.Click:
                // Invoke avoids moving the real mouse; only elements without it are clicked
                // physically.
                if (element.Patterns.Invoke.IsSupported) element.Patterns.Invoke.Pattern.Invoke();
                else element.Click(false);
                break;
            case ElementAction.DoubleClick:
                element.DoubleClick(false);
                break;
            case ElementAction.RightClick:
                element.RightClick(false);
                break;
            case ElementAction.Type:
                SetText(element, value ?? string.Empty);
                break;
            case ElementAction.Clear:
                SetText(element, string.Empty);
                break;
            case ElementAction.Select:
                Select(element, value ?? throw new ArgumentException("Select needs a value"));
                break;
            case ElementAction.Check:
            case ElementAction.Uncheck:
                SetToggle(element, action == ElementAction.Check);
                break;
            case ElementAction.Hover:
                Mouse.MoveTo(element.GetClickablePoint());
                break;
            case ElementAction.Focus:
                element.Focus();
                break;
            case ElementAction.ExpandCollapse:
                var expand = element.Patterns.ExpandCollapse.Pattern;
                // Reading an Expanded state collapses; every other state, including partially
                // expanded, expands.
                if (expand.ExpandCollapseState.Value == ExpandCollapseState.Expanded) expand.Collapse();
                else expand.Expand();
                break;
            case ElementAction.ScrollTo:
                element.Patterns.ScrollItem.Pattern.ScrollIntoView();
                break;
        }
    }

    /// <inheritdoc />
    public async Task<string?> GetElementPropertyAsync(ElementQuery query, string property,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        var element = await RequireElementAsync(query, timeout, cancellationToken);
        /* Reading never moves the mouse and never raises the window: it is also what a test
         * expectation polls, so even a fleeting pointer move would change the screen under test. */
        return Uia2Proxies.For(element, () => ReadProperty(element, property));
    }

    private static string? ReadProperty(AutomationElement element, string property)
    {
        var properties = element.Properties;
        switch (property.ToLowerInvariant())
        {
            case "name" or "text":
                return properties.Name.ValueOrDefault;
            case "value":
                // Controls without a Value pattern report their Name as their value.
                return element.Patterns.Value.IsSupported
                    ? element.Patterns.Value.Pattern.Value.ValueOrDefault
                    : properties.Name.ValueOrDefault;
            case "automationid":
                return properties.AutomationId.ValueOrDefault;
            case "classname":
                return properties.ClassName.ValueOrDefault;
            case "helptext":
                return properties.HelpText.ValueOrDefault;
            case "isenabled":
                // Booleans are returned as lowercase "true"/"false" so expectations compare as
                // plain text.
                return properties.IsEnabled.ValueOrDefault ? "true" : "false";
            case "isvisible":
                // Visibility is read as the negation of IsOffscreen; an unreadable value counts as
                // visible.
                return properties.IsOffscreen.ValueOrDefault ? "false" : "true";
            case "isoffscreen":
                return properties.IsOffscreen.ValueOrDefault ? "true" : "false";
            case "ischecked":
                return element.Patterns.Toggle.IsSupported
                    && element.Patterns.Toggle.Pattern.ToggleState.Value == ToggleState.On ? "true" : "false";
            case "selectedtext":
                return SelectedText(element);
            case "controltype":
                return properties.ControlType.ValueOrDefault.ToString();
            case "frameworkid":
                return properties.FrameworkId.ValueOrDefault;
            case "processid":
                return properties.ProcessId.ValueOrDefault.ToString(CultureInfo.InvariantCulture);
            case "x":
                return properties.BoundingRectangle.ValueOrDefault.X.ToString(CultureInfo.InvariantCulture);
            case "y":
                return properties.BoundingRectangle.ValueOrDefault.Y.ToString(CultureInfo.InvariantCulture);
            case "width":
                return properties.BoundingRectangle.ValueOrDefault.Width.ToString(CultureInfo.InvariantCulture);
            case "height":
                return properties.BoundingRectangle.ValueOrDefault.Height.ToString(CultureInfo.InvariantCulture);
            default:
                throw new ArgumentException($"Unknown desktop property '{property}'");
        }
    }

    private static string? SelectedText(AutomationElement element)
    {
        if (element.Patterns.Selection.IsSupported)
        {
            var selected = element.Patterns.Selection.Pattern.Selection.ValueOrDefault
                ?? Array.Empty<AutomationElement>();
            // Multiple selected items are joined with ", "; none yields an empty string.
            return string.Join(", ", selected.Select(item => item.Properties.Name.ValueOrDefault));
        }

        // Null when the element supports neither Selection nor Value.
        return element.Patterns.Value.IsSupported ? element.Patterns.Value.Pattern.Value.ValueOrDefault : null;
    }

    /// <inheritdoc />
    public async Task SetElementPropertyAsync(ElementQuery query, string property, string value,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Only "value" is accepted, in any letter case.
        if (!property.Equals("value", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Only 'value' can be set on desktop elements, not '{property}'");

        var element = await RequireElementAsync(query, timeout, cancellationToken);
        ActivateWindowOf(query.Window);
        Uia2Proxies.For(element, () => SetText(element, value));
    }

    /// <inheritdoc />
    public async Task<bool> ElementExistsAsync(ElementQuery query, TimeSpan timeout,
        CancellationToken cancellationToken) =>
        await PollAsync(() => FindWindow(query.Window) is { } window ? FindElement(window, query) : null,
            timeout, cancellationToken) is not null;

    /* Resolves the query to the match lying in the given position relative to the anchor, as an
       indexed XPath in the tree it was found in, so that later steps find that same element. */
    public async Task<ElementQuery> ResolveNearAsync(ElementQuery query, ElementQuery anchor,
        AnchorPosition position, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var anchored = await RequireElementAsync(anchor, timeout, cancellationToken);
        var anchorBounds = anchored.BoundingRectangle;
        var xpath = AsXPath(query);
        var fallback = Uia2Fallback(timeout);

        var hit = await PollAsync(() =>
        {
            if (FindWindow(query.Window) is not { } window) return null;
            return InTrees(window, query.Technology, root => root.FindAllByXPath(xpath),
                uia2Fallback: fallback());
        }, timeout, cancellationToken)
            ?? throw new TimeoutException($"No element with {query.By.ToString().ToLowerInvariant()} '{query.Target}' in window {query.Window} (waited {timeout.TotalSeconds:0.#}s)");

        var matches = hit.Result;
        var boxes = matches.Select(match =>
        {
            var bounds = match.BoundingRectangle;
            // Elements without bounds get a null box so that the index of each box still equals
            // the index of its match.
            return bounds.IsEmpty
                ? ((double, double, double, double)?)null
                : (bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }).ToList();
        var chosen = AnchorMath.Pick(position,
            (anchorBounds.X, anchorBounds.Y, anchorBounds.Width, anchorBounds.Height), boxes);
        // A negative index means no match lies in the requested position, including when every
        // match had an empty bounding box.
        if (chosen < 0)
            throw new InvalidOperationException($"None of the {matches.Length} elements matching '{query.Target}' lies {position.ToString().ToLowerInvariant()} the anchor '{anchor.Target}'");

        // The result pins the chosen match as a 1-based XPath index into the same tree; with
        // matches at positions 0..4 and chosen 2, the target becomes "(xpath)[3]".
        return query with { By = ElementLocator.XPath, Target = $"({xpath})[{chosen + 1}]", Technology = hit.Tree };
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ElementCandidate>> FindCandidatesAsync(WindowQuery window,
        string? controlType, DesktopTechnology technology, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Plain (letters only): it is embedded into an XPath location path
        var xpath = controlType is { Length: > 0 } && controlType.All(char.IsLetter)
            ? $"//{controlType}"
            : "//*";

        var found = await PollAsync(() => FindWindow(window), timeout, cancellationToken)
            ?? throw new TimeoutException($"Window {window} not found (waited {timeout.TotalSeconds:0.#}s)");

        var candidates = new List<ElementCandidate>();
        var matches = InTrees(found, technology, root => root.FindAllByXPath(xpath))?.Result
            ?? Array.Empty<AutomationElement>();
        // The index in the XPath counts every match, including those whose properties could not be
        // read, so indexes stay aligned with the matches even when some are skipped.
        for (var i = 0; i < matches.Length && candidates.Count < MaxCandidates; i++)
        {
            var properties = ReadProperties(matches[i]);
            if (properties is not null)
                candidates.Add(new ElementCandidate($"({xpath})[{i + 1}]", properties));
        }

        return candidates;
    }

    /// <inheritdoc />
    public Task<IReadOnlyDictionary<string, string>?> ReadElementPropertiesAsync(ElementQuery query,
        CancellationToken cancellationToken)
    {
        // One pass, no waiting: the caller polls. Any missing link yields null, which the caller
        // takes as "not there yet".
        var window = FindWindow(query.Window);
        var element = window is null ? null : FindElement(window, query);
        return Task.FromResult<IReadOnlyDictionary<string, string>?>(
            element is null ? null : ReadProperties(element));
    }

    /// <summary>The attributes an expectation can be written against; empty ones stay unset so that
    /// they match by presence alone.</summary>
    private static IReadOnlyDictionary<string, string>? ReadProperties(AutomationElement element)
    {
        try
        {
            var properties = element.Properties;
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["controltype"] = properties.ControlType.ValueOrDefault.ToString(),
            };
            // Empty and null values are left out, so an expectation on such a key matches by its
            // absence.
            void Add(string name, string? value) { if (!string.IsNullOrEmpty(value)) result[name] = value; }
            Add("automationid", properties.AutomationId.ValueOrDefault);
            Add("name", properties.Name.ValueOrDefault);
            Add("classname", properties.ClassName.ValueOrDefault);
            Add("helptext", properties.HelpText.ValueOrDefault);
            return result;
        }
        catch (Exception ex) when (ex is COMException or ElementNotAvailableException)
        {
            return null;
        }
    }

    /// <summary>An element reachable as an XPath expression, which is what makes nth-of-type work
    /// with every locator kind.</summary>
    private static string AsXPath(ElementQuery query) => query.By switch
    {
        ElementLocator.XPath => query.Target,
        ElementLocator.AutomationId => $"//*[@AutomationId={XPathLiteral(query.Target)}]",
        ElementLocator.Name => $"//*[@Name={XPathLiteral(query.Target)}]",
        ElementLocator.ClassName => $"//*[@ClassName={XPathLiteral(query.Target)}]",
        _ => throw new ArgumentException("An anchor cannot be combined with --by:index; use automationid, name, classname or xpath"),
    };

    /// <summary>A quoted string literal, switching quote type instead of escaping so that the
    /// resulting candidates stay readable.</summary>
    private static string XPathLiteral(string value)
    {
        if (!value.Contains('"')) return $"\"{value}\"";
        if (!value.Contains('\'')) return $"'{value}'";

        // Holding both quote kinds, the value is split at double quotes and rejoined with a
        // single-quoted '"': a"b'c becomes concat("a", '"', "b'c").
        return "concat(" + string.Join(", '\"', ", value.Split('"').Select(part => $"\"{part}\"")) + ")";
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ElementInfo>> GetChildrenAsync(ElementQuery query, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var element = await RequireElementAsync(query, timeout, cancellationToken);
        // Read through the UIA2 proxy handling like the other reads. Names come along, because
        // that is what someone looking for something to click actually reads.
        return Uia2Proxies.For(element, () => element.FindAllChildren()
            .Select(child => new ElementInfo(
                child.Properties.Name.ValueOrDefault ?? string.Empty,
                child.Properties.AutomationId.ValueOrDefault ?? string.Empty,
                child.Properties.ClassName.ValueOrDefault ?? string.Empty,
                child.Properties.ControlType.ValueOrDefault.ToString()))
            .ToList());
    }

    /// <inheritdoc />
    public async Task SendKeysAsync(WindowQuery? query, IReadOnlyList<KeyToken> keys,
        TimeSpan interval, bool activate, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Without a window the keys go to whatever has the focus, and there is nothing to raise.
        var window = query is null ? null : await RequireWindowAsync(query, timeout, cancellationToken);
        if (activate && window is not null)
        {
            // Keyboard focus cannot be targeted without real events. Change it only when asked.
            BringToFront(window.AsWindow());
            // Gives the raised window time to take focus before keys are sent.
            await Task.Delay(150, cancellationToken);
        }

        /* The keys go to whatever has the focus right now, so that element is the one marked. */
        if (_highlighter is not null)
            try
            {
                // The focused element may belong to any window, not only the one asked for.
                if (_automation.FocusedElement() is { } focused) Indicate(focused, movePointer: false);
            }
            catch (COMException) { /* no element has the focus right now */ }

        foreach (var key in keys)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (key.Text is not null)
            {
                // Without an interval the whole text goes in one call; with one, each character is
                // typed and followed by the wait.
                if (interval <= TimeSpan.Zero) Keyboard.Type(key.Text);
                else foreach (var character in key.Text)
                    {
                        Keyboard.Type(character);
                        await Task.Delay(interval, cancellationToken);
                    }
            }
            else
            {
                // Modifiers come first and the main key last, so TypeSimultaneously presses them
                // in that order, as in Ctrl+S.
                var virtualKeys = key.Modifiers.Select(ToVirtualKey)
                    .Append(ToVirtualKey(key.Key))
                    .ToArray();
                if (virtualKeys.Length == 1) Keyboard.Type(virtualKeys[0]);
                else Keyboard.TypeSimultaneously(virtualKeys);
                if (interval > TimeSpan.Zero)
                    await Task.Delay(interval, cancellationToken);
            }
        }

        // Returns only after the target has processed the queued input, so the next step sees its
        // effect.
        Wait.UntilInputIsProcessed();
    }

    /// <inheritdoc />
    public async Task MouseAsync(WindowQuery? query, MouseRequest request, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var origin = await MouseOriginAsync(query, activate: true, timeout, cancellationToken);
        // Only when both coordinates are given is a point built, offset by the window origin;
        // either missing means no point.
        Point? Resolve(int? x, int? y) => x is { } px && y is { } py
            ? new Point(origin.X + px, origin.Y + py)
            : new Point?();
        var point = Resolve(request.X, request.Y);
        if (point is { } p) MarkPoint(p);
        var destination = request.Action == MouseAction.Drag ? Resolve(request.ToX, request.ToY) : null;
        if (destination is { } q) MarkPoint(q);
        var position = () => point ?? throw new ArgumentException($"Mouse {request.Action} needs a position (x and y)");

        switch (request.Action)
        {
            case MouseAction.Move:
                Mouse.MoveTo(position());
                break;
            case MouseAction.Click:
                Click(point, MouseButton.Left);
                break;
            case MouseAction.DoubleClick:
                // Without a point the click goes to the current pointer position.
                if (point is { } at) Mouse.DoubleClick(at);
                else Mouse.DoubleClick();
                break;
            case MouseAction.RightClick:
                Click(point, MouseButton.Right);
                break;
            case MouseAction.MiddleClick:
                Click(point, MouseButton.Middle);
                break;
            case MouseAction.Drag:
                var from = position();
                var to = Resolve(request.ToX, request.ToY)
                    ?? throw new ArgumentException("Mouse Drag needs a destination (tox and toy)");
                Mouse.Drag(from, to);
                break;
            case MouseAction.Scroll:
                // Scrolling without a point scrolls wherever the pointer already is.
                if (point is { } target) Mouse.MoveTo(target);
                Mouse.Scroll(request.Amount);
                break;
        }

        Wait.UntilInputIsProcessed();
    }

    /// <inheritdoc />
    public async Task<(int X, int Y)> GetMousePositionAsync(WindowQuery? query, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var origin = await MouseOriginAsync(query, activate: false, timeout, cancellationToken);
        var position = Mouse.Position;
        // The position is returned relative to the same origin MouseAsync adds, so it round-trips
        // with it.
        return (position.X - origin.X, position.Y - origin.Y);
    }

    private static void Click(Point? point, MouseButton button)
    {
        if (point is { } p) Mouse.Click(p, button);
        else Mouse.Click(button);
    }

    /// <summary>The top-left corner of the target window, which mouse coordinates are relative to.
    /// Without a target they are absolute desktop coordinates.</summary>
    private async Task<Point> MouseOriginAsync(WindowQuery? query, bool activate, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Without a window the origin is (0,0), making coordinates absolute.
        if (query is null) return Point.Empty;

        var window = await RequireWindowAsync(query, timeout, cancellationToken);
        if (activate)
        {
            BringToFront(window.AsWindow());
            await Task.Delay(150, cancellationToken);
        }

        return window.BoundingRectangle.Location;
    }

    /// <inheritdoc />
    public async Task<ScreenSnapshot> CaptureScreenAsync(WindowQuery? query, ScreenArea? area,
        TimeSpan timeout, CancellationToken cancellationToken) =>
        ScreenCapture.Capture(await ScreenBoundsAsync(query, area, activate: false, timeout, cancellationToken));

    /// <inheritdoc />
    public async Task<ScreenArea> ResolveScreenAreaAsync(WindowQuery? query, ScreenArea? area,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        var bounds = await ScreenBoundsAsync(query, area, activate: false, timeout, cancellationToken);
        return new ScreenArea(bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }

    /// <inheritdoc />
    public async Task SaveScreenshotAsync(WindowQuery? query, ScreenArea? area, string path,
        TimeSpan timeout, CancellationToken cancellationToken) =>
        ScreenCapture.Save(await ScreenBoundsAsync(query, area, activate: true, timeout, cancellationToken), path);

    private async Task<Rectangle> ScreenBoundsAsync(WindowQuery? query, ScreenArea? area, bool activate,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (query is null)
            return area is null ? ScreenCapture.VirtualScreen() : new Rectangle(area.X, area.Y, area.Width, area.Height);

        var window = await RequireWindowAsync(query, timeout, cancellationToken);
        if (activate)
        {
            BringToFront(window.AsWindow());
            await Task.Delay(300, cancellationToken);    // let the window repaint
        }

        var bounds = window.BoundingRectangle;
        // The area is relative to the window's top-left and clipped to the window; an area wholly
        // outside yields an empty rectangle.
        return area is null
            ? bounds
            : Rectangle.Intersect(bounds, new Rectangle(bounds.X + area.X, bounds.Y + area.Y, area.Width, area.Height));
    }

    /// <summary>Maps a key name to FlaUI's virtual key: named keys by table, F-keys by their own
    /// name, and a single character as KEY_ followed by it (S becomes KEY_S).</summary>
    private static VirtualKeyShort ToVirtualKey(string key)
    {
        var name = key switch
        {
            "ENTER" => nameof(VirtualKeyShort.RETURN),
            "TAB" => nameof(VirtualKeyShort.TAB),
            "ESC" => nameof(VirtualKeyShort.ESCAPE),
            "SPACE" => nameof(VirtualKeyShort.SPACE),
            "BACKSPACE" => nameof(VirtualKeyShort.BACK),
            "DELETE" => nameof(VirtualKeyShort.DELETE),
            "INSERT" => nameof(VirtualKeyShort.INSERT),
            "HOME" => nameof(VirtualKeyShort.HOME),
            "END" => nameof(VirtualKeyShort.END),
            "PAGEUP" => nameof(VirtualKeyShort.PRIOR),
            "PAGEDOWN" => nameof(VirtualKeyShort.NEXT),
            "UP" => nameof(VirtualKeyShort.UP),
            "DOWN" => nameof(VirtualKeyShort.DOWN),
            "LEFT" => nameof(VirtualKeyShort.LEFT),
            "RIGHT" => nameof(VirtualKeyShort.RIGHT),
            "CAPSLOCK" => nameof(VirtualKeyShort.CAPITAL),
            "NUMLOCK" => nameof(VirtualKeyShort.NUMLOCK),
            "SCROLLLOCK" => nameof(VirtualKeyShort.SCROLL),
            "PRINTSCREEN" => nameof(VirtualKeyShort.SNAPSHOT),
            "PAUSE" => nameof(VirtualKeyShort.PAUSE),
            "APPS" => nameof(VirtualKeyShort.APPS),
            "CTRL" => nameof(VirtualKeyShort.CONTROL),
            "ALT" => nameof(VirtualKeyShort.MENU),
            "SHIFT" => nameof(VirtualKeyShort.SHIFT),
            "WIN" => nameof(VirtualKeyShort.LWIN),
            _ when key.Length > 1 && key[0] == 'F' => key,
            _ when key.Length == 1 => "KEY_" + key,
            _ => throw new ArgumentException($"Unsupported key '{key}'"),
        };

        return Enum.Parse<VirtualKeyShort>(name);
    }

    private AutomationElement[] TopLevelWindows() => _automation.GetDesktop().FindAllChildren();

    /// <summary><see cref="Process.HasExited"/> throws once the process handle is gone, which happens
    /// as Windows reaps a launcher that immediately hands control to another process.</summary>
    private static bool HasExited(Process process)
    {
        // A process whose state cannot be read is taken as exited, which lets LaunchAsync accept a
        // foreign window.
        try { return process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    /// <summary>A stable identity of a window for one session: ids are not unique on their own.</summary>
    private static long Handle(AutomationElement window) =>
        window.Properties.NativeWindowHandle.ValueOrDefault.ToInt64();

    private AutomationElement? FindWindow(WindowQuery query)
    {
        /* Handle first: it identifies a window exactly, while the rest may be ambiguous. */
        if (query.Handle is { } handle)
            return TopLevelWindows().FirstOrDefault(window => Handle(window) == handle);

        var titleRegex = query.Title is null ? null : WildcardRegex(query.Title);

        foreach (var window in TopLevelWindows())
        {
            if (titleRegex is not null && !titleRegex.IsMatch(window.Properties.Name.ValueOrDefault ?? string.Empty))
                continue;
            if (query.Path is not null && !PathMatches(window, query.Path))
                continue;
            // The first window passing every given filter wins, in the desktop's child order.
            return window;
        }

        return null;
    }

    /// <summary>Compares the executable behind a window against a path pattern. A pattern without
    /// directories matches the file name alone, which is what disambiguates two copies of one
    /// program; one with them matches the whole path, which is what tells apart two builds that
    /// happen to share a file name.</summary>
    private static bool PathMatches(AutomationElement window, string pattern)
    {
        var path = ProcessPath(window.Properties.ProcessId.ValueOrDefault);
        // A process whose path cannot be read never matches a path filter.
        if (path is null) return false;
        // A pattern with a backslash is matched against the full path, otherwise against the file
        // name only.
        var subject = pattern.Contains('\\') ? path : Path.GetFileName(path);
        return WildcardRegex(pattern).IsMatch(subject);
    }

    /// <summary>The executable file a process was started from; null for a process that has gone
    /// away or belongs to the system and cannot be opened.</summary>
    private static string? ProcessPath(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.MainModule?.FileName;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    private AutomationElement? FindElement(AutomationElement window, ElementQuery query,
        bool uia2Fallback = true) =>
        InTrees(window, query.Technology, root => FindElementUnder(root, query), uia2Fallback)?.Result;

    /// <summary>How long UIA3 searches alone before UIA2 is tried as well.</summary>
    private static readonly TimeSpan Uia2Grace = TimeSpan.FromSeconds(1);

    /// <summary>False until <see cref="Uia2Grace"/> (or the whole timeout, if shorter) has gone,
    /// true from then on. Measured per call, because a resolution polls for seconds.</summary>
    private static Func<bool> Uia2Fallback(TimeSpan timeout)
    {
        // The clock starts when the function is created, not at its first call, so all polls of
        // one search share it.
        var started = DateTime.UtcNow;
        // A timeout shorter than the grace period lets UIA2 join as soon as that timeout has
        // passed, so a short search still gets a UIA2 try.
        var grace = timeout < Uia2Grace ? timeout : Uia2Grace;
        return () => DateTime.UtcNow - started >= grace;
    }

    /// <summary>The first element under <paramref name="root"/> that the query's locator names;
    /// an index counts all descendants in tree order.</summary>
    private static AutomationElement? FindElementUnder(AutomationElement root, ElementQuery query)
    {
        switch (query.By)
        {
            case ElementLocator.AutomationId:
                return root.FindFirstDescendant(cf => cf.ByAutomationId(query.Target));
            case ElementLocator.Name:
                return root.FindFirstDescendant(cf => cf.ByName(query.Target));
            case ElementLocator.ClassName:
                return root.FindFirstDescendant(cf => cf.ByClassName(query.Target));
            case ElementLocator.XPath:
                return root.FindFirstByXPath(query.Target);
            case ElementLocator.Index:
                if (!int.TryParse(query.Target, out var index) || index < 0)
                    throw new ArgumentException($"Index '{query.Target}' is not a non-negative number");
                // A negative index is rejected above; an index past the end yields null, which
                // polling treats as not found yet.
                return root.FindAllDescendants().ElementAtOrDefault(index);
            default:
                return null;
        }
    }

    /// <summary>The automation interfaces a query's technology selects. Auto tries UIA3 first; UIA2 is
    /// the route for what UIA3 cannot see.</summary>
    private static DesktopTechnology[] Trees(DesktopTechnology technology) => technology switch
    {
        DesktopTechnology.Uia2 => [DesktopTechnology.Uia2],
        DesktopTechnology.Uia3 => [DesktopTechnology.Uia3],
        _ => [DesktopTechnology.Uia3, DesktopTechnology.Uia2],
    };

    private Hit<T>? InTrees<T>(AutomationElement window, DesktopTechnology technology, Func<AutomationElement, T> search,
        bool uia2Fallback = true) where T : class
    {
        foreach (var tree in Trees(technology))
        {
            // Under Auto, UIA2 is skipped until the grace period has passed; an explicit Uia2
            // request is searched at once.
            if (tree == DesktopTechnology.Uia2 && technology == DesktopTechnology.Auto && !uia2Fallback) break;
            T? result;
            if (tree == DesktopTechnology.Uia3)
            {
                result = search(window);
            }
            else
            {
                try
                {
                    result = Uia2Proxies.Use(() =>
                    {
                        var root = Uia2Root(window);
                        return root is null ? null : search(root);
                    });
                }
                catch (Exception ex) when (technology == DesktopTechnology.Auto && IsAutomationFailure(ex))
                {
                    result = null;
                }
            }

            // An empty array counts as no hit, so an XPath that matched nothing in UIA3 still lets
            // UIA2 be tried.
            if (result is not null and not Array { Length: 0 })
                return new Hit<T>(result, tree);
        }

        return null;
    }

    /// <summary>The window's element in the UIA2 tree, built from its native handle; null where
    /// UIA2 cannot reach it.</summary>
    private AutomationElement? Uia2Root(AutomationElement window)
    {
        try
        {
            var handle = window.Properties.NativeWindowHandle.ValueOrDefault;
            // A window without a native handle cannot be reached through UIA2.
            if (handle == IntPtr.Zero) return null;
            /* The automation is created once; the root is fetched afresh on every call, so nodes
             * created since are present. */
            return (_uia2 ??= new UIA2Automation()).FromHandle(handle);
        }
        catch (Exception ex) when (IsAutomationFailure(ex))
        {
            return null;
        }
    }

    /// <summary>A search result and the tree it was found in.</summary>
    private sealed record Hit<T>(T Result, DesktopTechnology Tree);

    /// <summary>Every failure UIA can raise against a live element, as opposed to our own bugs and
    /// programming errors, which must not be masked by falling back to another tree.</summary>
    private static bool IsAutomationFailure(Exception exception) => exception
        is COMException or InvalidOperationException or TimeoutException or UnauthorizedAccessException
        or ElementNotAvailableException or PropertyNotSupportedException;

    /// <summary>The window the query names, polled for until the timeout.</summary>
    private async Task<AutomationElement> RequireWindowAsync(WindowQuery query, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        /* A window addressed by handle that no longer exists is said so outright: falling through to
         * a title would just time out, and the handle in hand is exact. */
        if (query.Handle is not null && FindWindow(query) is null) throw ClosedWindow(query);
        // A handle that was present at the check above can still vanish; polling then times out
        // instead.
        return await PollAsync(() => FindWindow(query), timeout, cancellationToken)
            ?? throw new TimeoutException($"No window matches {query} (waited {timeout.TotalSeconds:0.#}s)");
    }

    private async Task<AutomationElement> RequireElementAsync(ElementQuery query, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (query.Window.Handle is not null && FindWindow(query.Window) is null)
            throw ClosedWindow(query.Window);
        /* One poll until the deadline: UIA2 joins the search only once UIA3 has had its grace
         * period alone (see Uia2Grace). */
        var uia2Fallback = Uia2Fallback(timeout);
        return await PollAsync(() =>
        {
            var found = FindWindow(query.Window);
            return found is null ? null : FindElement(found, query, uia2Fallback());
        }, timeout, cancellationToken)
            ?? throw new TimeoutException($"No element with {query.By.ToString().ToLowerInvariant()} '{query.Target}' in window {query.Window} (waited {timeout.TotalSeconds:0.#}s)");
    }

    /// <summary>A window the caller addressed by handle cannot change identity: if it is gone, waiting
    /// for it to reappear under the same title would only time out. The caller is told outright.</summary>
    private static InvalidOperationException ClosedWindow(WindowQuery query) =>
        new($"The window {(query.Title is null ? string.Empty : $"'{query.Title}' ")}has been closed");

    private static async Task<T?> PollAsync<T>(Func<T?> probe, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The probe always runs at least once, even with a zero timeout, and once more after the
        // deadline is reached, so a result found at the last moment is returned.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = probe();
            // A null result at the deadline is returned as null; callers turn it into their own
            // timeout error.
            if (result is not null || DateTime.UtcNow >= deadline) return result;
            await Task.Delay(PollInterval, cancellationToken);
        }
    }

    /// <summary>'*' and '?' are the only wildcards; everything else matches literally, case-insensitively.</summary>
    public static Regex WildcardRegex(string pattern) =>
        new("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private static WindowInfo Describe(AutomationElement window)
    {
        var bounds = window.BoundingRectangle;
        var visual = window.Patterns.Window.PatternOrDefault?.WindowVisualState.ValueOrDefault;
        var processId = window.Properties.ProcessId.ValueOrDefault;
        return new WindowInfo(
            window.Properties.Name.ValueOrDefault ?? string.Empty,
            ProcessPath(processId),
            processId,
            bounds.X, bounds.Y, bounds.Width, bounds.Height,
            visual == FlaUI.Core.Definitions.WindowVisualState.Minimized,
            visual == FlaUI.Core.Definitions.WindowVisualState.Maximized,
            Handle(window));
    }

    private static FlaUI.Core.Definitions.WindowVisualState? VisualState(Window window) =>
        window.Patterns.Window.PatternOrDefault?.WindowVisualState.ValueOrDefault;

    private static void SetVisualState(Window window, FlaUI.Core.Definitions.WindowVisualState state) =>
        (window.Patterns.Window.PatternOrDefault
            ?? throw new InvalidOperationException("The window cannot be minimized/maximized"))
            .SetWindowVisualState(state);

    /// <summary>Uses the Value pattern where the control offers a writable one; otherwise focuses
    /// the control, selects everything and types the text.</summary>
    private static void SetText(AutomationElement element, string text)
    {
        // A read-only Value pattern falls through to keyboard input instead of SetValue.
        if (element.Patterns.Value.IsSupported && !element.Patterns.Value.Pattern.IsReadOnly.ValueOrDefault)
        {
            element.Patterns.Value.Pattern.SetValue(text);
            return;
        }

        element.Focus();
        // Selecting everything first makes the typed text replace the content instead of being
        // inserted at the caret.
        Keyboard.TypeSimultaneously(VirtualKeyShort.CONTROL, VirtualKeyShort.KEY_A);
        // Typing an empty string would leave the selection in place, so Delete clears it.
        if (text.Length == 0)
            Keyboard.Type(VirtualKeyShort.DELETE);
        else
            Keyboard.Type(text);
    }

    private static void SetToggle(AutomationElement element, bool on)
    {
        var toggle = element.Patterns.Toggle.Pattern;
        // A tri-state toggle cycles Off→On→(Indeterminate)→Off; never loop more than 3 times
        for (var attempt = 0; attempt < 3 && (toggle.ToggleState.Value == ToggleState.On) != on; attempt++)
            toggle.Toggle();
    }

    private static void Select(AutomationElement element, string value)
    {
        // Combo boxes select by text directly; other containers look for a descendant with that
        // name.
        if (element.Properties.ControlType.ValueOrDefault == ControlType.ComboBox)
        {
            element.AsComboBox().Select(value);
            return;
        }

        // Radio buttons, tab items etc. expose their selection through SelectionItemPattern
        var item = element.FindFirstDescendant(cf => cf.ByName(value))
            ?? throw new InvalidOperationException($"Item '{value}' not found");
        if (item.Patterns.SelectionItem.IsSupported)
            item.Patterns.SelectionItem.Pattern.Select();
        else
            item.Click(false);
    }

    public void Dispose()
    {
        _automation.Dispose();
        // The UIA2 automation exists only if a UIA2 search ever ran.
        _uia2?.Dispose();
    }
}

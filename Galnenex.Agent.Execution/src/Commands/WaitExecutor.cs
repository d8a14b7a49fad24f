/*
 * Runs the script's wait command. It reads a wait type, sends it to a matching wait that returns
 * whether the state was reached plus a readable description, then stores the outcome, throws, or
 * logs it. Window, desktop-element, picture and path waits repeat a probe through PollAsync every
 * 250 ms until it succeeds or the deadline passes. Web waits hand the timeout to the web session,
 * and UntilTimeoutAsync turns a TimeoutException into false. Screen-change waits run their own
 * loop that compares fresh captures with a reference picture. Waits for an element to appear also
 * accept that element's recorded fallback locators.
 */
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Expressions;
using Galnenex.Agent.Execution.Vision;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// Stops the script until something happens: a window, a desktop element, a picture or a web
/// element appears or disappears, a page loads, the URL matches, a file or folder exists or is
/// gone, or the screen changes or stays stable.
/// </summary>
public sealed class WaitExecutor : ICommandExecutor, IScreenStateProbe
{
    /// <summary>How often a state is checked while waiting for it.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// May be null; it is passed to Web.Target for each web wait, together with the command and
    /// context.
    /// </summary>
    private IWebAutomationFactory? _webFactory;
    /// <summary>
    /// May be null; every desktop session is obtained through Desktop, which passes this factory to
    /// DesktopParams.Session.
    /// </summary>
    private IDesktopAutomationFactory? _desktopFactory;

    /// <summary>
    /// When null, the watched area is not highlighted and the 100 ms settle pause before the
    /// reference capture is skipped.
    /// </summary>
    private readonly IScreenHighlighter? _highlighter;

    public WaitExecutor(
        IWebAutomationFactory? webFactory,
        IDesktopAutomationFactory? desktopFactory,
        IScreenHighlighter? highlighter = null)
    {
        _webFactory = webFactory;
        _desktopFactory = desktopFactory;
        _highlighter = highlighter;
    }

    public string CommandType => "wait";

    public async Task ExecuteAsync(
        CommandNode command,
        TaskExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The type is lowercased so that any casing in the script matches the lowercase case
        // labels in WaitAsync.
        var type = command.Required("type").ToLowerInvariant();
        var timeout = Web.Timeout(command, context);

        // Measures the real time spent waiting, for the success log; the failure messages report
        // the configured timeout instead.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var (succeeded, description) = await WaitAsync(
            type, command, context, timeout, cancellationToken).ConfigureAwait(false);

        var output = command.Param("output");
        if (output is not null)
        {
            // The variable is set before the failontimeout check, so it holds false even when the
            // command then throws.
            context.SetVariable(output, succeeded);
        }

        // failontimeout defaults to false, so by default a timeout only logs a warning and the
        // task goes on.
        if (!succeeded && command.Bool(context, "failontimeout", false))
        {
            throw new DslRuntimeException(
                $"Timed out after {timeout.TotalSeconds:0.##}s waiting until {description}");
        }

        if (succeeded)
        {
            context.Log(ExecutionLogLevel.Info,
                $"Waited {stopwatch.Elapsed.TotalSeconds:0.##}s until {description}");
        }
        else
        {
            context.Log(ExecutionLogLevel.Warning,
                $"Gave up after {timeout.TotalSeconds:0.##}s waiting until {description}; the task goes on");
        }
    }

    /// <returns>Whether the state was reached, and how it is described.</returns>
    private async Task<(bool Succeeded, string Description)> WaitAsync(
        string type,
        CommandNode command,
        TaskExecutionContext context,
        TimeSpan timeout,
        CancellationToken ct)
    {
        switch (type)
        {
            case "windowexists":
            case "windownotexists":
            {
                var window = DesktopParams.Window(command, context);
                // Each pair of wait types shares one branch, and the flag comes from which of the
                // two was given: "windowexists" waits for the window to open, "windownotexists"
                // for it to close.
                var shouldExist = type == "windowexists";
                var present = await Desktop(context).WaitForWindowStateAsync(
                    window, shouldExist, timeout, ct).ConfigureAwait(false);
                return (present, $"window {window} {(shouldExist ? "is open" : "is closed")}");
            }
            case "desktopelement":
            case "desktopelementgone":
            {
                var element = DesktopParams.Element(command, context);
                var shouldExist = type == "desktopelement";
                var present = await DesktopElementStateAsync(
                    element, shouldExist, command, context, timeout, ct).ConfigureAwait(false);
                return (present, $"element with {element.By.ToString().ToLowerInvariant()} '{element.Target}' {(shouldExist ? "appears" : "disappears")} in window {element.Window}");
            }
            case "image":
            case "imagegone":
            {
                var shouldExist = type == "image";
                var present = await WaitForStateAsync(
                    ScreenTarget.Image, shouldExist, command, context, timeout, ct).ConfigureAwait(false);
                return (present, $"the picture {(shouldExist ? "is on the screen" : "is gone from the screen")}");
            }
            case "screenchange":
                return await ScreenChangeAsync(command, context, timeout, ct).ConfigureAwait(false);
            case "element":
            case "elementgone":
            {
                // The selector comes from the dompath parameter, and the same timeout bounds the
                // web session's own wait.
                var web = Web.Target(command, context, _webFactory);
                var selector = command.Text(context, "dompath");

                var appeared = type == "element"
                    ? await UntilTimeoutAsync(web.WaitForElementAsync(selector, timeout, ct)).ConfigureAwait(false)
                    : await UntilTimeoutAsync(web.WaitForElementHiddenAsync(selector, timeout, ct)).ConfigureAwait(false);

                // A page may still be able to name the element in another way; a script that
                // would otherwise fail is told about it.
                if (!appeared && type == "element")
                {
                    // This runs once, after the full timeout has already passed, and only for
                    // "element"; for "elementgone" a timeout stays a failure.
                    var alternative = await ElementLocating.FirstExistingAsync(
                        ElementLocating.Fallbacks(command, context),
                        candidate => web.ExistsAsync(candidate, ct)).ConfigureAwait(false);
                    if (alternative is not null)
                    {
                        context.Log(ExecutionLogLevel.Warning,
                            $"Not found: web element '{selector}'. Its fallback '{alternative}' is on the page; re-capture the element so the task stays reliable");
                        appeared = true;
                    }
                }

                return (appeared, $"web element '{selector}' {(type == "element" ? "is visible" : "is gone")}");
            }
            case "pageload":
                // The web session does the waiting itself, so no polling happens here; a
                // TimeoutException becomes false.
                return (await UntilTimeoutAsync(
                        Web.Target(command, context, _webFactory).WaitForPageLoadAsync(timeout, ct)).ConfigureAwait(false), "the page has loaded");
            case "url":
            {
                var fragment = command.Text(context, "value");
                return (await UntilTimeoutAsync(
                        Web.Target(command, context, _webFactory).WaitForUrlAsync(fragment, timeout, ct)).ConfigureAwait(false), $"the URL matches '{fragment}'");
            }
            case "fileexists":
            case "filenotexists":
            case "folderexists":
            case "foldernotexists":
            {
                var path = command.Text(context, "path");
                // The type name decides both flags: "foldernotexists" gives files false and
                // shouldExist false, while "fileexists" gives true and true.
                var files = type.StartsWith("file", StringComparison.Ordinal);
                var shouldExist = !type.Contains("not", StringComparison.Ordinal);

                // Continuing too early because the system has not finished writing the result
                // yet is the classic cause of a flaky script; this waits instead of guessing.
                var present = await PollAsync(
                    () => Task.FromResult(ConditionEvaluator.PathExists(path, files) == shouldExist),
                    timeout, ct).ConfigureAwait(false);

                return (present, $"{(files ? "file" : "folder")} '{path}' {(shouldExist ? "exists" : "is gone")}");
            }
            default:
                // The message shows the type as the script wrote it, not the lowercased form used
                // for matching.
                throw new DslRuntimeException($"Unknown wait type '{command.Param("type")}'");
        }
    }

    /// <summary>
    /// Waits until the screen, a window or an area of it changes, or stays unchanged for a
    /// given time. The watched area is highlighted while waiting.
    /// </summary>
    private async Task<(bool Succeeded, string Description)> ScreenChangeAsync(
        CommandNode command,
        TaskExecutionContext context,
        TimeSpan timeout,
        CancellationToken ct)
    {
        const double defaultStableFor = 2;
        const string defaultMode = "change";

        var desktop = Desktop(context);
        // Without a window parameter the whole screen is watched.
        var window = command.Param("window") is null ? null : DesktopParams.Window(command, context);
        var area = DesktopParams.Area(command, context);
        var until = command.Text(context, "until", defaultMode)!.ToLowerInvariant();
        // Only "change" and "stable" are allowed; anything else fails at once, before any capture.
        if (until is not ("change" or "stable"))
        {
            throw new DslRuntimeException($"Unknown --until '{until}'. Use change or stable.");
        }

        // With the default tolerance of 0, any difference above zero counts as a change.
        var tolerance = (double)command.Number(context, "tolerance", 0m);
        var stableFor = TimeSpan.FromSeconds(
            (double)command.Number(context, "stablefor", (decimal)defaultStableFor));

        // For example, area 10,20 with size 300x200 inside window W reads "area 10,20 300x200 of
        // window W".
        var where = (area is null ? string.Empty : $"area {area.X},{area.Y} {area.Width}x{area.Height} of ")
                    + (window is null ? "the screen" : $"window {window}");
        // The deadline is fixed before the area is resolved and the reference is captured, so that
        // work also counts against the timeout.
        var deadline = DateTime.UtcNow + timeout;

        // Clamps to zero so a capture started after the deadline is never given a negative
        // timeout.
        TimeSpan RemainingTime() =>
            deadline > DateTime.UtcNow ? deadline - DateTime.UtcNow : TimeSpan.Zero;

        // mark is null when there is no highlighter; the area is resolved only so it can be
        // highlighted.
        var mark = _highlighter?.Show(
            await desktop.ResolveScreenAreaAsync(window, area, timeout, ct).ConfigureAwait(false));
        try
        {
            // A short pause lets the highlight frame settle before the reference is taken.
            if (mark is not null)
            {
                await Task.Delay(100, ct).ConfigureAwait(false);
            }

            // The reference is always taken after the pause, so it's the screen that will be
            // compared with.
            var reference = await desktop.CaptureScreenAsync(window, area, timeout, ct).ConfigureAwait(false);
            // Start of the current quiet period for "stable" mode; it moves forward whenever a
            // change is seen.
            var unchangedSince = DateTime.UtcNow;

            while (true)
            {
                // Stability is checked before the deadline, so a quiet period that completes
                // exactly at the timeout still succeeds.
                if (until == "stable" && DateTime.UtcNow - unchangedSince >= stableFor)
                {
                    return (true, $"{where} is stable for {stableFor.TotalSeconds:0.##}s");
                }

                if (DateTime.UtcNow >= deadline)
                {
                    return (false, until == "stable"
                        ? $"{where} is stable for {stableFor.TotalSeconds:0.##}s"
                        : $"{where} changes");
                }

                // The pause comes before each capture, so the first comparison happens at least
                // 250 ms after the reference.
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);

                var current = await desktop.CaptureScreenAsync(
                    window, area, RemainingTime(), ct).ConfigureAwait(false);
                var difference = current.DifferenceFrom(reference);

                // A difference at or below the tolerance leaves the reference unchanged, so small
                // changes are judged against the first picture, not the previous one.
                if (difference > tolerance)
                {
                    if (until == "change")
                    {
                        return (true, $"{where} changes ({difference:0.###}% of the pixels changed, tolerance {tolerance:0.###}%)");
                    }

                    // In "stable" mode a change restarts the count. With stablefor 2 and a change
                    // seen at 1.5 s, success comes no earlier than about 3.5 s.
                    reference = current;
                    unchangedSince = DateTime.UtcNow;
                }
            }
        }
        finally
        {
            // Removes the highlight on every exit path, including exceptions and cancellation.
            mark?.Dispose();
        }
    }

    /// <summary>
    /// Checks the target again and again until it is present (or absent, when
    /// <paramref name="shouldExist"/> is false) or <paramref name="timeout"/> passes.
    /// </summary>
    public async Task<bool> WaitForStateAsync(
        ScreenTarget target,
        bool shouldExist,
        CommandNode command,
        TaskExecutionContext context,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        switch (target)
        {
            case ScreenTarget.WebElement:
            {
                var web = Web.Target(command, context, _webFactory);
                var selector = command.Text(context, "dompath");
                // Fallbacks apply only when waiting for presence; a fallback that is still present
                // must not hide that the exact element has gone.
                var fallbacks = shouldExist
                    ? ElementLocating.Fallbacks(command, context)
                    : Array.Empty<string>();

                async Task<bool> ExistsNowAsync(string candidate)
                {
                    // Each probe waits at most one second for the property, and only the exact
                    // string "true" counts as present.
                    var visible = await web.GetPropertyAsync(
                            candidate, "visible", TimeSpan.FromSeconds(1), cancellationToken)
                        .ConfigureAwait(false);
                    return visible == "true";
                }

                async Task<bool> ReachedAsync()
                {
                    // present means the wanted state is reached; for absence that means the
                    // element is not visible.
                    var present = await ExistsNowAsync(selector).ConfigureAwait(false) == shouldExist;
                    if (!present && shouldExist)
                    {
                        // A miss on the exact selector still tries the recorded fallbacks.
                        present = await ElementLocating.FirstExistingAsync(fallbacks, ExistsNowAsync).ConfigureAwait(false)
                            is not null;
                    }

                    return present;
                }

                return await PollAsync(ReachedAsync, timeout, cancellationToken).ConfigureAwait(false);
            }
            case ScreenTarget.DesktopElement:
                return await DesktopElementStateAsync(
                    DesktopParams.Element(command, context), shouldExist, command, context, timeout, cancellationToken)
                    .ConfigureAwait(false);
            case ScreenTarget.Image:
            {
                // The picture and its minimum match score are read the same way ImageExecutor
                // reads them.
                var needle = ImageExecutor.Needle(command, context);
                var minScore = ImageExecutor.MinScore(command, context);
                var window = command.Param("window") is null ? null : DesktopParams.Window(command, context);
                var desktop = Desktop(context);

                // A non-null result from LookAsync means the picture was found on the screen or in
                // the window.
                async Task<bool> ExistsNowAsync() =>
                    await ImageExecutor.LookAsync(desktop, window, needle, minScore, cancellationToken)
                        .ConfigureAwait(false) is not null;

                return await PollAsync(
                    async () => await ExistsNowAsync().ConfigureAwait(false) == shouldExist,
                    timeout, cancellationToken).ConfigureAwait(false);
            }
            default:
                // Any other enum value, such as one added later without a case here, fails at
                // once.
                throw new ArgumentOutOfRangeException(nameof(target), target, null);
        }
    }

    /// <summary>
    /// Used both by the desktopelement wait types and by WaitForStateAsync, so both check fallbacks
    /// in the same way.
    /// </summary>
    private async Task<bool> DesktopElementStateAsync(
        ElementQuery element,
        bool shouldExist,
        CommandNode command,
        TaskExecutionContext context,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var desktop = Desktop(context);
        // As with web elements, fallbacks are ignored when waiting for the element to disappear.
        var alternatives = shouldExist
            ? DesktopParams.Fallbacks(command, context, element.Window)
            : Array.Empty<ElementQuery>();

        // Each check is a non-waiting probe; the waiting is done by polling.
        async Task<bool> ExistsNowAsync(ElementQuery query) =>
            await desktop.ElementExistsAsync(query, TimeSpan.Zero, ct).ConfigureAwait(false);

        async Task<bool> ReachedAsync()
        {
            // A zero timeout makes each call a single check; the retry timing comes only from
            // PollAsync.
            var present = await ExistsNowAsync(element).ConfigureAwait(false) == shouldExist;
            if (!present && shouldExist)
            {
                // When the recorded locator no longer names the element, its recorded
                // alternatives count.
                present = await ElementLocating.FirstExistingAsync(alternatives, ExistsNowAsync).ConfigureAwait(false)
                          is not null;
            }

            return present;
        }

        return await PollAsync(ReachedAsync, timeout, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every desktop wait goes through here, so they all use the session that DesktopParams.Session
    /// returns for this context.
    /// </summary>
    private IDesktopAutomation Desktop(TaskExecutionContext context) =>
        DesktopParams.Session(context, _desktopFactory);

    /// <summary>
    /// Repeats <paramref name="probe"/> every <see cref="PollInterval"/> until it returns true
    /// or <paramref name="timeout"/> passes.
    /// </summary>
    internal static async Task<bool> PollAsync(
        Func<Task<bool>> probe,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // The probe's own run time counts toward the timeout, because the deadline is wall-clock
        // time.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            // Cancellation is checked before every probe, and Task.Delay also stops on it, so a
            // cancelled wait throws instead of returning false.
            ct.ThrowIfCancellationRequested();
            // The probe always runs at least once, so a zero timeout still gives one check.
            if (await probe().ConfigureAwait(false))
            {
                return true;
            }

            // With a 1 s timeout and quick probes, checks run at about 0, 0.25, 0.5, 0.75 and 1.0
            // s, and then the wait returns false.
            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits as long as <paramref name="wait"/> allows and reports whether it succeeded. Any
    /// other failure - a closed browser - still propagates: it is a real error, not "the thing
    /// hasn't happened yet".
    /// </summary>
    private static async Task<bool> UntilTimeoutAsync(Task wait)
    {
        try
        {
            // Completion without an exception means the awaited state was reached.
            await wait.ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            // Only a timeout means "not yet"; cancellation and every other exception pass through
            // to the caller.
            return false;
        }
    }
}

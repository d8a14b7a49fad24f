/*
 * Runs a desktop command against one UI element located through the desktop automation session.
 * The exists action only probes: it waits up to two seconds for the primary element, then checks
 * each fallback once with no wait, and outputs whether any was found. Every other action goes
 * through ElementLocating.WithFallbackAsync with the primary element and its fallbacks. Each
 * candidate is optionally re-resolved near an --anchor, has its properties read around the action
 * for the check assertions, and is acted on by ActAsync. The healing callback searches the window
 * for candidates of a control type and rebuilds the query as an XPath locator using the technology
 * that search used.
 */
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>Acts on a located desktop element, with fallbacks and control-type healing.</summary>
public sealed class DesktopExecutor(IDesktopAutomationFactory factory) : ICommandExecutor
{
    public string CommandType => "desktop";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var desktop = DesktopParams.Session(context, factory);
        var element = DesktopParams.Element(command, context);
        var timeout = DesktopParams.Timeout(command, context, 30);
        var action = CommandParamExtensions.Required(command, "action").ToLowerInvariant();
        // The fallbacks and the anchor are both given the primary element's window.
        var fallbacks = DesktopParams.Fallbacks(command, context, element.Window);
        var anchor = DesktopParams.Anchor(command, context, element.Window);
        // The position only matters when an anchor is set, where it is passed to ResolveNearAsync.
        var position = ElementLocating.Position(command, context);

        if (action == "exists")
        {
            // The || short-circuits, so fallbacks are probed only when the primary is missing
            // after its two-second wait; each fallback gets TimeSpan.Zero, and a null from
            // FirstExistingAsync means none of them exists.
            var found = await desktop.ElementExistsAsync(element, TimeSpan.FromSeconds(2), cancellationToken)
                        || await ElementLocating.FirstExistingAsync(fallbacks, candidate => desktop.ElementExistsAsync(candidate, TimeSpan.Zero, cancellationToken)) is not null;
            Web.SetOutput(command, context, found);
            return;
        }
        // Starts as the requested technology; with Auto the healing search below overwrites it,
        // and the rebuild lambda reads it afterwards so the XPath query carries the technology
        // that produced candidates. Both lambdas capture the variable itself, not a copy of its
        // value.
        var healedTechnology = element.Technology;

        // The element's properties are read around the action so the `check` assertions can be applied.
        var check = ElementCheck.For(command, context, "desktop");

        // Primary plus fallbacks; when an --anchor is set each candidate is resolved near it.
        await ElementLocating.WithFallbackAsync(element, fallbacks,
            async candidate =>
            {
                // Without an anchor the candidate is used as is; with one, the element found near
                // the anchor replaces it, and Checked turns lookup errors into script errors.
                var target = anchor is null
                    ? candidate
                    : await Checked(desktop.ResolveNearAsync(candidate, anchor, position, timeout, cancellationToken));
                // The property reads and the action both use the resolved target, not the raw
                // candidate.
                await ElementCheck.AroundAsync(
                    check,
                    () => desktop.ReadElementPropertiesAsync(target, cancellationToken),
                    () => ActAsync(action, target, desktop, command, context, timeout, cancellationToken));
            },
            candidate => desktop.ElementExistsAsync(candidate, TimeSpan.Zero, cancellationToken),
            candidate => $"element with {candidate.By.ToString().ToLowerInvariant()} '{candidate.Target}'",
            context,
            ElementHealing.For<ElementQuery>(command, context, "desktop", action,
                $"element with {element.By.ToString().ToLowerInvariant()} '{element.Target}'",
                element.By.ToString().ToLowerInvariant() + "=" + element.Target,
                // Healing looks for candidates of the control type; with automatic technology UIA3 is
                // tried first and UIA2 second, and the technology that found them is kept.
                async controlType =>
                {
                    // An explicit technology is searched once, with the full timeout.
                    if (element.Technology != DesktopTechnology.Auto)
                        return await desktop.FindCandidatesAsync(element.Window, controlType, element.Technology, timeout, cancellationToken);
                    // With Auto, UIA3 gets the full timeout; if it returns candidates they are
                    // used and UIA2 is never searched.
                    var fromUia3 = await desktop.FindCandidatesAsync(element.Window, controlType, DesktopTechnology.Uia3, timeout, cancellationToken);
                    if (fromUia3.Count > 0)
                    {
                        healedTechnology = DesktopTechnology.Uia3;
                        return fromUia3;
                    }
                    // Set before the UIA2 search, so it reads Uia2 even when that search finds
                    // nothing; UIA2 is searched with TimeSpan.Zero rather than the timeout.
                    healedTechnology = DesktopTechnology.Uia2;
                    return await desktop.FindCandidatesAsync(element.Window, controlType, DesktopTechnology.Uia2, TimeSpan.Zero, cancellationToken);
                },
                locator => element with { By = ElementLocator.XPath, Target = locator, Technology = healedTechnology }),
            check);
    }

    /// <summary>
    /// Only InvalidOperationException and ArgumentException are rethrown as DslRuntimeException
    /// with the same message; any other exception, including cancellation, passes through
    /// unchanged.
    /// </summary>
    private static async Task<ElementQuery> Checked(Task<ElementQuery> resolve)
    {
        try
        {
            return await resolve;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            throw new DslRuntimeException(ex.Message);
        }
    }

    /// <summary>One action against an already located, readiness-checked element.</summary>
    private static async Task ActAsync(string action, ElementQuery element, IDesktopAutomation desktop, CommandNode command, TaskExecutionContext context, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The action was lower-cased by the caller, so every case label is lower case.
        switch (action)
        {
            case "click":
                await desktop.ElementActionAsync(element, ElementAction.Click, null, timeout, cancellationToken);
                break;

            case "doubleclick":
                await desktop.ElementActionAsync(element, ElementAction.DoubleClick, null, timeout, cancellationToken);
                break;

            case "rightclick":
                await desktop.ElementActionAsync(element, ElementAction.RightClick, null, timeout, cancellationToken);
                break;

            case "settext":
            // settext and type are aliases: both send ElementAction.Type with --value.
            case "type":
                await desktop.ElementActionAsync(element, ElementAction.Type, CommandParamExtensions.Text(command, context, "value"), timeout, cancellationToken);
                break;

            case "appendtext":
                // Reads the current value first and types the old text plus the new, with a null
                // value counted as empty; for example a current "abc" and --value "def" types
                // "abcdef".
                var current = await desktop.GetElementPropertyAsync(element, "value", timeout, cancellationToken) ?? string.Empty;
                await desktop.ElementActionAsync(element, ElementAction.Type, current + CommandParamExtensions.Text(command, context, "value"), timeout, cancellationToken);
                break;

            case "clear":
                await desktop.ElementActionAsync(element, ElementAction.Clear, null, timeout, cancellationToken);
                break;

            case "select":
                await desktop.ElementActionAsync(element, ElementAction.Select, CommandParamExtensions.Text(command, context, "value"), timeout, cancellationToken);
                break;

            case "check":
                await desktop.ElementActionAsync(element, ElementAction.Check, null, timeout, cancellationToken);
                break;

            case "uncheck":
                await desktop.ElementActionAsync(element, ElementAction.Uncheck, null, timeout, cancellationToken);
                break;

            case "hover":
                await desktop.ElementActionAsync(element, ElementAction.Hover, null, timeout, cancellationToken);
                break;

            case "focus":
                await desktop.ElementActionAsync(element, ElementAction.Focus, null, timeout, cancellationToken);
                break;

            case "expandcollapse":
                await desktop.ElementActionAsync(element, ElementAction.ExpandCollapse, null, timeout, cancellationToken);
                break;

            case "scrollto":
                await desktop.ElementActionAsync(element, ElementAction.ScrollTo, null, timeout, cancellationToken);
                break;

            case "waitfor":
                await desktop.ElementActionAsync(element, ElementAction.WaitFor, null, timeout, cancellationToken);
                break;

            case "getproperty":
                Web.SetOutput(
                    command,
                    context,
                    await desktop.GetElementPropertyAsync(element, CommandParamExtensions.Text(command, context, "property"), timeout, cancellationToken));
                break;

            case "setproperty":
                await desktop.SetElementPropertyAsync(
                    element,
                    CommandParamExtensions.Text(command, context, "property"),
                    CommandParamExtensions.Text(command, context, "value"),
                    timeout,
                    cancellationToken);
                break;

            case "getchildren":
                // Each child becomes a record with four fields, collected as a list of object for
                // the output.
                var children = await desktop.GetChildrenAsync(element, timeout, cancellationToken);
                Web.SetOutput(
                    command,
                    context,
                    children.Select(child =>
                    {
                        var record = ValueConverter.NewRecord();
                        record["Name"] = child.Name;
                        record["AutomationId"] = child.AutomationId;
                        record["ClassName"] = child.ClassName;
                        record["ControlType"] = child.ControlType;
                        return record;
                    }).ToList<object>());
                break;

            default:
                // The message shows the raw parameter, not the lower-cased form.
                throw new DslRuntimeException($"Unknown desktop action '{command.Param("action")}'");
        }
    }
}

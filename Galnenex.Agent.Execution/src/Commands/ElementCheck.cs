using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// The <c>--check</c> expectations of an element command: properties the element must show once its
/// action is done, written like the captured <c>--properties</c> (<c>{"match":{…},"ops":{…}}</c>), so a
/// click that did nothing fails where it happened rather than three steps later.
/// </summary>
/// <param name="kind">"web" or "desktop": whose element the check reads.</param>
/// <param name="expected">Property name to expected value; a value with <c>*</c> matches as a wildcard.</param>
internal sealed class ElementCheck(string kind, IReadOnlyDictionary<string, string> expected)
{
    /// <summary>How long the element may take to show the expected state: a UI repaints a beat after the action.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);

    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(200);

    /// <summary>The command's check, or null when it has no <c>--check</c>.</summary>
    public static ElementCheck? For(CommandNode command, TaskExecutionContext context, string kind)
    {
        if (command.Param("check") is null)
        {
            return null;
        }

        var expected = ElementSimilarity.ParseCaptured(command.Text(context, "check"));
        // A check that parses to nothing would pass every time, which is worse than no check.
        return expected.Count == 0
            ? throw new DslRuntimeException("--check holds no property to check: write it as {\"match\": {\"name\": \"value\"}}")
            : new ElementCheck(kind, expected);
    }

    /// <summary>
    /// Runs the action, then reads the element until it shows every expected property or the settle time
    /// is up. A failed check is not retried: the action has already happened.
    /// </summary>
    public static async Task AroundAsync(
        ElementCheck? check,
        Func<Task<IReadOnlyDictionary<string, string>>> readProperties,
        Func<Task> act)
    {
        await act();
        if (check is null)
        {
            return;
        }

        var deadline = DateTime.UtcNow + Settle;
        while (true)
        {
            // A desktop element that is gone after the action reads as null: it shows nothing expected.
            var live = await readProperties() ?? new Dictionary<string, string>();
            var problem = check.Mismatch(live);
            if (problem is null)
            {
                return;
            }
            if (DateTime.UtcNow >= deadline)
            {
                throw new DslRuntimeException("--check failed after the action: " + problem) { Retryable = false };
            }
            await Task.Delay(Poll);
        }
    }

    /// <summary>The first expected property the element does not show, described; null when all match.</summary>
    private string? Mismatch(IReadOnlyDictionary<string, string> live)
    {
        foreach (var (name, wanted) in expected)
        {
            var actual = live.FirstOrDefault(pair => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
            if (actual is null)
            {
                return $"the {kind} element has no {name} (expected '{wanted}')";
            }
            if (ElementSimilarity.Similarity(name, wanted, actual) < 1)
            {
                return $"the {kind} element has {name} '{actual}' (expected '{wanted}')";
            }
        }
        return null;
    }
}

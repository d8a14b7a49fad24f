using System.Collections.Generic;
using System.Threading.Tasks;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// Resolves the element an automation command should act on. Primary locator first, then the
/// fallback chain carried in the "fallback" parameter, joined by <see cref="FallbackSeparator"/>.
/// </summary>
internal static class ElementLocating
{
    public const string FallbackSeparator = "||";

    /// <summary>
    /// The alternative locators carried in the "fallback" parameter, in order; none when the
    /// parameter is absent.
    /// </summary>
    public static IReadOnlyList<string> Fallbacks(CommandNode command, TaskExecutionContext context) =>
        command.Param("fallback") is null
            ? System.Array.Empty<string>()
            : command.Text(context, "fallback")
                .Split(FallbackSeparator, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

    /// <summary>Where "near" measures an anchor's test point from. Only web locates by it.</summary>
    public static AnchorPosition Position(CommandNode command, TaskExecutionContext context)
    {
        // Without --anchorposition the position is "near"; anything given must name a position.
        var text = command.Param("anchorposition") is null ? "near" : command.Text(context, "anchorposition").Trim();
        // Enum.TryParse also accepts numeric strings, so "2" names a position as well.
        return !System.Enum.TryParse<AnchorPosition>(text, ignoreCase: true, out var position)
            ? throw new DslRuntimeException(
                $"Unknown --anchorposition '{text}'. Use near, right, left, below or above")
            : position;
    }

    /// <summary>
    /// First locator in the chain that finds something, without raising: a bad locator or a
    /// closed connection simply means "not this one", the same as finding nothing. Remote
    /// access methods surface both as exceptions rather than as an empty match.
    /// </summary>
    public static async Task<TLocator?> FirstExistingAsync<TLocator>(
        IReadOnlyList<TLocator> fallbacks,
        System.Func<TLocator, Task<bool>> exists)
        where TLocator : class
    {
        // Locators are tried strictly in order, and the first hit wins even if a later one would
        // match better.
        foreach (var candidate in fallbacks)
        {
            if (await Quietly(exists, candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The caught exception is dropped, so the failure of a single locator never shows up in the
    /// log.
    /// </summary>
    private static async Task<bool> Quietly<TLocator>(System.Func<TLocator, Task<bool>> exists, TLocator locator)
    {
        // An element that cannot be asked about counts as absent; only cancellation goes through.
        try
        {
            return await exists(locator);
        }
        catch (System.Exception exception) when (exception is not System.OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>The first line of <paramref name="message"/>, cut to 160 characters.</summary>
    private static string Brief(string message)
    {
        var line = message.Split('\n')[0].Trim();
        // Cut at 160 characters plus an ellipsis, so the result is at most 161 characters.
        return line.Length <= 160 ? line : line[..160] + "…";
    }
}

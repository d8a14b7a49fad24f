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
        // Enum.TryParse also accepts numeric strings, so "2" names a position as well; a number
        // outside the positions names none.
        return !System.Enum.TryParse<AnchorPosition>(text, ignoreCase: true, out var position) || !System.Enum.IsDefined(position)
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

    /// <summary>
    /// Acts on the primary locator; when it is not found, on the first fallback that exists; when none
    /// does, on what self-healing finds. An action that fails on an element that is there is not moved
    /// to another element: the failure goes on, marked as a once-only action that may have taken effect.
    /// Each outcome is filed with the run's element health.
    /// </summary>
    /// <param name="check">The command's <c>--check</c>; its failure is the action's, so it is never retried elsewhere.</param>
    public static async Task WithFallbackAsync<TLocator>(
        TLocator primary,
        IReadOnlyList<TLocator> fallbacks,
        System.Func<TLocator, Task> act,
        System.Func<TLocator, Task<bool>> exists,
        System.Func<TLocator, string> describe,
        TaskExecutionContext context,
        System.Func<Task<ElementHealing.Outcome<TLocator>>>? healing,
        ElementCheck? check)
        where TLocator : class
    {
        System.Exception missed;
        try
        {
            await act(primary);
            Report(context, ElementOutcome.Found, null);
            return;
        }
        catch (System.Exception exception) when (exception is not System.OperationCanceledException)
        {
            // A failed --check, or any failure on an element that is there, happened after the
            // element was found: another element would be the wrong one.
            if ((check is not null && exception is DslRuntimeException { Retryable: false }) || await Quietly(exists, primary))
            {
                context.OnceOnlyActionFailed = true;
                throw;
            }
            missed = exception;
        }

        var fallback = await FirstExistingAsync(fallbacks, exists);
        if (fallback is not null)
        {
            context.Log(ExecutionLogLevel.Warning, $"Not found: {describe(primary)} ({Brief(missed.Message)}); used the fallback {describe(fallback)}");
            await act(fallback);
            Report(context, ElementOutcome.Fallback, null);
            return;
        }

        if (healing is not null)
        {
            var outcome = await healing();
            if (outcome.Locator is { } healed)
            {
                await act(healed);
                Report(context, ElementOutcome.Healed, outcome.Score);
                return;
            }
            Report(context, ElementOutcome.Failed, outcome.Score);
            throw new DslRuntimeException($"Not found: {describe(primary)} ({Brief(missed.Message)}). {outcome.Problem}", missed);
        }

        Report(context, ElementOutcome.Failed, null);
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(missed).Throw();
    }

    /// <summary>One element outcome for the run's element health, filed under the command being run.</summary>
    private static void Report(TaskExecutionContext context, ElementOutcome outcome, double? score)
    {
        if (context.ElementHealth is not { } sink || context.CurrentCommand is not { } command)
        {
            return;
        }
        sink.Write(new ElementHealthEntry(command.Id, command.Line, command.Type, outcome, score, 1));
    }

    /// <summary>The first line of <paramref name="message"/>, cut to 160 characters.</summary>
    private static string Brief(string message)
    {
        var line = message.Split('\n')[0].Trim();
        // Cut at 160 characters plus an ellipsis, so the result is at most 161 characters.
        return line.Length <= 160 ? line : line[..160] + "…";
    }
}

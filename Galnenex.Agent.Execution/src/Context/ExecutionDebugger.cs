using System.Globalization;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Context;

/// <summary>Where the debugger stopped the run, until it is stepped on.</summary>
public sealed record DebugPause(
    string Reason,
    CommandNode Command,
    string? Error,
    IReadOnlyDictionary<string, object?> Variables);

/// <summary>
/// What the commands typed into a stopped run produced: <see cref="Ok"/> is false when
/// they failed or could not run, and <see cref="Error"/> says why.
/// </summary>
public sealed record ImmediateRunResult(
    bool Ok,
    string? Error,
    int Commands);

/// <summary>
/// Stops a run at its breakpoints, on steps and on errors, and runs commands by hand
/// while it stands still.
/// </summary>
public sealed class ExecutionDebugger
{
    private readonly object _gate;
    private HashSet<string> _breakpoints;
    private DebugAction _mode;
    private int _stepDepth;
    private bool _pauseRequested;
    private TaskCompletionSource<DebugAction>? _resume;
    /// <summary>
    /// At most one batch of typed commands waits here at a time. StopAsync picks it up, and a stale
    /// one is answered with a failure when the run goes on.
    /// </summary>
    private (IReadOnlyList<CommandNode> Commands, TaskCompletionSource<ImmediateRunResult> Result)? _request;
    private TaskCompletionSource? _wake;
    /// <summary>
    /// This is volatile because BeforeCommandAsync and OnErrorAsync read it without taking the
    /// lock.
    /// </summary>
    private volatile bool _immediate;
    private bool _pauseOnError;

    public ExecutionDebugger(IEnumerable<string> breakpoints, bool pauseOnError)
    {
        _gate = new object();
        _breakpoints = new HashSet<string>(breakpoints, StringComparer.Ordinal);
        _pauseOnError = pauseOnError;
    }

    /// <summary>
    /// Runs commands in the stopped run; without it no commands can be run while stopped.
    /// </summary>
    public Func<IReadOnlyList<CommandNode>, CancellationToken, Task>? Runner { get; set; }

    /// <summary>Raised when the run stops and again after commands ran while stopped.</summary>
    public Action<DebugPause>? Paused { get; init; }

    /// <summary>Raised when a step lets the run go on.</summary>
    public Action? Resumed { get; init; }

    /// <summary>True while the run is stopped at a breakpoint, a step or an error.</summary>
    public bool IsPaused
    {
        get { lock (_gate) return _resume != null; }
    }

    /// <summary>Replaces the breakpoints; they are read before each command.</summary>
    public void SetBreakpoints(IEnumerable<string> ids)
    {
        lock (_gate)
        {
            _breakpoints = new HashSet<string>(ids, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Requests a pause while the run goes on, or steps on while it is stopped; false
    /// when the action means nothing in the current state.
    /// </summary>
    public bool Apply(DebugAction action)
    {
        lock (_gate)
        {
            if (_resume == null)
            {
                if (action != DebugAction.Pause)
                    return false;

                _pauseRequested = true;
                return true;
            }

            if (action == DebugAction.Pause)
                return false;

            // Only the first step action while stopped completes the source. Later ones return
            // false until the next stop.
            return _resume.TrySetResult(action);
        }
    }

    /// <summary>
    /// Runs commands while the run stands still, without stopping at breakpoints; the run
    /// stays stopped until a step is chosen. Refused when the run is not stopped, without
    /// <see cref="Runner"/>, or while other commands are pending.
    /// </summary>
    public Task<ImmediateRunResult> RunWhilePausedAsync(IReadOnlyList<CommandNode> commands)
    {
        lock (_gate)
        {
            if (_resume == null)
                return Task.FromResult(new ImmediateRunResult(false, "The run is not stopped: stop it at a breakpoint first", 0));
            if (Runner == null)
                return Task.FromResult(new ImmediateRunResult(false, "This run cannot run commands while stopped", 0));
            if (_request != null || _immediate)
                return Task.FromResult(new ImmediateRunResult(false, "Other commands are running in the stopped run; wait for them", 0));

            var source = new TaskCompletionSource<ImmediateRunResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            _request = (commands, source);
            // This wakes the loop in StopAsync. If that loop has not yet set up its wake source,
            // it sees the pending request when it creates one.
            _wake?.TrySetResult();
            return source.Task;
        }
    }

    internal async Task BeforeCommandAsync(CommandNode command, TaskExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Commands typed into the stopped run run on this thread again, with no pause site inside.
        if (_immediate)
            return;

        string? reason;
        lock (_gate)
        {
            // The order sets the reason shown. A requested pause wins over a breakpoint, and a
            // breakpoint wins over a step. StepOver stops at the same or a shallower block depth,
            // while StepOut stops only at a shallower one.
            reason = _pauseRequested ? "pause"
                : _breakpoints.Contains(command.Id) ? "breakpoint"
                : _mode == DebugAction.StepInto ? "step"
                : _mode == DebugAction.StepOver && context.BlockDepth <= _stepDepth ? "step"
                : _mode == DebugAction.StepOut && context.BlockDepth < _stepDepth ? "step"
                : null;
        }

        if (reason != null)
            await StopAsync(reason, command, null, context, cancellationToken);
    }

    internal async Task OnErrorAsync(DslRuntimeException exception, CommandNode command,
        TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // This stops only for uncaught errors, and only once per exception. The flag keeps the
        // same exception from stopping the run again as it bubbles through outer commands.
        if (_immediate || !_pauseOnError || context.CatchDepth > 0 || exception.SeenByDebugger)
            return;

        exception.SeenByDebugger = true;
        // The message is redacted before it reaches the pause dialog, so secrets in the error text
        // are masked.
        await StopAsync("error", command, context.Secrets.Redact(exception.Message), context, cancellationToken);
    }

    private async Task StopAsync(string reason, CommandNode command, string? error,
        TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var resume = new TaskCompletionSource<DebugAction>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _pauseRequested = false;
            // Any stop clears the step mode and pending pause. The action chosen to go on sets
            // them again.
            _mode = DebugAction.Continue;
            _resume = resume;
        }

        context.Log(ExecutionLogLevel.Info,
            $"Debugger stopped at line {command.Line?.ToString(CultureInfo.InvariantCulture) ?? "?"} ({reason})");
        Paused?.Invoke(new DebugPause(reason, command, error, Snapshot(context)));

        DebugAction action;
        try
        {
            while (true)
            {
                Task wake;
                lock (_gate)
                {
                    _wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // A request that arrived before this fresh source existed would otherwise
                    // never wake the loop.
                    if (_request != null)
                        _wake.TrySetResult();
                    wake = _wake.Task;
                }

                // Cancellation ends the wait by throwing, and the finally block still clears the
                // stopped state.
                if (await Task.WhenAny(resume.Task, wake).WaitAsync(cancellationToken) == resume.Task)
                    break;

                // After typed commands run, the run stays stopped and the dialog gets a fresh
                // variable snapshot.
                await RunRequestAsync(context, cancellationToken);
                Paused?.Invoke(new DebugPause(reason, command, error, Snapshot(context)));
            }

            action = await resume.Task;
        }
        finally
        {
            lock (_gate)
            {
                _resume = null;
                _wake = null;
                // Commands requested but not yet run are answered instead of being left waiting
                // forever.
                if (_request is { } stale)
                    stale.Result.TrySetResult(new ImmediateRunResult(false, "The run went on before the commands could run", 0));
                _request = null;
            }
        }

        lock (_gate)
        {
            _mode = action;
            // The depth is recorded where the run went on. StepOver and StepOut compare later
            // commands against it.
            _stepDepth = context.BlockDepth;
        }

        Resumed?.Invoke();
    }

    private async Task RunRequestAsync(TaskExecutionContext context, CancellationToken cancellationToken)
    {
        (IReadOnlyList<CommandNode> Commands, TaskCompletionSource<ImmediateRunResult> Result) request;
        lock (_gate)
        {
            if (_request is not { } pending)
                return;

            request = pending;
            _request = null;
            // This is set in the same lock that takes the request, so a second RunWhilePausedAsync
            // is refused and nested commands skip the debugger hooks.
            _immediate = true;
        }

        // Disabled commands are not counted. For example, 3 commands with 1 disabled gives
        // "Running 2 commands".
        var count = request.Commands.Count(command => !command.Disabled);
        context.Log(ExecutionLogLevel.Debug, $"Running {count} command{(count == 1 ? string.Empty : "s")} in the stopped run");
        try
        {
            // This is non-null here because RunWhilePausedAsync refused the request when Runner
            // was null.
            await Runner!(request.Commands, cancellationToken);
            context.Log(ExecutionLogLevel.Debug, "Done; the run is still stopped");
            request.Result.TrySetResult(new ImmediateRunResult(true, null, count));
        }
        catch (DslRuntimeException exception)
        {
            var message = context.Secrets.Redact(exception.Message);
            context.Log(ExecutionLogLevel.Error,
                $"Failed at line {exception.Line?.ToString(CultureInfo.InvariantCulture) ?? "?"} ({exception.CommandType}): {message}; the run is still stopped");
            request.Result.TrySetResult(new ImmediateRunResult(false, message, count));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            request.Result.TrySetResult(new ImmediateRunResult(false, "The run was stopped", count));
            // Cancellation of the whole run propagates after the caller gets its answer.
            throw;
        }
        catch (StopTaskException)
        {
            // A deliberate stop inside the typed commands counts as success and does not end the
            // stopped run.
            request.Result.TrySetResult(new ImmediateRunResult(true, null, count));
        }
        catch (Exception exception)
        {
            // Any other failure (a timeout's own cancellation, say) is answered like a command's
            // error, so the caller is not left waiting and the run stays stopped.
            var message = context.Secrets.Redact(exception.Message);
            context.Log(ExecutionLogLevel.Error, $"Failed: {message}; the run is still stopped");
            request.Result.TrySetResult(new ImmediateRunResult(false, message, count));
        }
        finally
        {
            _immediate = false;
        }
    }

    private const int MaxText = 2000;
    private const int MaxItems = 200;
    private const int MaxDepth = 6;

    /// <summary>Variables as the pause dialog shows them: secrets masked, big values shortened.</summary>
    public static Dictionary<string, object?> Snapshot(TaskExecutionContext context)
    {
        // Keys are case-insensitive and sorted that way, so names differing only in case collapse
        // to the last one sorted.
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in context.Variables.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            result[pair.Key] = Shorten(context.Secrets.RedactValue(pair.Value), 0);

        return result;
    }

    private static object? Shorten(object? value, int depth)
    {
        switch (value)
        {
            case string text when text.Length > MaxText:
                // For example, a 5000-character string becomes its first 2000 characters plus "…
                // (5000 characters)".
                return text[..MaxText] + $"… ({text.Length} characters)";
            case string text:
                return text;
            case IDictionary<string, object?> record:
                // Past depth 6, a nested record is shown only as its field count, which bounds
                // both size and recursion.
                if (depth >= MaxDepth)
                    return $"{{record with {record.Count} fields}}";

                var fields = ValueConverter.NewRecord();
                foreach (var (key, item) in record.Take(MaxItems))
                    fields[key] = Shorten(item, depth + 1);

                if (record.Count > MaxItems)
                    fields["…"] = $"{record.Count - MaxItems} more fields";
                return fields;
            case System.Collections.IList list:
                if (depth >= MaxDepth)
                    return $"[list of {list.Count}]";

                var items = list.Cast<object?>().Take(MaxItems).Select(item => Shorten(item, depth + 1)).ToList();
                if (list.Count > MaxItems)
                    items.Add($"… {list.Count - MaxItems} more items");
                return items;
            // These pass through as they are. Every other value is shown as text.
            case null or decimal or bool or DateTime:
                return value;
            default:
                return ValueConverter.ToText(value);
        }
    }
}

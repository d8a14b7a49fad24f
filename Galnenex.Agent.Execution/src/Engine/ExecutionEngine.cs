using System.Collections;
using Microsoft.Extensions.Logging;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Commands;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Expressions;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Engine;

/// <summary>
/// Runs the parsed command tree of a task: flow blocks, loops, try/catch, retries and the task error handler,
/// with automatic retries of commands that meet a temporary hitch.
/// </summary>
public sealed partial class ExecutionEngine
{
    private readonly Dictionary<string, ICommandExecutor> _executors;
    private readonly ConditionEvaluator _conditions;
    private readonly ILogger<ExecutionEngine> _logger;
    private readonly IScreenPictureTaker? _pictures;
    private readonly IWorkQueueClient? _queues;

    public ExecutionEngine(IEnumerable<ICommandExecutor> executors, ConditionEvaluator conditions,
        ILogger<ExecutionEngine> logger, IScreenPictureTaker? pictures = null, IWorkQueueClient? queues = null)
    {
        // Executors are keyed by command type regardless of case; two executors with the same type
        // differing only in case make ToDictionary throw, so construction fails.
        _executors = executors.ToDictionary(executor => executor.CommandType, StringComparer.OrdinalIgnoreCase);
        _conditions = conditions;
        _logger = logger;
        _pictures = pictures;
        _queues = queues;
    }

    public async Task<ExecutionResult> RunAsync(IReadOnlyList<CommandNode> commands, TaskExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Every exit path below, including the early returns from the catch clauses, reaches the
        // finally, so session resources are released whatever the outcome.
        try
        {
            await ExecuteBlockAsync(commands, context, cancellationToken);
            // Declared outputs that were never set are reported as null rather than left out, and
            // every value passes through secret redaction first.
            return new ExecutionResult(ExecutionStatus.Completed,
                context.DeclaredOutputs.ToDictionary(name => name,
                    name => context.Secrets.RedactValue(context.HasVariable(name) ? context.GetVariable(name) : null),
                    StringComparer.OrdinalIgnoreCase));
        }
        catch (StopTaskException stop) when (!stop.WholeRun || context.CallDepth == 0)
        {
            // A whole-run stop raised in a nested call (CallDepth above zero) is not caught here,
            // so it keeps going up to the outermost run; a local stop ends this run as completed.
            context.Log(ExecutionLogLevel.Info, stop.Reason is null
                ? "Stopped by stoptask"
                : "Stopped by stoptask: " + context.Secrets.Redact(stop.Reason));
            return new ExecutionResult(ExecutionStatus.Completed,
                context.DeclaredOutputs.ToDictionary(name => name,
                    name => context.Secrets.RedactValue(context.HasVariable(name) ? context.GetVariable(name) : null),
                    StringComparer.OrdinalIgnoreCase));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            context.Log(ExecutionLogLevel.Warning, "Execution cancelled");
            return new ExecutionResult(ExecutionStatus.Cancelled, new Dictionary<string, object?>());
        }
        catch (DslRuntimeException exception)
        {
            var message = context.Secrets.Redact(exception.Message);
            var error = new ExecutionError(message, exception.Line, exception.CommandType, DateTimeOffset.Now,
                exception.Snapshot ?? TakeSnapshot(context), exception.Type);
            context.Log(ExecutionLogLevel.Error, $"Failed at line {exception.Line?.ToString() ?? "?"} ({exception.CommandType}): {message}");
            _logger.LogWarning("Task failed at line {Line}: {Message}", exception.Line, message);
            // Only a DslRuntimeException reaches the task error handler; cancellation and stoptask
            // never trigger it.
            var handler = FindErrorHandler(commands);
            if (handler is not null)
                switch (await RunErrorHandlerAsync(handler, exception, context, cancellationToken))
                {
                    case ErrorHandlerOutcome.Completed:
                        return new ExecutionResult(ExecutionStatus.Completed, context.DeclaredOutputs.ToDictionary(
                            name => name, name => context.Secrets.RedactValue(
                                context.HasVariable(name) ? context.GetVariable(name) : null),
                            StringComparer.OrdinalIgnoreCase));
                    case ErrorHandlerOutcome.Cancelled:
                        return new ExecutionResult(ExecutionStatus.Cancelled, new Dictionary<string, object?>());
                }
            // A handler that fails, or that ends without --then complete, leaves the run failed
            // with the original error, not the handler's.
            return new ExecutionResult(ExecutionStatus.Failed, new Dictionary<string, object?>(), error);
        }
        finally
        {
            await context.DisposeResourcesAsync();
        }
    }

    /// <summary>What was on screen and in the variables when a run failed.</summary>
    private FailureSnapshot TakeSnapshot(TaskExecutionContext context)
    {
        ScreenPicture? picture = null;
        // A failing screen capture must not hide the run's real error, so its exception is
        // swallowed and the snapshot is filed without a picture.
        try { picture = _pictures?.TakeScreen(); }
        catch (Exception exception) { _logger.LogDebug(exception, "No screen picture for the failed run"); }
        return new FailureSnapshot(ExecutionDebugger.Snapshot(context), picture);
    }

    /// <summary>Runs commands in order; a <c>Break</c> or <c>Continue</c> signal stops there and is handed on to the enclosing loop.</summary>
    public async Task<FlowSignal> ExecuteBlockAsync(IReadOnlyList<CommandNode> commands, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        foreach (var command in commands)
        {
            // Disabled commands are skipped before the cancellation and pause checks, so a block
            // made only of disabled commands never waits.
            if (command.Disabled) continue;
            cancellationToken.ThrowIfCancellationRequested();
            await context.Control.WaitIfPausedAsync(cancellationToken);
            // The debugger hook runs after the pause wait, so a paused run does not stop at a
            // breakpoint twice.
            await (context.Debugger?.BeforeCommandAsync(command, context, cancellationToken) ?? Task.CompletedTask);
            context.CommandStarting?.Invoke(command);
            var signal = await ExecuteCommandAsync(command, context, cancellationToken);
            if (signal != FlowSignal.Next)
                return signal;
        }
        return FlowSignal.Next;
    }

    /// <summary>One command, as <c>--onerror</c> decides it: stop ends the run, continue files the failure under a variable and goes on.</summary>
    private async Task<FlowSignal> ExecuteCommandAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken) =>
        ContinuesOnError(command)
            ? await ContinueOnErrorAsync(command, context, cancellationToken)
            : await ExecuteCommandCoreAsync(command, context, cancellationToken);

    private async Task<FlowSignal> ExecuteCommandCoreAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // Set before dispatch so executors, conditions and error reports all see the command being
        // run.
        context.CurrentCommand = command;
        try
        {
            switch (command.Type)
            {
                case "step":
                    return await InBlockAsync(context, () => ExecuteBlockAsync(command.Body ?? [], context, cancellationToken));
                case "if":
                    return await InBlockAsync(context, () => RunIfAsync(command, context, cancellationToken));
                case "loop":
                    return await InBlockAsync(context, () => RunLoopAsync(command, context, cancellationToken));
                case "try":
                    return await InBlockAsync(context, () => RunTryAsync(command, context, cancellationToken));
                case "retry":
                    return await InBlockAsync(context, () => RunRetryAsync(command, context, cancellationToken));
                case "onerror":
                    // Skipped in normal flow; RunAsync finds this command and runs it itself when
                    // the task fails.
                    return FlowSignal.Next;  // runs only when the task fails
                case "break":
                    return FlowSignal.Break;
                case "continue":
                    return FlowSignal.Continue;
                case "throw":
                    // Built with no Line or CommandType, so the first catch below stamps this
                    // command's line and type on it.
                    throw new DslRuntimeException(ThrowMessage(command, context)) { Type = ThrowType(command, context) };
            }
            // Type lookup ignores case here, but the flow keywords above are matched
            // case-sensitively, so "If" or "LOOP" falls through to the executor table.
            if (!_executors.TryGetValue(command.Type, out var executor))
                throw new CommandNotSupportedException($"Command '{command.Type}' is not supported by this agent version");
            await ExecuteWithRetryAsync(executor, command, context, cancellationToken);
            return FlowSignal.Next;
        }
        catch (DslRuntimeException exception) when (exception.Line is null && exception.CommandType is null)
        {
            exception.Line = command.Line;
            exception.CommandType = command.Type;
            await (context.Debugger?.OnErrorAsync(exception, command, context, cancellationToken) ?? Task.CompletedTask);
            throw;
        }
        catch (Exception exception) when (exception is not DslRuntimeException and not OperationCanceledException and not StopTaskException)
        {
            var wrapped = new DslRuntimeException(exception.Message, exception) { Line = command.Line, CommandType = command.Type };
            await (context.Debugger?.OnErrorAsync(wrapped, command, context, cancellationToken) ?? Task.CompletedTask);
            throw wrapped;
        }
    }

    /// <summary>What <c>throw</c> hands on as the error message: its <c>--message</c> text, else the <c>Message</c> of
    /// the caught error when there is one, else a stand-in text.</summary>
    private static string ThrowMessage(CommandNode command, TaskExecutionContext context)
    {
        if (command.Param("message") is not null)
        {
            var message = command.Text(context, "message").Trim();
            return message.Length > 0 ? message : "Error thrown by the task";
        }
        return context.CaughtError is {} caught && caught.TryGetValue("Message", out var text)
            ? ValueConverter.ToText(text)
            : "Error thrown by the task";
    }

    /// <summary>The error kind <c>throw</c> files at: <c>--type</c> when it names one, else the caught error's kind again when
    /// the command only passes a handed-on error up (no <c>--message</c> of its own), else a business error.</summary>
    private static ErrorType ThrowType(CommandNode command, TaskExecutionContext context)
    {
        if (command.Param("type") is not null)
        {
            var text = command.Text(context, "type").Trim();
            return Enum.TryParse<ErrorType>(text, ignoreCase: true, out var type)
                ? type
                : throw new DslRuntimeException($"Unknown --type '{text}'. Use business or system");
        }
        // The caught error's kind is reused only for a bare rethrow; a throw with its own
        // --message is a new error and defaults to business.
        return command.Param("message") is null
               && context.CaughtError is {} caught
               && caught.TryGetValue("Type", out var kind)
               && Enum.TryParse<ErrorType>(ValueConverter.ToText(kind), ignoreCase: true, out var caughtType)
                   ? caughtType
                   : ErrorType.Business;
    }

    /// <summary>
    /// BlockDepth goes back down in finally, so it stays balanced when the block throws or is
    /// cancelled.
    /// </summary>
    private static async Task<FlowSignal> InBlockAsync(TaskExecutionContext context, Func<Task<FlowSignal>> run)
    {
        context.BlockDepth++;
        try { return await run(); }
        finally { context.BlockDepth--; }
    }

    /// <summary>Actions that must happen only once: a retry after they took effect would repeat a click, typed text or a submission.</summary>
    private static readonly HashSet<string> OnceOnlyActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "click", "doubleclick", "rightclick", "submit", "sendkeys", "keys", "check", "uncheck", "select", "selectindex",
        "appendtext", "upload", "download", "drag", "press", "close", "transaction", "send"
    };

    /// <summary>Messages that mean "the target was not in place yet": the page renders, the program paints, and the element
    /// the robot asked for arrives a beat later.</summary>
    private static readonly string[] NotDoneProblems =
    [
        "intercepts pointer events", "is not attached to the dom", "element is not attached", "detached from the dom",
        "elementnotavailable", "element not available", "being used by another process"
    ];

    /// <summary>The pause between automatic retries, for tests to shorten.</summary>
    public static TimeSpan AutoRetryDelay { get; set; } = TimeSpan.FromSeconds(1.5);

    /// <summary>Messages of errors that may be gone a moment later: a re-rendered or navigating page, a locked file,
    /// a dropped connection. A few markedly transient error types follow them.</summary>
    private static readonly string[] TransientProblems =
    [
        "execution context was destroyed", "frame was detached", "is not attached to the dom", "element is not attached",
        "detached from the dom", "intercepts pointer events", "navigation interrupted", "interrupted by another navigation",
        "net::err_network_changed", "net::err_connection_reset", "net::err_connection_closed", "net::err_internet_disconnected",
        "being used by another process", "cannot access the file", "elementnotavailable", "element not available",
        "an existing connection was forcibly closed", "connection reset", "temporarily unavailable", "the remote party closed the connection"
    ];

    /// <summary>
    /// Matched by simple type name, so any exception type with one of these names counts, whatever
    /// its namespace.
    /// </summary>
    private static readonly string[] TransientTypes =
        ["HttpRequestException", "SocketException", "COMException", "ElementNotAvailableException"];

    /// <summary>One command with its automatic retries: up to five attempts, the second at once and the next ones after
    /// 1.5, 3 and 6 seconds. An action that must happen only once is retried only when the error shows it never took effect.</summary>
    private static async Task ExecuteWithRetryAsync(ICommandExecutor executor, CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        const int Attempts = 5;
        // The list holds command types (sendkeys) and actions (click, send), so both are looked up:
        // capture --action:click is as once-only as a sendkeys command.
        var onceOnly = OnceOnlyActions.Contains(command.Type) || OnceOnlyActions.Contains(command.Param("action")?.Trim() ?? string.Empty);
        for (var attempt = 1; ; attempt++)
        {
            await context.Control.WaitIfPausedAsync(cancellationToken);
            // The executor sets this flag when a once-only action failed on an element that was
            // there, so it may have taken effect; it is cleared before each attempt so an earlier
            // attempt's value cannot leak in.
            context.OnceOnlyActionFailed = false;
            try
            {
                await executor.ExecuteAsync(command, context, cancellationToken);
                return;
            }
            // A raw error (a locked file, a dropped connection) is weighed like a wrapped one; a
            // once-only action is always weighed strictly, as it may have taken effect.
            catch (Exception exception) when (exception is not OperationCanceledException and not StopTaskException
                                              && attempt < Attempts && IsTransient(exception, onceOnly))
            {
                context.OnceOnlyActionFailed = false;
                // Delays per failed attempt: 1 gives 0s, 2 gives 1.5s, 3 gives 3s, 4 gives 6s; the
                // cap of 6 is never passed, because the fifth attempt is the last.
                var seconds = attempt == 1 ? 0 : Math.Min(6.0, 1.5 * (1 << (attempt - 2)));
                context.Log(ExecutionLogLevel.Info,
                    $"Attempt {attempt} of {command.Type} at line {command.Line} failed ({context.Secrets.Redact(exception.Message)}); retrying in {seconds}s");
                // The delay ignores the token, so a cancellation arriving mid-wait is only seen at
                // the pause check of the next attempt.
                if (seconds > 0) await Task.Delay(TimeSpan.FromSeconds(seconds), CancellationToken.None);
            }
            catch
            {
                // The flag is cleared on every exit, so a later command never sees a stale value.
                context.OnceOnlyActionFailed = false;
                throw;
            }
        }
    }

    /// <summary>Whether a failed command is worth one more try: the error says something was not in place yet, as opposed to a
    /// malformed command, a missing acknowledgement or an unfulfilled expectation, none of which repeating would change.</summary>
    public static bool IsTransient(Exception exception, bool onceOnly = false)
    {
        // The whole InnerException chain is searched, so a transient cause wrapped inside a
        // DslRuntimeException is still found.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            var message = current.Message.ToLowerInvariant();
            if (onceOnly)
            {
                if (NotDoneProblems.Any(message.Contains) || current.GetType().Name == "ElementNotAvailableException")
                    return true;
                // Once-only mode accepts only the not-in-place-yet signs; network and file-lock
                // errors are not retried here because the action might already have taken effect.
                continue;
            }
            if (TransientTypes.Contains(current.GetType().Name)) return true;
            // The two HResults are the Windows sharing- and lock-violation codes for a file held
            // by another process.
            if (current is IOException io && io.HResult is unchecked((int)0x80070020) or unchecked((int)0x80070021)) return true;
            if (TransientProblems.Any(message.Contains)) return true;
        }
        return false;
    }

    private async Task<FlowSignal> RunIfAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        if (await _conditions.EvaluateAsync(command.Params, context, cancellationToken, command.Formulas))
            return await ExecuteBlockAsync(command.Body ?? [], context, cancellationToken);

        foreach (var clause in command.Branches ?? [])
        {
            // Pointing CurrentCommand at each clause makes a failing condition report the
            // else-if's line, not the if's.
            context.CurrentCommand = clause;
            // Clauses are tried in order and the first one that matches wins; an else clause is
            // taken as soon as it is reached, so any clause after it never runs.
            if (clause.Type == "else" || await _conditions.EvaluateAsync(clause.Params, context, cancellationToken, clause.Formulas))
                return await ExecuteBlockAsync(clause.Body ?? [], context, cancellationToken);
        }
        return FlowSignal.Next;
    }

    /// <summary>Runs the body once per item: per row for <c>excelrows</c>, per claimed item for <c>queue</c>, per value otherwise. A <c>break</c>
    /// ends this loop, a <c>continue</c> starts the next item, and <c>stoptask</c> ends the whole run through its exception.</summary>
    private async Task<FlowSignal> RunLoopAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var body = command.Body ?? [];
        var variable = command.Param("variable");
        var index = command.Param("index");
        // round counts from 0, so --index holds 0 for the first item, as a decimal like every
        // number in the DSL.
        var round = 0;
        var measure = command.Bool(context, "measure");
        async Task<bool> RunOnceAsync(object? item)
        {
            if (variable is not null) context.SetVariable(variable, item);
            if (index is not null) context.SetVariable(index, (decimal)round);
            round++;
            var signal = measure
                ? await MeasuredAsync(command, context, () => ExecuteBlockAsync(body, context, cancellationToken))
                : await ExecuteBlockAsync(body, context, cancellationToken);
            // Reset after the body so that errors in the loop's own later steps point at the loop,
            // not at the body's last command.
            context.CurrentCommand = command;
            // Continue acts like Next here: only Break ends the loop, and neither signal leaves
            // it.
            return signal != FlowSignal.Break;
        }
        switch (command.Required("type").ToLowerInvariant())
        {
            case "range":
                var from = command.Number(context, "from");
                var to = command.Number(context, "to");
                var step = command.Number(context, "step", 1);
                if (step == 0) throw new DslRuntimeException("--step cannot be 0");
                // step is signed: from 5 to 1 with step -2 yields 5, 3, 1. When from is already
                // past to, no round runs.
                for (var number = from; step > 0 ? number <= to : number >= to; number += step)
                    if (!await RunOnceAsync(number)) break;
                break;
            case "list":
                if (command.Value(context, "list") is not IEnumerable enumerable) throw new DslRuntimeException("--list must be a list variable");
                // Copied first, so the body can change the list variable without breaking the
                // enumeration.
                foreach (var item in enumerable.Cast<object?>().ToList())
                    if (!await RunOnceAsync(item)) break;
                break;
            case "datatable":
                if (command.Param("table") is null) throw new DslRuntimeException("Missing required parameter --table");
                // Materialised before the loop, so changes the body makes to the table do not
                // affect which rows are visited.
                foreach (var item in DataTableValue.From(command.Value(context, "table")).ToList())
                    if (!await RunOnceAsync(item)) break;
                break;
            case "condition":
                // --check after runs a round before the condition is first checked, as a do-while loop.
                var checkAfter = CheckAfter(command);
                while (true)
                {
                    // Checked every round because a condition loop can go on forever without
                    // awaiting anything that observes cancellation.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (checkAfter && !await RunOnceAsync(null)) break;
                    if (!await _conditions.EvaluateAsync(command.Params, context, cancellationToken, command.Formulas)) break;
                    if (!checkAfter && !await RunOnceAsync(null)) break;
                }
                break;
            case "eachfile":
                foreach (var file in EnumerateEntries(command, context, files: true))
                    if (!await RunOnceAsync(FileRecord(new FileInfo(file)))) break;
                break;
            case "eachfolder":
                foreach (var folder in EnumerateEntries(command, context, files: false))
                    if (!await RunOnceAsync(FolderRecord(new DirectoryInfo(folder)))) break;
                break;
            case "excelrows":
                // The session is either an application session or a file-based one; the cast in
                // the else branch fails on any other kind.
                var sessionObject = context.GetSession<object>("excel", command.Text(context, "session"));
                var table = command.Param("sheet") is null ? null : command.Text(context, "sheet");
                var rows = sessionObject is ExcelAppSession app
                    ? app.Rows(table, command.Bool(context, "header", true))
                    : Excel.Rows(table is null ? ((ExcelSession)sessionObject).Sheet : Excel.Sheet(((ExcelSession)sessionObject).Workbook, table), command.Bool(context, "header", true));
                foreach (var row in rows)
                    if (!await RunOnceAsync(row)) break;
                break;
            case "queue":
                await RunQueueLoopAsync(command, context, cancellationToken);
                break;
            default:
                throw new DslRuntimeException($"Unknown loop type '{command.Param("type")}'");
        }
        return FlowSignal.Next;
    }

    /// <summary>Runs <paramref name="round"/> and, when the context has a performance sink, files one entry for it: its start
    /// and end, <c>unitcount</c> units at <c>humanseconds</c> each and the <c>businessunit</c>, read once the round has ended.
    /// A parameter that cannot be read files the round with one unit and no figures.</summary>
    private static async Task<FlowSignal> MeasuredAsync(CommandNode command, TaskExecutionContext context,
        Func<Task<FlowSignal>> round)
    {
        const int One = 1;
        var startedAt = DateTimeOffset.Now;
        var succeeded = false;
        try
        {
            var signal = await round();
            succeeded = true;
            return signal;
        }
        finally
        {
            // Runs in finally so a round that throws is still filed, with succeeded false, before
            // the error goes on.
            if (context.Performance is {} sink)
            {
                var finishedAt = DateTimeOffset.Now;
                context.CurrentCommand = command;
                try
                {
                    // --unitcount is truncated toward zero and held at 0 or more: 2.9 gives 2, -3
                    // gives 0; it is 1 when the parameter is missing.
                    var units = Math.Max(0, (int)command.Number(context, "unitcount", One));
                    var seconds = command.Param("humanseconds") is null ? 0d : (double)command.Number(context, "humanseconds", 0);
                    var unit = command.Param("businessunit") is null ? null : command.Text(context, "businessunit").Trim();
                    sink.Write(new PerformanceEntry(command.Line, startedAt, finishedAt, units,
                        Math.Max(0d, seconds) * units, string.IsNullOrEmpty(unit) ? null : unit, succeeded));
                }
                catch (DslRuntimeException exception)  // the round is already done: losing its record is better than losing its verdict
                {
                    context.Log(ExecutionLogLevel.Warning, "The round was recorded without its figures: " + exception.Message);
                    sink.Write(new PerformanceEntry(command.Line, startedAt, finishedAt, One, 0d, null, succeeded));
                }
            }
        }
    }

    /// <summary>Works one item at a time off a queue: claimed, the block runs with the item under <c>variable</c>, then the item
    /// is filed done or failed. A failed item does not end the loop: a business error fails it for good, any other error puts
    /// it back for another robot until its attempts run out.</summary>
    private async Task RunQueueLoopAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        if (_queues is null) throw new CommandNotSupportedException("Work queues need a connection to the Melvedex server");
        var queue = command.Text(context, "queue");
        var variable = command.Required("variable");
        var index = command.Param("index");
        var body = command.Body ?? [];
        var measure = command.Bool(context, "measure");
        var processed = 0;
        var failed = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Keeps claiming items until the queue returns none; a break from the body also ends
            // the loop after that item has been filed.
            var item = await QueueExecutor.Checked(_queues.NextAsync(queue, cancellationToken));
            if (item is null) break;
            var record = QueueExecutor.ToRecord(item);
            context.SetVariable(variable, record);
            // Counts every item taken so far, failed ones included, so the index keeps rising
            // across failures.
            if (index is not null) context.SetVariable(index, (decimal)(processed + failed));
            context.Log(ExecutionLogLevel.Info,
                $"Processing item {item.Id}{(item.Reference is null ? string.Empty : " '" + item.Reference + "'")} of queue '{queue}' (attempt {item.Attempt})");
            // Raised around the body so commands inside know their failure will be caught here and
            // not end the run.
            context.CatchDepth++;
            FlowSignal signal;
            try
            {
                signal = measure
                    ? await MeasuredAsync(command, context, () => ExecuteBlockAsync(body, context, cancellationToken))
                    : await ExecuteBlockAsync(body, context, cancellationToken);
            }
            catch (DslRuntimeException exception)
            {
                var message = context.Secrets.Redact(exception.Message);
                var recoverable = await QueueExecutor.Checked(_queues.FailAsync(item.Id,
                    $"Line {exception.Line?.ToString() ?? "?"}: {message}",
                    exception.Type != ErrorType.Business, cancellationToken: cancellationToken));
                context.CurrentCommand = command;
                context.Log(ExecutionLogLevel.Warning,
                    $"Item {item.Id} failed at line {exception.Line?.ToString() ?? "?"} ({exception.Type.ToString().ToLowerInvariant()} error): "
                    + message + (recoverable ? " (back in the queue for another try)" : string.Empty));
                failed++;
                // A failed item does not stop the loop, even when its error was raised after a
                // break signal.
                continue;
            }
            finally { context.CatchDepth--; }
            context.CurrentCommand = command;
            // If the body already filed the item itself, it is not completed a second time; only
            // items still in progress are marked done here.
            if (Equals(record["Status"], "InProgress"))
            {
                await QueueExecutor.Checked(_queues.CompleteAsync(item.Id, cancellationToken: cancellationToken));
                record["Status"] = "Completed";
            }
            if (Equals(record["Status"], "Completed")) processed++; else failed++;
            if (signal == FlowSignal.Break) break;
        }
        context.Log(ExecutionLogLevel.Info,
            $"Queue '{queue}': {processed + failed} round(s), {processed} completed, {failed} failed");
    }

    private static IEnumerable<string> EnumerateEntries(CommandNode command, TaskExecutionContext context, bool files)
    {
        var folder = command.Text(context, "folder");
        if (!Directory.Exists(folder)) throw new DslRuntimeException($"Folder not found: {folder}");
        var search = command.Bool(context, "subfolder") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        var entries = files
            ? Directory.EnumerateFiles(folder, command.Text(context, "filter", "*.*"), search)
            : Directory.EnumerateDirectories(folder, "*", search);
        // Sorted and materialised so the order is the same on every machine and the listing is
        // fixed before the body touches the folder.
        return entries.Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static Dictionary<string, object?> FileRecord(FileInfo file)
    {
        var record = ValueConverter.NewRecord();
        record["Name"] = file.Name;
        record["NameWithoutExtension"] = Path.GetFileNameWithoutExtension(file.Name);
        record["Extension"] = file.Extension;
        record["Path"] = file.FullName;
        record["Directory"] = file.DirectoryName;
        record["Size"] = (decimal)file.Length;
        record["CreatedDate"] = file.CreationTime;
        record["ModifiedDate"] = file.LastWriteTime;
        return record;
    }

    public static Dictionary<string, object?> FolderRecord(DirectoryInfo folder)
    {
        var record = ValueConverter.NewRecord();
        record["Name"] = folder.Name;
        record["Path"] = folder.FullName;
        record["Parent"] = folder.Parent?.FullName;
        // Counts only the files directly inside the folder, not those in subfolders.
        record["FileCount"] = (decimal)folder.EnumerateFiles().Count();
        record["CreatedDate"] = folder.CreationTime;
        return record;
    }

    /// <summary>Whether a condition loop checks its condition after each round (<c>--check after</c>, a do-while loop)
    /// rather than before it (<c>--check before</c>, the default).</summary>
    private static bool CheckAfter(CommandNode command)
    {
        var check = command.Param("check")?.Trim();
        if (string.IsNullOrEmpty(check) || check.Equals("before", StringComparison.OrdinalIgnoreCase)) return false;
        if (check.Equals("after", StringComparison.OrdinalIgnoreCase)) return true;
        throw new DslRuntimeException($"Unknown --check '{check}'. Use before or after");
    }

    /// <summary>Runs its block until a round ends with no error at all, at most <c>--times</c> rounds, <c>--interval</c> seconds
    /// apart. A failure worth no retry (a missing command, a non-retryable error, a business error) and a break, continue or
    /// stoptask end the retrying at once. With <c>--until</c>, a round whose condition is still false counts as failed too.</summary>
    private async Task<FlowSignal> RunRetryAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var timesText = command.Param("times");
        var times = timesText is null ? 3m : command.Number(context, "times");
        // --times must be a positive whole number: 2.5 and 0 are rejected; it defaults to 3
        // rounds.
        if (times < 1 || times != decimal.Truncate(times)) throw new DslRuntimeException($"--times must be a whole number, 1 or more (got {times})");
        var intervalText = command.Param("interval");
        var interval = intervalText is null ? 1m : command.Number(context, "interval");
        if (interval < 0) throw new DslRuntimeException("--interval cannot be negative");
        var until = command.Param("until");
        var body = command.Body ?? [];
        var attempts = (int)times;
        for (var attempt = 1; ; attempt++)
        {
            // The last round is run without the catch depth raised, so its failure is reported as
            // an uncaught error at its real place.
            var last = attempt >= attempts;
            var handling = !last;
            if (handling) context.CatchDepth++;  // the round's own failure comes back to the block; the retry reads it and tries again
            string problem;                      // what keeps the round from passing: a thrown failure, or a false --until condition
            try
            {
                var signal = await ExecuteBlockAsync(body, context, cancellationToken);
                context.CurrentCommand = command;
                // Break, Continue or a stop signal from the body ends the retrying at once and is
                // passed on.
                if (signal != FlowSignal.Next || until is null) return signal;
                if (ConditionEvaluator.EvaluateExpression(until, context)) return FlowSignal.Next;
                problem = "--until is still false: " + until;
                // Only the last round turns a false --until into an error; earlier rounds fall
                // through to another attempt.
                if (last) throw new DslRuntimeException($"The retry condition was still false after {attempts} attempt{(attempts == 1 ? string.Empty : "s")}: {until}");
            }
            catch (DslRuntimeException exception) when (!last)
            {
                // These failures would fail the same way again, so the catch depth is undone here
                // and the error passes on at once without using up the attempts.
                if (exception.Type == ErrorType.Business || !exception.Retryable || exception is CommandNotSupportedException)
                {
                    context.CatchDepth--;
                    handling = false;
                    context.CurrentCommand = command;
                    await (context.Debugger?.OnErrorAsync(exception, command, context, cancellationToken) ?? Task.CompletedTask);
                    throw;
                }
                // Only the first line of the message is kept, so multi-line errors fit in the
                // retry log line.
                problem = context.Secrets.Redact(exception.Message.Split('\n')[0]) + " (line " + (exception.Line?.ToString() ?? "?") + ")";
            }
            finally { if (handling) context.CatchDepth--; }
            context.CurrentCommand = command;
            // Unlike the automatic retry delay, this wait honours cancellation.
            await Task.Delay(TimeSpan.FromSeconds((double)interval), cancellationToken);
            context.Log(ExecutionLogLevel.Warning, $"Attempt {attempt + 1} of {attempts} after: {problem}");
        }
    }

    /// <summary>Commands whose <c>--onerror</c> is not the continue-on-error option: flow blocks, the task error handler and <c>throw</c>.</summary>
    private static readonly HashSet<string> WithoutErrorOption =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "step", "if", "loop", "try", "switch", "retry", "onerror", "break", "continue", "throw"
        };

    /// <summary>
    /// Declared alongside the other command sets but not read anywhere.
    /// </summary>
    private static readonly HashSet<string> AutoRetryCommands =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "capture", "desktop", "image", "sap", "mouse", "sendkeys", "browser", "window", "excel", "csv", "pdf", "file", "folder", "zip", "xml", "json"
        };

    /// <summary>Runs a command under <c>--onerror continue</c>: a failure is logged, filed under <c>--errorto</c> when one is
    /// named, and the run goes on; a success clears <c>--errorto</c>.</summary>
    private async Task<FlowSignal> ContinueOnErrorAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // A blank --errorto counts as none, so the failure is not filed anywhere.
        var errorTo = command.Param("errorto")?.Trim();
        if (string.IsNullOrEmpty(errorTo)) errorTo = null;
        context.CatchDepth++;
        try
        {
            // Goes straight to the core so the --onerror policy is not checked a second time.
            var signal = await ExecuteCommandCoreAsync(command, context, cancellationToken);
            // Cleared on success, so a variable left over from an earlier failure does not survive
            // into a later run of the same command.
            if (errorTo is not null) context.SetVariable(errorTo, null);
            return signal;
        }
        catch (DslRuntimeException exception)
        {
            context.CurrentCommand = command;
            var message = context.Secrets.Redact(exception.Message);
            context.Log(ExecutionLogLevel.Warning, $"Line {exception.Line?.ToString() ?? command.Line?.ToString() ?? "?"} ({command.Type}) failed and the task goes on (--onerror:continue): {message}");
            if (errorTo is not null) context.SetVariable(errorTo, ErrorRecord(exception, message));
            return FlowSignal.Next;
        }
        finally { context.CatchDepth--; }
    }
}

/*
 * Runs one task execution at a time on a background task and reports it over an agent channel.
 * TryStart parses the payload into an immutable request, then claims the single slot under _gate
 * and starts RunAsync, which builds a TaskExecutionContext, runs the engine, flushes the per-run
 * reporters and emits the completion event. When the run ends, it moves into a bounded recent
 * list. While a run is active, _context and _progress describe it, and the pause, resume, debug,
 * immediate-run and cancel calls locate it through _context under the same lock. Changed is raised
 * after state changes, also from background threads, so listeners re-read Current, Progress and
 * Recent.
 */
using System.Linq;
using System.Text.Json;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;
using Microsoft.Extensions.Logging;

namespace Galnenex.Agent.Hosting;

public sealed class ExecutionHost(ExecutionEngine engine, AgentActivityLog activity, ILogger<ExecutionHost> logger)
{
    /// <summary>
    /// Caps the recent list: inserting a 21st entry drops the oldest one.
    /// </summary>
    private const int MaxRecent = 20;
    /// <summary>
    /// Guards Current, _context, _recent, _cancellation, _stopReason and _running, which are read
    /// and written from the caller's thread and the run's thread.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<FinishedExecution> _recent = new();
    /// <summary>
    /// Created for each run in TryStart and disposed, then cleared, at the end of RunAsync.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Task of the active run, kept so CancelAllAsync can wait for it to finish.
    /// </summary>
    private Task _running = Task.CompletedTask;
    /// <summary>
    /// Set only once RunAsync has built the context, so just after TryStart, Current is already set
    /// while this is still null and pause or debug requests return false.
    /// </summary>
    private TaskExecutionContext? _context;

    /// <summary>
    /// Replaced as a whole with record copies rather than mutated, and written without the lock by
    /// engine and pause callbacks, so readers always see one consistent snapshot.
    /// </summary>
    private volatile ExecutionProgress? _progress;

    /// <summary>
    /// Set only by CancelAllAsync; it changes the finished message only when the run ends as
    /// Cancelled.
    /// </summary>
    private string? _stopReason;

    public RunningExecution? Current { get; private set; }

    public ExecutionProgress? Progress => _progress;

    public IReadOnlyList<FinishedExecution> Recent
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy so callers can enumerate it while a finishing run inserts into
                // the list.
                return [.. _recent];
            }
        }
    }

    public string? AgentName { get; set; }

    public event Action? Changed;

    /// <summary>
    /// Returns false when the payload cannot be parsed or a run is already active; parsing happens
    /// before taking the lock so a bad payload never claims the slot.
    /// </summary>
    public bool TryStart(JsonElement payload, IAgentChannel channel)
    {
        ExecutionRequest request;

        try
        {
            request = ExecutionRequest.Parse(payload);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException)
        {
            logger.LogWarning(exception, "Rejected an invalid task:execute payload");
            return false;
        }

        CancellationToken token;
        lock (_gate)
        {
            // Only one run may be active; a second start is refused, not queued.
            if (Current != null) return false;

            Current = new RunningExecution(request.ExecutionId, request.TaskName, DateTimeOffset.Now);
            _cancellation = new CancellationTokenSource();
            _stopReason = null;
            token = _cancellation.Token;
            // Current, the token and the running task are set under one lock, so Cancel and
            // CancelAllAsync never see a run without its token source.
            _running = Task.Run(() => RunAsync(request, channel, token));
        }

        // Raised outside the lock so handlers that read Recent or Current cannot deadlock on
        // _gate.
        Changed?.Invoke();
        return true;
    }

    private sealed record DebugOptions(IReadOnlyList<string> Breakpoints, bool PauseOnError);

    private sealed record ExecutionRequest(
        string ExecutionId,
        string TaskName,
        IReadOnlyList<CommandNode> Commands,
        IReadOnlyDictionary<string, object?> Inputs,
        IReadOnlyList<ResolvedTask> Tasks,
        DebugOptions? Debug,
        HealingOptions Healing,
        bool ImplicitErrorVariable,
        IReadOnlyList<GlobalValue> Globals,
        IReadOnlyDictionary<string, byte[]> Pictures)
    {
        /// <summary>
        /// variableSyntax defaults to 1 when missing or not a number. Below 2, command trees are
        /// upgraded; below 3, ImplicitErrorVariable is on. For example, version 2 skips the upgrade
        /// but keeps the implicit error variable, and version 3 does neither.
        /// </summary>
        public static ExecutionRequest Parse(JsonElement payload)
        {
            var syntaxVersion = payload.TryGetProperty("variableSyntax", out var syntax) && syntax.ValueKind == JsonValueKind.Number
                ? syntax.GetInt32()
                : 1;
            var enclosed = syntaxVersion >= 2;

            // Used for the main commands and for every task's commands, so one request applies the
            // same syntax upgrade rule throughout.
            IReadOnlyList<CommandNode> Parse(JsonElement element)
            {
                var commands = CommandTree.Parse(element.GetRawText());
                if (!enclosed) VariableSyntax.UpgradeTree(commands);
                return commands;
            }

            // A null name becomes empty, and a missing or unreadable healingMode leaves the task's
            // mode null.
            ResolvedTask ParseTask(JsonElement task) => new(
                task.GetProperty("name").GetString() ?? string.Empty,
                Parse(task.GetProperty("commands")),
                task.TryGetProperty("healingMode", out var taskMode) ? ParseMode(taskMode) : null);

            // A missing property read with GetProperty throws KeyNotFoundException, a null
            // executionId throws InvalidOperationException, bad base64 throws FormatException, and
            // duplicate image ids (compared case-insensitively) throw ArgumentException; TryStart
            // turns each into a rejected payload. In debug options, null breakpoint ids are
            // dropped and pauseOnError is true unless it is literally false.
            return new ExecutionRequest(
                ExecutionId: payload.GetProperty("executionId").GetString()
                             ?? throw new InvalidOperationException("executionId is missing"),
                TaskName: payload.GetProperty("taskName").GetString() ?? string.Empty,
                Commands: Parse(payload.GetProperty("commands")),
                Inputs: payload.TryGetProperty("inputs", out var inputs)
                    ? JsonValues.RecordFromJson(inputs)
                    : new Dictionary<string, object?>(),
                Tasks: payload.TryGetProperty("tasks", out var tasks)
                    ? tasks.EnumerateArray().Select(ParseTask).ToList()
                    : [],
                Debug: payload.TryGetProperty("debug", out var debug) && debug.ValueKind == JsonValueKind.Object
                    ? new DebugOptions(
                        debug.TryGetProperty("breakpoints", out var breakpoints)
                            ? breakpoints.EnumerateArray().Select(id => id.GetString()).OfType<string>().ToList()
                            : [],
                        !debug.TryGetProperty("pauseOnError", out var pauseOnError) || pauseOnError.ValueKind != JsonValueKind.False)
                    : null,
                Healing: payload.TryGetProperty("healing", out var healing) && healing.ValueKind == JsonValueKind.Object
                    ? ParseHealing(healing)
                    : HealingOptions.Default,
                ImplicitErrorVariable: syntaxVersion < 3,
                Globals: payload.TryGetProperty("globals", out var globals) && globals.ValueKind == JsonValueKind.Array
                    ? globals.EnumerateArray()
                        .Select(global => new GlobalValue(
                            global.GetProperty("name").GetString() ?? string.Empty,
                            global.GetProperty("type").GetString() ?? "string",
                            global.GetProperty("value").GetString() ?? string.Empty))
                        .ToList()
                    : [],
                Pictures: payload.TryGetProperty("images", out var images) && images.ValueKind == JsonValueKind.Array
                    ? images.EnumerateArray().ToDictionary(
                        image => image.GetProperty("id").GetString() ?? string.Empty,
                        image => Convert.FromBase64String(image.GetProperty("data").GetString() ?? string.Empty),
                        StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, byte[]>());
        }

        /// <summary>
        /// Missing fields fall back to defaults, so an empty object gives Auto mode, the default
        /// threshold and protected risky clicks.
        /// </summary>
        private static HealingOptions ParseHealing(JsonElement healing)
        {
            var enabled = !healing.TryGetProperty("enabled", out var enabledElement) || enabledElement.ValueKind != JsonValueKind.False;
            // An explicit, readable mode wins; otherwise the enabled flag picks Auto or Off, and
            // enabled defaults to true.
            var mode = (healing.TryGetProperty("mode", out var modeElement) ? ParseMode(modeElement) : null)
                       ?? (enabled ? HealingMode.Auto : HealingMode.Off);
            // The threshold arrives as a percentage: 85 becomes 0.85, and 150 or -5 are clamped to
            // 1 or 0.
            var threshold = healing.TryGetProperty("threshold", out var thresholdElement) && thresholdElement.ValueKind == JsonValueKind.Number
                ? Math.Clamp(thresholdElement.GetDouble() / 100.0, 0, 1)
                : HealingOptions.Default.Threshold;
            var protectRiskyClicks = !healing.TryGetProperty("protectRiskyClicks", out var protectElement) || protectElement.ValueKind != JsonValueKind.False;

            return new HealingOptions(mode, threshold, protectRiskyClicks);
        }

        /// <summary>
        /// Matches names case-insensitively; a non-string value or an unknown name gives null so
        /// callers fall back.
        /// </summary>
        private static HealingMode? ParseMode(JsonElement mode) =>
            mode.ValueKind == JsonValueKind.String && Enum.TryParse<HealingMode>(mode.GetString(), true, out var parsed)
                ? parsed
                : null;
    }

    /// <summary>
    /// Creates the debugger for a run the IDE debugs. Its pauses and resumes
    /// are reported back and mirrored in the progress.
    /// </summary>
    private ExecutionDebugger CreateDebugger(DebugOptions options, DebugStateReporter states) => new(
        options.Breakpoints, options.PauseOnError)
    {
        Paused = pause =>
        {
            // Reports the pause on the channel first, then marks the progress as paused.
            states.Paused(pause);
            // Read once into a local so the null check and the copy use the same snapshot, since
            // the run may clear _progress concurrently.
            var progress = _progress;
            if (progress != null) _progress = progress with { IsPaused = true };
            Changed?.Invoke();
        },
        Resumed = () =>
        {
            states.Resumed();
            var progress = _progress;
            if (progress != null) _progress = progress with { IsPaused = false };
            Changed?.Invoke();
        },
    };

    /// <summary>
    /// Mirrors pauses and resumes of the run in its progress and reports
    /// them over the channel, one after another.
    /// </summary>
    private void WatchPauses(ExecutionControl control, string executionId, IAgentChannel channel)
    {
        // Each report is chained after the previous one, so pause and resume events reach the
        // channel in the order they happened even if an emit is slow.
        var reports = Task.CompletedTask;
        var gate = new object();
        control.Changed += (paused, message) =>
        {
            var progress = _progress;
            // The id check keeps a late event from changing the progress of a newer run.
            if (progress != null && progress.ExecutionId == executionId)
                _progress = progress with { IsPaused = paused, PauseMessage = paused ? message : null };

            Changed?.Invoke();
            // Handlers may fire on different threads; the lock keeps two of them from chaining
            // onto the same task and losing a report.
            lock (gate)
                reports = reports.ContinueWith(
                    _ => channel.EmitAsync(AgentEvents.Paused, new { executionId, paused, message }), TaskScheduler.Default).Unwrap();
        };
    }

    /// <summary>
    /// Local requests pass no execution id, so they act on whatever run is active.
    /// </summary>
    public bool Pause() => SetPaused(null, true, "by the user on the agent");

    public bool Resume() => SetPaused(null, false, "by the user on the agent");

    /// <summary>
    /// Works only when the payload's execution id matches the active run and that run has a
    /// debugger; what happens when the debugger is not paused is left to the debugger.
    /// </summary>
    public async Task<ImmediateRunResult> RunWhilePausedAsync(JsonElement payload)
    {
        ExecutionDebugger? debugger;
        lock (_gate)
            debugger = Current?.ExecutionId == payload.GetProperty("executionId").GetString() ? _context?.Debugger : null;

        if (debugger == null) return new ImmediateRunResult(false, "The run is not being debugged on this agent", 0);

        IReadOnlyList<CommandNode> commands;
        try
        {
            // Only the commands are parsed here; unlike a start request, no variable syntax
            // upgrade is applied.
            commands = CommandTree.Parse(payload.GetProperty("run").GetProperty("commands").GetRawText());
        }
        catch (JsonException exception)
        {
            return new ImmediateRunResult(false, $"The commands cannot be read: {exception.Message}", 0);
        }

        return await debugger.RunWhilePausedAsync(commands);
    }

    /// <summary>
    /// Acts on a remote pause or resume of the run named by the payload's
    /// execution ID.
    /// </summary>
    public bool SetPausedFromServer(JsonElement payload, bool paused)
    {
        // A missing or null executionId rejects the request without touching the run.
        string? executionId = null;
        if (payload.TryGetProperty("executionId", out var id))
            executionId = id.GetString();
        if (executionId == null)
            return false;

        string? by = null;
        if (payload.TryGetProperty("by", out var who) && who.ValueKind == JsonValueKind.String)
            by = who.GetString();

        string? message = null;
        if (payload.TryGetProperty("message", out var note) && note.ValueKind == JsonValueKind.String)
            message = note.GetString();

        // The log suffix is "from the server" when no sender is given, or "by ops" when by is
        // "ops".
        return SetPaused(executionId, paused, by == null ? "from the server" : "by " + by, message);
    }

    /// <summary>
    /// A null id targets the active run; a non-null id must match Current, otherwise nothing
    /// happens.
    /// </summary>
    private bool SetPaused(string? executionId, bool paused, string by, string? message = null)
    {
        TaskExecutionContext? context;
        lock (_gate)
            context = executionId == null ? _context : Current?.ExecutionId == executionId ? _context : null;

        if (context == null) return false;

        // A local resume first continues a debugger that is paused.
        if (!paused && executionId == null)
        {
            var debugger = context.Debugger;
            // If the debugger refuses to continue, the request falls through to the run's own
            // control.
            if (debugger is { IsPaused: true } && debugger.Apply(DebugAction.Continue))
            {
                context.Log(ExecutionLogLevel.Warning, "Debugger continued by the user on the agent");
                return true;
            }
        }

        // A run debugged from an IDE is not paused or resumed remotely.
        if (executionId != null && context.Debugger != null)
            return false;

        // A false result, meaning the control did not act, returns false without logging.
        var acted = paused ? context.Control.Pause(message) : context.Control.Resume();
        if (!acted) return false;
        // Logs lines such as "Paused by ops: maintenance" or "Resumed by the user on the agent".
        context.Log(ExecutionLogLevel.Warning, (paused ? "Paused" : "Resumed") + " " + by + (message == null ? string.Empty : ": " + message));
        return true;
    }

    /// <summary>
    /// Breakpoints, when given as an array, replace the debugger's set before any action is
    /// applied. A missing or null action still returns true, and an unknown action name returns
    /// false.
    /// </summary>
    public bool Debug(JsonElement payload)
    {
        var executionId = payload.GetProperty("executionId").GetString();
        TaskExecutionContext? context;
        lock (_gate)
            context = Current?.ExecutionId == executionId ? _context : null;

        var debugger = context?.Debugger;
        if (debugger == null) return false;

        if (payload.TryGetProperty("breakpoints", out var breakpoints) && breakpoints.ValueKind == JsonValueKind.Array)
            debugger.SetBreakpoints(breakpoints.EnumerateArray().Select(id => id.GetString()).OfType<string>());

        if (!payload.TryGetProperty("action", out var action) || action.GetString() is not { } name)
            return true;

        return Enum.TryParse<DebugAction>(name, true, out var parsed)
               && debugger.Apply(parsed);
    }

    /// <summary>
    /// Only signals the token; the run winds down on its own thread, and Current is cleared later
    /// by RunAsync.
    /// </summary>
    public bool Cancel(string executionId)
    {
        lock (_gate)
        {
            if (Current?.ExecutionId != executionId) return false;
            _cancellation?.Cancel();
            return true;
        }
    }

    /// <summary>
    /// Returns at once when nothing runs; otherwise it records the reason for the finished message,
    /// cancels, and waits until the run has fully finished.
    /// </summary>
    public async Task CancelAllAsync(string reason)
    {
        Task running;
        lock (_gate)
        {
            if (Current == null) return;
            activity.Add(ExecutionLogLevel.Warning, $"Stopping '{Current.TaskName}': {reason}");
            _stopReason = reason;
            _cancellation?.Cancel();
            running = _running;
        }

        // Awaited outside the lock because RunAsync takes _gate when it finishes; waiting inside
        // would deadlock.
        await running;
    }

    /// <summary>
    /// Everything from building the context to the engine run sits inside one try, so every crash
    /// still produces a Failed result, a completion event and cleared state.
    /// </summary>
    private async Task RunAsync(ExecutionRequest request, IAgentChannel channel, CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.Now;
        activity.Add(ExecutionLogLevel.Info, $"Running '{request.TaskName}' (execution {request.ExecutionId})");
        await channel.EmitAsync(AgentEvents.Status, new { executionId = request.ExecutionId, status = "Running" });

        // Per-run reporters bound to this execution id; each is completed after the run.
        var sink = new StreamingLogSink(channel, request.ExecutionId, activity);
        var performanceSink = new StreamingPerformanceSink(channel, request.ExecutionId);
        var healingReporter = new HealingReporter(channel, request.ExecutionId);
        var elementHealthReporter = new ElementHealthReporter(channel, request.ExecutionId);
        var debugState = new DebugStateReporter(channel, request.ExecutionId);

        ExecutionResult result;
        try
        {
            // The main task is added to the resolvable tasks under its own name, next to the
            // request's task list, for the duration of the run.
            using (ExecutionScopeTaskResolver.Use(request.Tasks.Append(new ResolvedTask(request.TaskName, request.Commands))))
            {
            ExecutionScope.ExecutionId = request.ExecutionId;

            // Clamped so total is never 0; a command list with no countable lines gives a total of
            // 1.
            var total = Math.Max(1, CommandDescriber.CountLines(request.Commands));
            _progress = new ExecutionProgress(request.ExecutionId, request.TaskName, startedAt, 0, total, "Starting…", false);

            var context = new TaskExecutionContext(sink, request.Inputs)
            {
                CommandStarting = command =>
                {
                    // Keeps the previous line when a command carries none.
                    var progress = _progress;
                    if (progress != null)
                        _progress = progress with { Line = command.Line ?? progress.Line, Command = CommandDescriber.Describe(command) };
                },
                Debugger = request.Debug != null ? CreateDebugger(request.Debug, debugState) : null,
                Performance = performanceSink,
                Healing = request.Healing,
                HealingSink = healingReporter,
                ElementHealth = elementHealthReporter,
                TaskName = request.TaskName,
                ExecutionId = request.ExecutionId,
                AgentName = AgentName ?? Environment.MachineName,
                ImplicitErrorVariable = request.ImplicitErrorVariable,
                Pictures = request.Pictures,
                Globals = GlobalValues.Build(request.Globals, warning =>
                    sink.Write(new ExecutionLogEntry(DateTimeOffset.Now, ExecutionLogLevel.Warning, warning))),
            };
            // Assigned after construction because the runner captures the context itself.
            if (context.Debugger != null)
            {
                context.Debugger.Runner = async (commands, token) =>
                    await engine.ExecuteBlockAsync(commands, context, token);
            }
            if (request.Debug != null)
                activity.Add(ExecutionLogLevel.Info, $"Debugging '{request.TaskName}': the IDE controls the run");

            // Subscribed before the engine starts so the first pause is already reported.
            WatchPauses(context.Control, request.ExecutionId, channel);

            // Only from here can pause, resume and debug requests find the run.
            lock (_gate)
                _context = context;

            result = await engine.RunAsync(request.Commands, context, cancellationToken);
            }
        }
        catch (Exception exception)
        {
            // Any exception becomes a Failed result with no outputs and an "Agent error" message,
            // which is reported like a normal failure.
            logger.LogError(exception, "Execution {ExecutionId} crashed", request.ExecutionId);
            result = new ExecutionResult(
                ExecutionStatus.Failed,
                new Dictionary<string, object?>(),
                new ExecutionError($"Agent error: {exception.Message}", null, null, DateTimeOffset.Now, null));
        }

        // Awaited one by one before the completion event, so streamed logs and reports are sent
        // ahead of it.
        await sink.CompleteAsync();
        await performanceSink.CompleteAsync();
        await healingReporter.CompleteAsync();
        await elementHealthReporter.CompleteAsync();
        await debugState.CompleteAsync();

        var error = result.Error;

        // Outputs are sent only for Completed runs; on error, the snapshot's variables go in
        // screen and its JPEG capture, if any, goes in image as base64.
        var reported = await channel.EmitAsync(AgentEvents.Complete, new
        {
            executionId = request.ExecutionId,
            status = result.Status.ToString(),
            outputs = result.Status == ExecutionStatus.Completed ? JsonValues.ToJson(result.Outputs) : null,
            error = error == null
                ? null
                : new
                {
                    message = error.Message,
                    commandLine = error.CommandLine,
                    commandType = error.CommandType,
                    errorType = error.Type.ToString(),
                    screen = error.Snapshot is { Variables: var variables }
                        ? JsonValues.ToJson(variables)
                        : null,
                    image = error.Snapshot?.Screen is { } screen
                        ? new
                        {
                            format = "image/jpeg",
                            width = screen.Width,
                            height = screen.Height,
                            data = Convert.ToBase64String(screen.Jpeg),
                        }
                        : null,
                },
        });

        // A failed report is only logged; the run is still finished and recorded locally.
        if (!reported)
            logger.LogWarning("Could not report the result of execution {ExecutionId}", request.ExecutionId);

        string? stopReason;
        lock (_gate)
            stopReason = _stopReason;

        // After CancelAllAsync("the agent is shutting down") a cancelled run shows "Stopped
        // because the agent is shutting down"; a plain Cancel leaves no reason, so the error
        // message is used.
        var message = result.Status == ExecutionStatus.Cancelled && stopReason != null
            ? $"Stopped because {stopReason}"
            : error?.Message;

        var finished = new FinishedExecution(request.ExecutionId, request.TaskName, startedAt, DateTimeOffset.Now - startedAt, result.Status, message);
        activity.Add(result.Status == ExecutionStatus.Completed ? ExecutionLogLevel.Info : ExecutionLogLevel.Warning,
            $"'{request.TaskName}' {result.Status.ToString().ToLowerInvariant()}{(error == null ? string.Empty : $": {error.Message}")}");

        // All run state is reset in one locked step, so TryStart accepts a new run only after this
        // point.
        lock (_gate)
        {
            // Newest first; together with MaxRecent, the list keeps the 20 latest runs.
            _recent.Insert(0, finished);
            if (_recent.Count > MaxRecent) _recent.RemoveAt(_recent.Count - 1);

            Current = null;
            _context = null;
            _progress = null;
            _stopReason = null;
            _cancellation?.Dispose();
            _cancellation = null;
        }

        // Raised after the lock is released so listeners see the finished run in Recent and no
        // Current.
        Changed?.Invoke();
    }
}

using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// What the task control commands share — the target task, its message, and controlling another
/// task through the server.
/// </summary>
internal static class TaskControl
{
    /// <summary>
    /// Who is being controlled — null is the task running the workflow, which is the default every
    /// one of these commands starts from.
    /// </summary>
    public static string? TargetTask(CommandNode command, TaskExecutionContext context)
    {
        if (command.Param("name") == null)
        {
            return null;
        }

        string name = command.Text(context, "name").Trim();

        // A blank --name counts as no name, so the command acts on the running task.
        if (name.Length <= 0)
        {
            return null;
        }

        return name;
    }

    /// <summary>
    /// Controls another task through the server — refused where there is no connection to it. A
    /// failure of the client is reported with its own message; the number of runs affected is the
    /// output.
    /// </summary>
    public static async Task ControlOtherAsync(ITaskControlClient? client, TaskControlAction action, string task, string? message, CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        if (client == null)
        {
            // Controlling another task is refused when no server client was given, before anything
            // is sent.
            throw new CommandNotSupportedException(command.Type + " --name needs a connection to the Melvedex server");
        }

        int affected;

        try
        {
            affected = await client.ControlAsync(action, task, message, cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            throw new DslRuntimeException(ex.Message, ex);
        }

        var (verb, pastTense) = action switch
        {
            TaskControlAction.Stop => (Action: "stop", "Stopped"),
            TaskControlAction.Pause => (Action: "pause", "Paused"),
            _ => (Action: "resume", "Resumed"),
        };
        // Zero runs is logged without failing: "No run of task 'x' to pause". Otherwise the count
        // is given, as in "Stopped 1 run" or "Stopped 2 runs".
        context.Log(ExecutionLogLevel.Info, ((affected != 0) ? $"{pastTense} {affected} run{((affected == 1) ? string.Empty : "s")} of task '{task}'" : "No run of task '" + task + "' to " + verb));
        // The count is turned into a decimal, because workflow numbers are decimals.
        Web.SetOutput(command, context, (decimal)affected, false);
    }

    /// <summary>
    /// The message that goes with a control command, or null when there is none or it is blank.
    /// </summary>
    public static string? Message(CommandNode command, TaskExecutionContext context)
    {
        if (command.Param("message") == null)
        {
            return null;
        }

        string message = command.Text(context, "message").Trim();

        if (message.Length <= 0)
        {
            return null;
        }

        return message;
    }
}

/// <summary>
/// <c>stoptask</c> stops the running workflow, for this run (<c>--scope run</c>, the default) or
/// for the task (<c>--scope task</c>). With <c>--name</c> it stops the runs of that task instead.
/// </summary>
public sealed class StopTaskExecutor : ICommandExecutor
{
    private ITaskControlClient? _client;

    public StopTaskExecutor(ITaskControlClient? client = null)
    {
        _client = client;
    }

    public string CommandType => "stoptask";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        string? message = TaskControl.Message(command, context);
        string? target = TaskControl.TargetTask(command, context);

        if (target != null)
        {
            await TaskControl.ControlOtherAsync(_client, TaskControlAction.Stop, target, message, command, context, cancellationToken);
            return;
        }

        // The scope is checked only when no --name is given; it is ignored for another task.
        string scope = ((command.Param("scope") == null) ? "run" : command.Text(context, "scope").Trim().ToLowerInvariant());

        if (!(scope == "run") && !(scope == "task"))
        {
            throw new DslRuntimeException("Unknown --scope '" + scope + "'. Use run or task");
        }

        // The stop is raised as an exception so that it unwinds the workflow; true means only this
        // run is stopped.
        throw new StopTaskException(message, scope == "run");
    }
}

/// <summary>
/// <c>pausetask</c> pauses the running workflow until it is resumed, or, with <c>--timeout</c> in
/// seconds, at most that long before it resumes itself. With <c>--name</c> it pauses the runs of
/// that task instead.
/// </summary>
public sealed class PauseTaskExecutor : ICommandExecutor
{
    private ITaskControlClient? _client;

    public PauseTaskExecutor(ITaskControlClient? client = null)
    {
        _client = client;
    }

    public string CommandType => "pausetask";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        string? message = TaskControl.Message(command, context);
        string? target = TaskControl.TargetTask(command, context);

        if (target != null)
        {
            await TaskControl.ControlOtherAsync(_client, TaskControlAction.Pause, target, message, command, context, cancellationToken);
            return;
        }

        // No --timeout, or 0, means waiting with no limit.
        decimal timeoutSeconds = ((command.Param("timeout") != null) ? command.Number(context, "timeout", decimal.Zero) : decimal.Zero);

        if (timeoutSeconds < decimal.Zero)
        {
            throw new DslRuntimeException("--timeout cannot be negative");
        }

        // The message is redacted before it is logged, since it may contain a secret.
        context.Log(ExecutionLogLevel.Warning, (message == null) ? "Paused by the task: waiting to be resumed" : "Paused by the task: " + context.Secrets.Redact(message));

        // When Pause returns false, this command neither waits nor logs a resume.
        if (!context.Control.Pause(message))
        {
            return;
        }

        if (timeoutSeconds == decimal.Zero)
        {
            await context.Control.WaitIfPausedAsync(cancellationToken);
        }
        else
        {
            using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds((double)timeoutSeconds));

            try
            {
                await context.Control.WaitIfPausedAsync(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Resume returns false when someone else resumed the task just as the timeout ran
                // out; then no timeout resume is logged.
                if (context.Control.Resume())
                {
                    context.Log(ExecutionLogLevel.Info, $"Resumed after {timeoutSeconds:0.##} s (--timeout)");
                }

                return;
            }
        }

        context.Log(ExecutionLogLevel.Info, "Resumed");
    }
}

/// <summary>
/// <c>resumetask</c> resumes the runs of the task named by <c>--name</c> through the server; the
/// number of runs resumed is the output, 0 when there was none to resume.
/// </summary>
public sealed class ResumeTaskExecutor : ICommandExecutor
{
    private ITaskControlClient? _client;

    public ResumeTaskExecutor(ITaskControlClient? client = null)
    {
        _client = client;
    }

    public string CommandType => "resumetask";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // Resuming is done only through the server, because a paused workflow cannot run a command
        // to resume itself.
        return TaskControl.ControlOtherAsync(_client, TaskControlAction.Resume, TaskControl.TargetTask(command, context) ?? throw new DslRuntimeException("--name is required: the task to resume"), null, command, context, cancellationToken);
    }
}

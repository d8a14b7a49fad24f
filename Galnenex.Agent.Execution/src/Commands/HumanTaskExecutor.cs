/*
 * Runs the humantask command against an IHumanTaskClient: ask creates an Inbox task and blocks
 * until it is finished, create returns only the new id, wait blocks on an existing id, get reads
 * the current state and cancel withdraws a task. Every server reply passes through
 * QueueExecutor.Checked before it is used. Waiting is a polling loop that also holds while the run
 * is paused. A finished task becomes a record with one entry per form field plus fixed outcome and
 * status entries.
 */
using System.Globalization;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// Runs «humantask»: puts the task in the Inbox and waits for a person.
/// </summary>
public sealed class HumanTaskExecutor : ICommandExecutor
{
    /// <summary>
    /// Null when the executor was built without a client; every action then fails.
    /// </summary>
    private readonly IHumanTaskClient? tasks;

    /// <summary>
    /// Polls every three seconds unless PollInterval is set in an object initializer.
    /// </summary>
    public HumanTaskExecutor(IHumanTaskClient? client = null) { tasks = client; PollInterval = TimeSpan.FromSeconds(3); }

    public TimeSpan PollInterval { get; init; }

    public string CommandType => "humantask";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // The client is checked before the action is read, so even an unknown action reports the
        // missing connection first.
        var client = tasks ?? throw new CommandNotSupportedException("humantask needs a connection to the Melvedex server (the Inbox is in the web app)");
        var action = command.Required("action").ToLowerInvariant();

        switch (action)
        {
            case "ask":
                {
                    var timeout = Minutes(command, context);
                    // cancelWithRun is true here but false for create, so only a task made by
                    // create is asked to outlive the run.
                    var created = await QueueExecutor.Checked(client.CreateAsync(Request(command, context, timeout, cancelWithRun: true), cancellationToken));
                    context.Log(ExecutionLogLevel.Warning, $"Waiting for a person: '{created.Title}' is in the Inbox (task {created.Id})");
                    var asked = await WaitAsync(client, created, timeout, context, cancellationToken);
                    // expires:true picks the message saying the task expired, since ask created it
                    // with this same timeout.
                    command.SetOutput(context, Finished(asked, timeout, expires: true));
                    break;
                }
            case "create":
                {
                    var created = await QueueExecutor.Checked(client.CreateAsync(Request(command, context, Minutes(command, context), cancelWithRun: false), cancellationToken));
                    context.Log(ExecutionLogLevel.Warning, $"'{created.Title}' is in the Inbox (task {created.Id})");
                    // The id is output as a decimal, the number type Number returns, so it can be
                    // passed back as --id.
                    command.SetOutput(context, (decimal)created.Id);
                    break;
                }
            case "wait":
                {
                    var timeout = Minutes(command, context);
                    var first = await QueueExecutor.Checked(client.GetAsync(Id(command, context), cancellationToken));
                    // A task that is no longer open skips the log and the polling loop.
                    if (first.Status == "Open") context.Log(ExecutionLogLevel.Warning, $"Waiting for a person: '{first.Title}' (task {first.Id})");
                    var waited = await WaitAsync(client, first, timeout, context, cancellationToken);
                    command.SetOutput(context, Finished(waited, timeout, expires: false));
                    break;
                }
            case "get":
                {
                    var task = await QueueExecutor.Checked(client.GetAsync(Id(command, context), cancellationToken));
                    command.SetOutput(context, ToRecord(task));
                    break;
                }
            case "cancel":
                {
                    var task = await QueueExecutor.Checked(client.CancelAsync(Id(command, context), cancellationToken));
                    // Cancelling a task that is already finished only logs its status; no error is
                    // raised.
                    context.Log(ExecutionLogLevel.Warning, task.Status == "Cancelled"
                        ? $"'{task.Title}' was taken out of the Inbox"
                        : $"'{task.Title}' is {task.Status.ToLowerInvariant()} already");
                    break;
                }
            default:
                throw new DslRuntimeException($"Unknown humantask action '{command.Param("action")}'. Use ask, create, wait, get or cancel");
        }
    }

    private async Task<HumanTaskState?> WaitAsync(IHumanTaskClient tasks, HumanTaskState task, double timeoutMinutes, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // A timeout of zero means no deadline.
        var deadline = timeoutMinutes > 0 ? DateTimeOffset.UtcNow.AddMinutes(timeoutMinutes) : DateTimeOffset.MaxValue;
        while (task.Status == "Open")
        {
            // The deadline is checked before each sleep; null tells Finished that time ran out.
            if (DateTimeOffset.UtcNow >= deadline) return null;
            await Task.Delay(PollInterval, cancellationToken);
            // A paused run holds here before the next poll.
            await context.Control.WaitIfPausedAsync(cancellationToken);
            task = await QueueExecutor.Checked(tasks.GetAsync(task.Id, cancellationToken));
        }
        return task;
    }

    private static Dictionary<string, object?> Finished(HumanTaskState? task, double timeoutMinutes, bool expires)
    {
        if (task is null)
            throw new DslRuntimeException(expires
                ? $"No one completed the human task within {timeoutMinutes.ToString("0.###", CultureInfo.InvariantCulture)} minutes; it expired"
                : $"No one completed the human task within {timeoutMinutes.ToString("0.###", CultureInfo.InvariantCulture)} minutes (it stays in the Inbox)");
        // Completed gives the record, Expired throws, and any other non-open status is reported as
        // cancelled.
        return task.Status switch
        {
            "Completed" => ToRecord(task),
            "Expired" => throw new DslRuntimeException($"The human task '{task.Title}' expired before anyone completed it"),
            _ => throw new DslRuntimeException($"The human task '{task.Title}' was cancelled"),
        };
    }

    public static Dictionary<string, object?> ToRecord(HumanTaskState task)
    {
        var record = ValueConverter.NewRecord();
        // One entry per declared field; a field absent from Values, or a null Values, leaves null.
        foreach (var field in task.Fields)
        {
            object? value = null;
            task.Values?.TryGetValue(field.Name, out value);
            // A date field holding text in yyyy-MM-dd form becomes a DateTime; text in any other
            // form is kept as it is.
            record[field.Name] = field.Type == "date" && value is string iso && DateTime.TryParseExact(
                iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : value;
        }
        // Fixed keys are written after the fields, so a field with one of these names is replaced.
        record["Outcome"] = task.Outcome;
        record["CompletedBy"] = task.CompletedBy;
        // Null while the task has no completion time.
        record["CompletedAt"] = task.CompletedAt?.LocalDateTime;
        record["TaskId"] = (decimal)task.Id;
        record["TaskStatus"] = task.Status;
        return record;
    }

    /// <summary>
    /// Title and fields are required through Text; values are sent only when the parameter is
    /// present, outcomes default to a single "Done", and no assignee gives an empty list.
    /// </summary>
    private static HumanTaskRequest Request(CommandNode command, TaskExecutionContext context, double timeoutMinutes, bool cancelWithRun) => new(
        Title: command.Text(context, "title"),
        Description: Optional(command, context, "description"),
        Fields: command.Text(context, "fields"),
        Required: Optional(command, context, "required"),
        ReadOnly: Optional(command, context, "readonly"),
        Values: command.Param("values") is null ? null : command.Value(context, "values"),
        Outcomes: List(Optional(command, context, "outcomes") ?? "Done"),
        Assignees: List(Optional(command, context, "assignee") ?? string.Empty),
        TimeoutMinutes: timeoutMinutes,
        File: File(command, context),
        CancelWithRun: cancelWithRun);

    /// <summary>
    /// Lookup ignores case, so .PDF matches; extensions not listed fall back to
    /// application/octet-stream, and csv, log, json and xml are sent as text/plain.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif", [".webp"] = "image/webp", [".bmp"] = "image/bmp", [".txt"] = "text/plain",
        [".csv"] = "text/plain", [".log"] = "text/plain", [".json"] = "text/plain", [".xml"] = "text/plain",
    };

    private static HumanTaskFile? File(CommandNode command, TaskExecutionContext context)
    {
        // A missing or blank --file means no attachment.
        if (Optional(command, context, "file") is null) return null;

        var path = FileSystem.FullPath(command, context, "file");
        var info = new FileInfo(path);
        if (!info.Exists) throw new DslRuntimeException("File not found: " + path);
        // 10 MB is 10,485,760 bytes; the message divides back to 10.
        if (info.Length > MaxFileBytes)
            throw new DslRuntimeException($"{info.Name} is larger than {MaxFileBytes / (1024 * 1024)} MB: the Inbox shows files up to that size");

        var contentType = ContentTypes.GetValueOrDefault(info.Extension, "application/octet-stream");
        // The whole file is read into memory for the request.
        return new HumanTaskFile(info.Name, contentType, System.IO.File.ReadAllBytes(path));
    }

    public const int MaxFileBytes = 10 * 1024 * 1024;

    private static double Minutes(CommandNode command, TaskExecutionContext context)
    {
        // Defaults to 0, which WaitAsync treats as no limit.
        var minutes = (double)command.Number(context, "timeout", 0);
        return minutes < 0 ? throw new DslRuntimeException("--timeout cannot be negative") : minutes;
    }

    private static int Id(CommandNode command, TaskExecutionContext context)
    {
        var id = command.Number(context, "id");
        // The id must be a whole number from 1 to int.MaxValue: 0 or 3.5 is rejected.
        return id is >= 1 and var n && n == Math.Floor(n) && n <= int.MaxValue
            ? (int)id
            : throw new DslRuntimeException("--id must be the number humantask --action:create gave, not " + id);
    }

    /// <summary>Empty becomes "not said" so the server fills its own default.</summary>
    private static string? Optional(CommandNode command, TaskExecutionContext context, string name)
    {
        if (command.Param(name) is null) return null;
        var value = command.Text(context, name).Trim();
        // Whitespace-only text also counts as not given.
        return value.Length == 0 ? null : value;
    }

    private static IReadOnlyList<string> List(string text) =>
        text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).ToList();
}

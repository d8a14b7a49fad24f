#nullable enable
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// Work queues. One command, named the way the query returns things:
///
/// * <c>add</c>: puts an item on a queue. Adding a record whose reference the queue already has
///   finds the existing item instead.
/// * <c>next</c>: takes the next item. The record's Found field is off when the queue is empty.
/// * <c>complete</c>: the processed item is done.
/// * <c>fail</c>: it cannot be processed. With --retry:true it may go back in the queue.
/// * <c>count</c>: how many items the queue holds, optionally of one status.
///
/// Add, complete and fail accept --due: the new moment, or a date (the end of that day).
/// </summary>
public sealed class QueueExecutor : ICommandExecutor
{
    private readonly IWorkQueueClient? _queues;

    public QueueExecutor(IWorkQueueClient? queues)
    {
        _queues = queues;
    }

    public string CommandType => "queue";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var queueClient = _queues
            ?? throw new CommandNotSupportedException("Work queues need a connection to the Melvedex server");

        switch (command.Required("action").ToLowerInvariant())
        {
            case "add":
                // --reference absent, empty or whitespace: the item gets no reference.
                var reference = command.Param("reference") is not null
                    ? command.Text(context, "reference")!.Trim()
                    : null;
                // AddAsync returns whether a new item was made; with an existing reference it
                // returns that item's id, and the script gets that id either way.
                var (id, created) = await Checked(queueClient.AddAsync(
                    command.Text(context, "queue")!,
                    command.Value(context, "data"),
                    string.IsNullOrEmpty(reference) ? null : reference,
                    (int)command.Number(context, "priority", 0),
                    Due(command, context),
                    cancellationToken));
                context.Log(ExecutionLogLevel.Info, created
                    ? $"Added item {id} to queue '{command.Text(context, "queue")}'"
                    : $"Queue '{command.Text(context, "queue")}' already has item {id} with reference '{reference}'");
                Web.SetOutput(command, context, id);
                break;

            case "next":
                var next = await Checked(queueClient.NextAsync(command.Text(context, "queue")!, cancellationToken));
                Web.SetOutput(command, context, ToRecord(next));
                break;

            case "complete":
                // The script's own record is updated in place after the server call, so the same
                // variable shows the new status without another next.
                var completed = ItemRecord(command, context);
                await Checked(queueClient.CompleteAsync(
                    ItemId(completed),
                    command.Param("result") is not null ? command.Value(context, "result") : null,
                    Due(command, context),
                    cancellationToken));
                completed["Status"] = "Completed";
                break;

            case "fail":
                var failed = ItemRecord(command, context);
                var reason = command.Text(context, "reason");
                // Retry defaults to false when --retry is absent.
                var retry = command.Param("retry") is not null && command.Bool(context, "retry");
                var waiting = await Checked(queueClient.FailAsync(ItemId(failed), reason, retry, Due(command, context), cancellationToken));
                // The server decides whether the item waits for another try; the record mirrors
                // that answer, not the --retry flag.
                failed["Status"] = waiting ? "New" : "Failed";
                context.Log(ExecutionLogLevel.Warning,
                    $"Item {failed["Id"]} failed: {reason}{(waiting ? " (back in the queue for another try)" : string.Empty)}");
                break;

            case "count":
                // Trimmed so " new " matches; an empty value means all statuses.
                var status = command.Param("status") is not null
                    ? command.Text(context, "status")!.Trim()
                    : null;
                var count = await Checked(queueClient.CountAsync(command.Text(context, "queue")!, StatusName(status), cancellationToken));
                Web.SetOutput(command, context, count);
                break;

            default:
                throw new DslRuntimeException($"Unknown queue action '{command.Param("action")}'");
        }
    }

    /// <summary>
    /// The work item's fields as a record for the script; Found is how the script learns the
    /// queue was empty.
    /// </summary>
    public static Dictionary<string, object?> ToRecord(WorkItem? item)
    {
        var record = ValueConverter.NewRecord();
        // Every field is always present, null when the queue was empty, so scripts can read them
        // without checking for missing keys.
        record["Found"] = item is not null;
        record["Id"] = item?.Id;
        record["Reference"] = item?.Reference;
        record["Data"] = item?.Data;
        // Whole numbers are stored as decimal, the script's number type.
        record["Attempt"] = item is null ? null : (decimal)item.Attempt;
        record["Priority"] = item is null ? null : (decimal)item.Priority;
        record["Status"] = item?.Status;
        record["Due"] = item?.Due;
        return record;
    }

    /// <summary>
    /// The command's --due as the server sees it, with a date read as the end of that day.
    /// Null when the script says nothing.
    /// </summary>
    internal static DateTimeOffset? Due(CommandNode command, TaskExecutionContext context)
    {
        if (command.Param("due") is null) return null;

        var value = command.Value(context, "due");
        // A blank --due is treated as no due date, not an error.
        if (value is null || value is string text && string.IsNullOrWhiteSpace(text)) return null;

        var due = ValueConverter.ToDateTime(value, null, "--due");
        // A value at exactly midnight counts as a bare date and moves to 23:59:59 that day, e.g. 2
        // becomes day 2 at 23:59:59. An explicit midnight time is read the same way.
        if (due.TimeOfDay == TimeSpan.Zero) due = due.AddDays(1).AddSeconds(-1);

        // The local offset is taken for that date itself, so a due date across a daylight-saving
        // change gets its own offset.
        return new DateTimeOffset(DateTime.SpecifyKind(due, DateTimeKind.Unspecified),
                       TimeZoneInfo.Local.GetUtcOffset(due));
    }

    /// <summary>
    /// The item record the script got from next, given back for the outcome.
    /// </summary>
    private static Dictionary<string, object?> ItemRecord(CommandNode command, TaskExecutionContext context) =>
        command.Value(context, "item") as Dictionary<string, object?>
        ?? throw new DslRuntimeException("--item must be the record of queue --action:next or of loop --type:queue");

    private static string ItemId(Dictionary<string, object?> item)
    {
        // Missing, null or empty Id all mean the record came from an empty queue.
        if (!item.TryGetValue("Id", out var id) || ValueConverter.ToText(id) is not { Length: > 0 } text)
        {
            throw new DslRuntimeException("The item has no Id: the queue was empty (check $item.Found$ first)");
        }

        return text;
    }

    /// <summary>
    /// The DSL's status spellings, case-insensitive, as the queue names them; any other is an error.
    /// </summary>
    private static string? StatusName(string? status) => status?.ToLowerInvariant() switch
    {
        null or "" => null,
        "new" => "New",
        "inprogress" => "InProgress",
        "completed" => "Completed",
        "failed" => "Failed",
        var other => throw new DslRuntimeException($"Unknown status '{other}'. Use new, inprogress, completed or failed"),
    };

    /// <summary>
    /// An <see cref="InvalidOperationException"/> from the queue client surfaces as a DSL error.
    /// </summary>
    internal static async Task<T> Checked<T>(Task<T> operation)
    {
        try
        {
            return await operation;
        }
        catch (InvalidOperationException error)
        {
            // Only InvalidOperationException is translated, keeping its message; other exceptions,
            // including cancellation, pass through unchanged.
            throw new DslRuntimeException(error.Message);
        }
    }

    internal static async Task Checked(Task operation)
    {
        try
        {
            await operation;
        }
        catch (InvalidOperationException error)
        {
            throw new DslRuntimeException(error.Message);
        }
    }
}

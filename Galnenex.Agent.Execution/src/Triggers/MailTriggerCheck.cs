using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Commands;
using Galnenex.Agent.Execution.Context;

namespace Galnenex.Agent.Execution.Triggers;

/// <summary>
/// One look into a mail trigger's mailbox: every unread message that matches the settings is handed to the trigger,
/// oldest first, with the record <c>mail --action:read</c> gives a task (Id, From, Subject, Body, Attachments, …) and
/// the <c>Folder</c> it lies in. It runs the mail command's own mailbox code, so the trigger connects, logs in and
/// filters exactly as a task would.
/// <para>
/// A message counts as seen once it is read: the look marks what it reads as read, so the next look hands on only
/// what arrived since. A message the trigger could not pass on at that moment is not offered again, so mail from
/// days ago never fires all at once when the server comes back.
/// </para>
/// </summary>
public static class MailTriggerCheck
{
    /// <returns>How many messages the handler took.</returns>
    public static async Task<int> RunAsync(
        MailTriggerSettings settings,
        CredentialSecret secret,
        Func<Dictionary<string, object?>, Task<bool>> handle,
        CancellationToken cancellationToken)
    {
        var context = new TaskExecutionContext(new NoLog());
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["action"] = "read",
            ["unread"] = "true",
            ["markread"] = "true",
            ["output"] = "messages",
        };

        // Every setting goes in as a variable the parameter names whole, so text in it is taken as it is and never
        // read as a $reference$.
        void Set(string name, object? value)
        {
            if (value is null || value is string { Length: 0 })
            {
                return;
            }

            context.SetVariable("trigger_" + name, value);
            parameters[name] = $"$trigger_{name}$";
        }

        var login = Variables.ValueConverter.NewRecord();
        login["Username"] = secret.Username;
        login["Password"] = secret.Password;
        Set("credential", login);
        Set("server", settings.Server);
        Set("port", settings.Port is { } port ? (decimal)port : null);
        Set("security", settings.Security);
        Set("folder", settings.Folder);
        Set("from", settings.From);
        Set("to", settings.To);
        Set("subject", settings.Subject);
        Set("hasattachments", settings.HasAttachments);

        var read = new CommandNode { Type = "mail", Params = parameters };
        await Mailbox.ExecuteAsync(read, context, null!, cancellationToken);

        var folder = string.IsNullOrWhiteSpace(settings.Folder) ? "INBOX" : settings.Folder.Trim();
        var handled = 0;
        // The read lists the newest first; the trigger fires in the order the mail arrived.
        foreach (var message in ((List<object>)context.GetVariable("messages")!).Cast<Dictionary<string, object?>>().Reverse())
        {
            cancellationToken.ThrowIfCancellationRequested();
            message["Folder"] = folder;
            if (await handle(message))
            {
                handled++;
            }
        }

        return handled;
    }

    /// <summary>A look has no task whose log would show its lines; what goes wrong comes back as its error.</summary>
    private sealed class NoLog : IExecutionLogSink
    {
        public void Write(ExecutionLogEntry entry)
        {
        }
    }
}

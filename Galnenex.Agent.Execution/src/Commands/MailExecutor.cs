using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>mail</c> sends mail over SMTP with MailKit when <c>--smtp</c> is given, and otherwise through the
/// <i>mail settings of the Melvedex server</i>. The actions <c>read</c>, <c>move</c>, <c>count</c>, <c>folders</c>,
/// <c>saveattachments</c>, <c>delete</c> and <c>markread</c> work on a mailbox.
/// <code>
/// mail --action:send  --to:"team@company.com"  --subject:Report  --body:"Done."
///
/// mail --action:send  --smtp:smtp.company.com  --port:587
///      --credential:$login$  --from:"bot@company.com"
///      --to:"team@company.com"
///      --subject:"Report available"  --body:"Hello, the report is ready."
///      --attachment:"C:\reports\report.pdf, C:\reports\detail.xlsx"
/// </code>
/// <c>--credential</c> is a credential variable or, with <c>--vault</c>, the name of a credential in that vault.
/// </summary>
public sealed class MailExecutor(ICredentialProvider? credentials = null, IServerMail? serverMail = null) : ICommandExecutor
{
    /// <summary>
    /// Passed as the implicit-TLS port to MailConnection.FromCommandAsync.
    /// </summary>
    private const int SmtpTlsPort = 465;

    public string CommandType => "mail";

    /// <summary>
    /// The action is matched case-insensitively, but the error quotes the raw --action value.
    /// </summary>
    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
        => command.Required("action").ToLowerInvariant() switch
        {
            "send" => SendAsync(command, context, cancellationToken),
            "read" or "move" or "count" or "folders" or "saveattachments" or "delete" or "markread"
                => Mailbox.ExecuteAsync(command, context, credentials, cancellationToken),
            _ => throw new DslRuntimeException($"Unknown mail action '{command.Param("action")}'")
        };

    private async Task SendAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // Without --smtp, sending goes through the server's mail settings, and --from becomes
        // optional.
        if (command.Param("smtp") is null)
        {
            await SendThroughServerAsync(command, context, cancellationToken);
            return;
        }

        // The message is built before connecting, so address or attachment errors fail without
        // opening a connection.
        var message = await BuildMessageAsync(command, context, cancellationToken);

        var connection = await MailConnection.FromCommandAsync(
            command, context, credentials, "smtp", null, SmtpTlsPort,
            secret => secret is null ? MailAuthType.None : MailAuthType.Password,
            true, message.From.Mailboxes.First().Address, cancellationToken);

        using var client = new SmtpClient();
        try
        {
            await connection.OpenAsync(client, cancellationToken);
            try
            {
                await client.SendAsync(message, cancellationToken);
            }
            catch (Exception exception) when (MailConnection.ShouldDescribe(exception, cancellationToken))
            {
                var translated = connection.Describe(exception);

                // A rejection of the command (e.g. "554-Authentication failed") is definitive.
                // Any other error may have arrived after the server accepted the message,
                // so resending it automatically could deliver duplicates.
                throw exception is SmtpCommandException ? translated : new DslRuntimeException(
                    $"{translated.Message}. The message may have been sent anyway, so it is not sent again automatically",
                    exception) { Retryable = false };
            }
        }
        finally
        {
            // Closes in every case, including failures while connecting.
            await MailConnection.CloseAsync(client);
        }

        // Counts addresses after parsing, e.g. two To, one Cc and no Bcc gives 3.
        var recipients = message.To.Count + message.Cc.Count + message.Bcc.Count;
        context.Log(ExecutionLogLevel.Info,
            $"Mail '{message.Subject}' sent to {recipients} recipient(s) through {connection.Server}");
    }

    /// <summary>
    /// Without <c>--smtp</c>, the mail is sent with the <i>mail settings of the Melvedex server</i>. The message is
    /// built by the shared <see cref="BuildMessageAsync"/> and handed over as a <see cref="ServerMailMessage"/>,
    /// with its attachments as bytes.
    /// </summary>
    private async Task SendThroughServerAsync(
        CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        if (serverMail is null)
        {
            throw new CommandNotSupportedException(
                "Sending without --smtp uses the mail settings of the Melvedex server, which this agent is not connected to: give --smtp, --port and --from");
        }

        var message = await BuildMessageAsync(command, context, cancellationToken, requireFrom: false);

        var attachments = new List<ServerMailAttachment>();
        // Attachments are decoded into memory in full, so large files count fully toward memory
        // use.
        foreach (var part in message.Attachments.OfType<MimePart>())
        {
            await using var data = new MemoryStream();
            await part.Content.DecodeToAsync(data, cancellationToken);
            // A part without a file name is sent as "attachment".
            attachments.Add(new ServerMailAttachment(part.FileName ?? "attachment", data.ToArray()));
        }

        var html = command.Text(context, "bodytype", "text").Equals("html", StringComparison.OrdinalIgnoreCase);
        var priority = command.Param("priority") is null
            ? "normal" : command.Text(context, "priority").Trim().ToLowerInvariant();
        var timeout = TimeSpan.FromSeconds(
            command.Param("timeout") is null ? 60 : Math.Max(5, (double)command.Number(context, "timeout")));

        string account;
        try
        {
            account = await serverMail.SendAsync(
                new ServerMailMessage(
                    message.From.Mailboxes.FirstOrDefault()?.ToString(),
                    Addresses(message.To),
                    Addresses(message.Cc),
                    Addresses(message.Bcc),
                    Addresses(message.ReplyTo),
                    message.Subject,
                    command.Value(context, "body").ToText(),
                    html,
                    priority,
                    attachments),
                timeout,
                cancellationToken);
        }
        catch (InvalidOperationException exception)
        {
            // Such a failure does not heal on a retry.
            throw new DslRuntimeException(exception.Message, exception) { Retryable = false };
        }

        var recipients = message.To.Count + message.Cc.Count + message.Bcc.Count;
        context.Log(ExecutionLogLevel.Info,
            $"Mail '{message.Subject}' sent to {recipients} recipient(s) through {account} (the mail settings of the Melvedex server)");
    }

    /// <summary>
    /// Builds the message — sender, recipients, subject, priority, body and attachments — once for both delivery
    /// paths.
    /// </summary>
    /// <param name="requireFrom">Whether <c>--from</c> must be given.</param>
    private static async Task<MimeMessage> BuildMessageAsync(
        CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken,
        bool requireFrom = true)
    {
        var message = new MimeMessage();

        var from = command.Param("from") is null ? string.Empty : command.Text(context, "from").Trim();
        // An explicit --from is validated even when it is optional.
        if (from.Length > 0 || requireFrom)
        {
            // The domain check rejects a display name alone, such as "Robot", which MimeKit reads as an address.
            if (!MailboxAddress.TryParse(from, out var sender) || string.IsNullOrEmpty(sender.Domain))
            {
                throw new DslRuntimeException(
                    $"Invalid email address in --from: '{from}' (e.g. bot@company.com or \"Robot <bot@company.com>\")");
            }

            message.From.Add(sender);
        }

        AddAddresses(message.To, command, context, "to");
        AddAddresses(message.Cc, command, context, "cc");
        AddAddresses(message.Bcc, command, context, "bcc");
        AddAddresses(message.ReplyTo, command, context, "replyto");

        // Cc or Bcc alone is not enough; at least one To recipient is required.
        if (message.To.Count == 0)
        {
            throw new DslRuntimeException("--to has no recipients");
        }

        message.Subject = command.Text(context, "subject");
        // The priority is validated during building, so an unknown value fails before either
        // delivery path sends.
        SetPriority(message, command.Param("priority") is null ? "normal" : command.Text(context, "priority").Trim().ToLowerInvariant());

        var builder = new BodyBuilder();
        var body = command.Value(context, "body").ToText();
        // Any bodytype other than html, including a misspelt one, sends plain text.
        if (command.Text(context, "bodytype", "text").Equals("html", StringComparison.OrdinalIgnoreCase))
        {
            builder.HtmlBody = body;
        }
        else
        {
            builder.TextBody = body;
        }

        if (command.Param("attachment") is not null)
        {
            // Paths are split on commas and semicolons, so a file name containing either cannot be
            // attached.
            foreach (var path in Credentials.SplitList(command.Text(context, "attachment")))
            {
                var file = Path.GetFullPath(path);
                // Every path is checked before the message is sent, so a missing file fails the
                // whole send, not just that attachment.
                if (!File.Exists(file))
                {
                    throw new DslRuntimeException($"Attachment not found: {file}");
                }

                await builder.Attachments.AddAsync(file, cancellationToken);
            }
        }

        message.Body = builder.ToMessageBody();
        return message;
    }

    /// <summary>The mailbox addresses of a list, as text.</summary>
    internal static List<string> Addresses(InternetAddressList list) => list.Mailboxes.Select(mailbox => mailbox.ToString()).ToList();

    /// <summary><c>low</c> and <c>high</c> set the headers mail clients agree on for importance.</summary>
    private static void SetPriority(MimeMessage message, string priority)
    {
        switch (priority)
        {
            // An empty priority leaves the headers unset, the same as normal.
            case "" or "normal":
                break;
            case "high":
                message.Importance = MessageImportance.High;
                message.XPriority = XMessagePriority.High;
                message.Priority = MessagePriority.Urgent;
                break;
            case "low":
                message.Importance = MessageImportance.Low;
                message.XPriority = XMessagePriority.Low;
                message.Priority = MessagePriority.NonUrgent;
                break;
            default:
                throw new DslRuntimeException($"Unknown --priority '{priority}'. Use low, normal or high");
        }
    }

    private static void AddAddresses(InternetAddressList list, CommandNode command, TaskExecutionContext context, string name)
    {
        if (command.Param(name) is null)
        {
            return;
        }

        // Addresses are split on commas and semicolons, so a display name containing a comma must
        // not be used here.
        foreach (var address in Credentials.SplitList(command.Text(context, name)))
        {
            if (!MailboxAddress.TryParse(address, out var mailbox))
            {
                throw new DslRuntimeException($"Invalid email address in --{name}: {address}");
            }

            list.Add(mailbox);
        }
    }
}

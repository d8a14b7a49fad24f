using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Execution.Commands;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;

namespace Galnenex.Agent.Execution.Triggers;

/// <summary>
/// The mailbox a mail trigger watches, as the server configures it: the IMAP server, the folder
/// and which messages count (unread ones, optionally from a sender or with words in the subject).
/// </summary>
public sealed record MailTriggerSettings
{
    public string Server { get; init; } = string.Empty;

    /// <summary>The IMAP port; none takes 993 (TLS from the start).</summary>
    public int? Port { get; init; }

    /// <summary>auto, ssl, starttls or none, as the mail command's --security.</summary>
    public string Security { get; init; } = "auto";

    public string Folder { get; init; } = "INBOX";

    public string? From { get; init; }

    public string? Subject { get; init; }
}

/// <summary>
/// One look into a mail trigger's mailbox: each unread matching message, oldest first, is handed
/// on as the record the mail command reads (with its Folder); a message the handler took is
/// marked read, so it is not handed on again.
/// </summary>
public static class MailTriggerCheck
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>How many messages the handler took.</summary>
    public static async Task<int> RunAsync(MailTriggerSettings settings, CredentialSecret secret,
        Func<Dictionary<string, object?>, Task<bool>> handle, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(settings.Server)) throw new InvalidOperationException("The mail trigger names no mail server");
        var port = settings.Port ?? 993;
        var security = settings.Security.Trim().ToLowerInvariant() switch
        {
            "ssl" => SecureSocketOptions.SslOnConnect,
            "starttls" => SecureSocketOptions.StartTls,
            "none" => SecureSocketOptions.None,
            _ => port == 993 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls,
        };
        using var client = new ImapClient { Timeout = (int)Timeout.TotalMilliseconds };
        try
        {
            await client.ConnectAsync(settings.Server.Trim(), port, security, cancellationToken);
            await client.AuthenticateAsync(secret.Username, secret.Password, cancellationToken);
            var folder = settings.Folder.Trim().Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? client.Inbox
                : await client.GetFolderAsync(settings.Folder.Trim(), cancellationToken);
            await folder.OpenAsync(FolderAccess.ReadWrite, cancellationToken);
            var query = SearchQuery.NotSeen;
            if (!string.IsNullOrWhiteSpace(settings.From)) query = query.And(SearchQuery.FromContains(settings.From.Trim()));
            if (!string.IsNullOrWhiteSpace(settings.Subject)) query = query.And(SearchQuery.SubjectContains(settings.Subject.Trim()));
            var taken = 0;
            foreach (var id in (await folder.SearchAsync(query, cancellationToken)).OrderBy(id => id.Id))
            {
                // Reading the message marks nothing: only a message the server took is marked read.
                var message = await folder.GetMessageAsync(id, cancellationToken);
                var record = Mailbox.ToRecord(message, id.Id, isRead: false);
                record["Folder"] = folder.FullName;
                if (!await handle(record)) continue;
                await folder.AddFlagsAsync(id, MessageFlags.Seen, true, cancellationToken);
                taken++;
            }
            return taken;
        }
        finally
        {
            await MailConnection.CloseAsync(client);
        }
    }
}

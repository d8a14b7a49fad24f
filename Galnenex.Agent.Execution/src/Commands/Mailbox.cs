/*
 * Runs one IMAP mailbox action for a task command. ExecuteAsync checks that some account parameter
 * was given, builds a connection from the command, and opens an ImapClient. It passes the client
 * to WorkAsync and closes it in the finally block. WorkAsync either lists folders or opens the
 * named folder (read-only for read without markread, count and saveattachments, read-write
 * otherwise) and dispatches on the action. FindAsync turns the search options into one IMAP search
 * shared by read and count, and the id-based actions first confirm the UniqueId with RequireAsync.
 * Attachments supplies the names for both the records and the saved files, so a read shows the
 * names saveattachments writes before any collision suffix.
 */
using System.Text.RegularExpressions;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// mailbox --action:folders|read|saveattachments|count|markread|move|delete — reads and manages an IMAP mailbox; the
/// account comes from --vault and --credential (a credential on the Vaults page) or from --username and --password.
///
/// Message Ids follow MailKit's UniqueId: they are only meaningful in the folder they were read from, so the follow-up
/// actions take the same --folder and the Id that a previous read reported in its records.
/// Attachments are saved under their file name; one without a name is saved as attachment{n}, or attachment{n}.eml
/// for an embedded message.
/// </summary>
internal static class Mailbox
{
    /// <summary>
    /// Port 993 is IMAP over TLS, and it is passed as both the plain and the TLS default, so a
    /// command without a port connects there.
    /// </summary>
    private const int ImapTlsPort = 993;

    public static async Task ExecuteAsync(
        CommandNode command,
        TaskExecutionContext context,
        ICredentialProvider credentials,
        CancellationToken cancellationToken)
    {
        var action = command.Required("action").ToLowerInvariant();
        // Only --credential, --username and --password count here, so a command with --vault alone
        // is still rejected before any connection is attempted.
        if (command.Param("credential") == null
            && command.Param("username") == null
            && command.Param("password") == null)
        {
            throw new DslRuntimeException("Choose the mail account: --vault and --credential (a credential on "
                + "the Vaults page), or --username and --password");
        }

        // The host comes from --server, and the authentication default ignores its argument and is
        // always password.
        var connection = await MailConnection.FromCommandAsync(
            command,
            context,
            credentials,
            remoteParameter: "server",
            defaultPort: ImapTlsPort,
            defaultTlsPort: ImapTlsPort,
            defaultAuth: _ => MailAuthType.Password,
            allowPlain: false,
            cancellationToken: cancellationToken);

        using var client = new ImapClient();
        try
        {
            await connection.OpenAsync(client, cancellationToken);
            await WorkAsync(action, client, command, context, cancellationToken);
        }
        catch (Exception exception) when (MailConnection.ShouldDescribe(exception, cancellationToken))
        {
            // Only exceptions that ShouldDescribe accepts are replaced by the connection's
            // description; any other exception passes through unchanged.
            throw connection.Describe(exception);
        }
        finally
        {
            // Runs after success, failure or cancellation alike, so the client is closed even when
            // opening or the action throws.
            await MailConnection.CloseAsync(client);
        }
    }

    private static async Task WorkAsync(
        string action,
        ImapClient client,
        CommandNode command,
        TaskExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Listing folders needs no selected folder, so it returns before any folder is resolved or
        // opened.
        if (action == "folders")
        {
            Web.SetOutput(command, context, await FoldersAsync(client, cancellationToken));
            return;
        }

        var folderName = command.Text(context, "folder", "INBOX");
        var folder = await FolderAsync(client, folderName, cancellationToken);
        // Examples: read with --markread true opens ReadWrite, count opens ReadOnly, and move
        // opens ReadWrite. An unknown action name also opens ReadWrite before the switch rejects
        // it.
        var writable = action is not ("read" or "saveattachments" or "count")
            || (action == "read" && command.Bool(context, "markread", false));
        await folder.OpenAsync(writable ? FolderAccess.ReadWrite : FolderAccess.ReadOnly, cancellationToken);

        switch (action)
        {
            case "read":
                Web.SetOutput(command, context, await ReadAsync(folder, command, context, cancellationToken));
                break;
            case "count":
            {
                // Count uses the same filters as read, including the unread default of true, so by
                // default it counts unseen messages; --max plays no part.
                var count = (await FindAsync(folder, command, context, cancellationToken)).Count;
                context.Log(ExecutionLogLevel.Debug, $"{count} matching message(s) in {folder.FullName}");
                // The count is stored as a decimal, the same type used for Id in the records.
                Web.SetOutput(command, context, (decimal)count);
                break;
            }
            case "saveattachments":
            {
                // The whole message is downloaded, after MessageAsync confirms the id exists in
                // this folder.
                var message = await MessageAsync(folder, Id(command, context), cancellationToken);
                var saved = await SaveAttachmentsAsync(
                    message,
                    FileSystem.FullPath(command, context, "destination"),
                    command.Text(context, "filter", "*"),
                    cancellationToken);
                context.Log(ExecutionLogLevel.Debug, $"{saved.Count} attachment(s) saved");
                // The output lists the full paths actually written, including any " (n)" suffix
                // added to avoid overwriting.
                Web.SetOutput(command, context, saved.Select(path => (object)path).ToList());
                break;
            }
            case "move":
            {
                // The target folder is resolved before the id is checked, so a missing target is
                // reported even when the id is also wrong.
                var target = await FolderAsync(
                    client,
                    command.Text(context, "target", null)!,
                    cancellationToken);
                await RequireAsync(folder, Id(command, context), cancellationToken);
                // Id re-reads --id on each call; every call in a case yields the same UniqueId.
                await folder.MoveToAsync(Id(command, context), target, cancellationToken);
                break;
            }
            case "delete":
                await RequireAsync(folder, Id(command, context), cancellationToken);
                // The message is flagged Deleted first; the expunge below then removes it.
                await folder.AddFlagsAsync(Id(command, context), MessageFlags.Deleted, true, cancellationToken);
                // Passing a UniqueId list limits the expunge to this message instead of every
                // message flagged Deleted in the folder.
                await folder.ExpungeAsync(new List<UniqueId> { Id(command, context) }, cancellationToken);
                break;
            case "markread":
                await RequireAsync(folder, Id(command, context), cancellationToken);
                // --read defaults to true; --read:false removes Seen, which makes the message
                // unread again.
                if (command.Bool(context, "read", true))
                {
                    await folder.AddFlagsAsync(Id(command, context), MessageFlags.Seen, true, cancellationToken);
                }
                else
                {
                    await folder.RemoveFlagsAsync(Id(command, context), MessageFlags.Seen, true, cancellationToken);
                }
                break;
            default:
                throw new DslRuntimeException($"Unknown mail action '{action}'");
        }
    }

    /// <summary>
    /// The ids of the folder's messages matching the options, newest first (highest UniqueId first). unread defaults
    /// to true.
    /// </summary>
    private static async Task<List<UniqueId>> FindAsync(
        IMailFolder folder,
        CommandNode command,
        TaskExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Each supplied option narrows the search with AND. For example, --from:a --subject:b with
        // the unread default becomes NotSeen AND From contains a AND Subject contains b.
        var query = command.Bool(context, "unread", true) ? SearchQuery.NotSeen : SearchQuery.All;
        if (command.Param("from") != null)
        {
            query = query.And(SearchQuery.FromContains(command.Text(context, "from", null)!));
        }
        if (command.Param("to") != null)
        {
            query = query.And(SearchQuery.ToContains(command.Text(context, "to", null)!));
        }
        if (command.Param("subject") != null)
        {
            query = query.And(SearchQuery.SubjectContains(command.Text(context, "subject", null)!));
        }
        if (command.Param("body") != null)
        {
            query = query.And(SearchQuery.BodyContains(command.Text(context, "body", null)!));
        }
        if (command.Param("since") != null)
        {
            // Only the date part of --since is used, so a time of day given with it is dropped.
            query = query.And(SearchQuery.DeliveredAfter(
                ValueConverter.ToDateTime(command.Value(context, "since", null), null, "value").Date));
        }
        if (command.Param("before") != null)
        {
            // Same as --since: the time of day is discarded before DeliveredBefore.
            query = query.And(SearchQuery.DeliveredBefore(
                ValueConverter.ToDateTime(command.Value(context, "before", null), null, "value").Date));
        }

        // The ids are sorted here by their numeric value, so ReadAsync's Take(max) keeps the
        // highest ids.
        var ids = (await folder.SearchAsync(query, cancellationToken))
            .OrderByDescending(id => id.Id)
            .ToList();
        // The attachment filter runs only when --hasattachments is given, and an empty result
        // skips the extra fetch.
        if (command.Param("hasattachments") == null || ids.Count == 0)
        {
            return ids;
        }

        var wanted = command.Bool(context, "hasattachments", true);
        // A single fetch returns body structures for all ids, which lets attachments be detected
        // without downloading any message.
        var summaries = await folder.FetchAsync(ids, MessageSummaryItems.UniqueId | MessageSummaryItems.BodyStructure, cancellationToken);
        var withAttachments = summaries.Where(summary => summary.Attachments.Any()).Select(summary => summary.UniqueId).ToHashSet();
        // When wanted is false, this keeps only messages without attachments. Filtering ids, not
        // the summaries, preserves the descending order.
        return ids.Where(id => withAttachments.Contains(id) == wanted).ToList();
    }

    private static async Task<List<object>> FoldersAsync(ImapClient client, CancellationToken cancellationToken)
    {
        // A server that reports no personal namespace gets a root namespace with an empty path and
        // the Inbox's separator.
        var ns = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : new FolderNamespace(client.Inbox.DirectorySeparator, string.Empty);
        // Folders that cannot hold mail are left out; INBOX comes first, the rest by name.
        return (await client.GetFoldersAsync(ns, cancellationToken: cancellationToken))
            .Where(folder => !folder.Attributes.HasFlag(FolderAttributes.NoSelect) && !folder.Attributes.HasFlag(FolderAttributes.NonExistent))
            .Select(folder => folder.FullName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => !name.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
            .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => (object)name)
            .ToList();
    }

    private static async Task<List<object>> ReadAsync(
        IMailFolder folder,
        CommandNode command,
        TaskExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The decimal is truncated: 2.9 gives 2, and 0.5 gives 0, which is rejected below.
        var max = (int)command.Number(context, "max", 50);
        if (max < 1)
        {
            throw new DslRuntimeException("--max must be at least 1");
        }
        var found = await FindAsync(folder, command, context, cancellationToken);
        // Because FindAsync returns highest ids first, this keeps the newest max messages; for
        // example, 120 matches with the default 50 gives the top 50.
        var ids = found.Take(max).ToList();
        // Flags are fetched in one call before any download or marking, so IsRead reports each
        // message's state before this read.
        var flags = ids.Count == 0
            ? new Dictionary<UniqueId, MessageFlags>()
            : (await folder.FetchAsync(ids, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags, cancellationToken))
                .ToDictionary(summary => summary.UniqueId, summary => summary.Flags ?? MessageFlags.None);

        var messages = new List<object>(ids.Count);
        foreach (var id in ids)
        {
            var message = await folder.GetMessageAsync(id, cancellationToken);
            // A message missing from the flag fetch is reported as unread.
            messages.Add(ToRecord(message, id.Id, flags.TryGetValue(id, out var messageFlags) && messageFlags.HasFlag(MessageFlags.Seen)));
        }
        if (command.Bool(context, "markread", false) && ids.Count > 0)
        {
            // Marking happens only after every message downloaded, in one call; if a download
            // throws, nothing is marked.
            await folder.AddFlagsAsync(ids, MessageFlags.Seen, true, cancellationToken);
        }
        context.Log(ExecutionLogLevel.Debug, $"{messages.Count} message(s) read from {folder.FullName}");
        return messages;
    }

    /// <summary>Read a message as the record every task sees: Id (the UniqueId), From / FromName / To / Cc, Subject, Date, Body, HtmlBody, IsRead, Attachments (the attachment names).</summary>
    internal static Dictionary<string, object?> ToRecord(MimeKit.MimeMessage message, uint id, bool isRead)
    {
        // Only the first From mailbox is used, and a message with no sender gets empty From and
        // FromName.
        var sender = message.From.Mailboxes.FirstOrDefault();
        var entries = ValueConverter.NewRecord();
        entries["Id"] = (decimal)id;
        entries["From"] = sender?.Address ?? string.Empty;
        entries["FromName"] = sender?.Name ?? string.Empty;
        entries["To"] = string.Join(", ", message.To.Mailboxes.Select(mailbox => mailbox.Address));
        entries["Cc"] = string.Join(", ", message.Cc.Mailboxes.Select(mailbox => mailbox.Address));
        entries["Subject"] = message.Subject ?? string.Empty;
        // An unset date becomes null; otherwise the offset is converted to this machine's local
        // time.
        entries["Date"] = message.Date == default ? null : message.Date.LocalDateTime;
        entries["Body"] = message.TextBody ?? string.Empty;
        entries["HtmlBody"] = message.HtmlBody ?? string.Empty;
        entries["IsRead"] = isRead;
        // These names are the cleaned names from Attachments, without the " (n)" suffix a save may
        // add.
        entries["Attachments"] = Attachments(message).Select(attachment => (object?)attachment.Name).ToList();
        return entries;
    }

    /// <summary>Save the message's attachments whose names match the filter; file name collisions are resolved by adding (2), (3)...</summary>
    internal static async Task<List<string>> SaveAttachmentsAsync(
        MimeKit.MimeMessage message,
        string folder,
        string filter,
        CancellationToken cancellationToken)
    {
        // The wildcard filter becomes an anchored regex. For example, "*.pdf" escapes to \*\.pdf
        // and becomes ^.*\.pdf$, which also matches REPORT.PDF because case is ignored. A ?
        // matches one character.
        var pattern = new Regex(
            "^" + Regex.Escape(filter.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The destination is created even when no attachment matches.
        Directory.CreateDirectory(folder);
        var saved = new List<string>();
        foreach (var (name, entity) in Attachments(message))
        {
            if (!pattern.IsMatch(name))
            {
                continue;
            }
            // The name is checked before the file is created, so two attachments with the same
            // name in one message become name and name (2).
            var path = Unused(Path.Combine(folder, name));
            await using var stream = File.Create(path);
            // An embedded message is written whole; a MimePart has its transfer encoding decoded.
            // In every case the created file is added to saved.
            if (entity is MimeKit.MessagePart part && part.Message != null)
            {
                await part.Message.WriteToAsync(stream, cancellationToken);
            }
            else if (entity is MimeKit.MimePart file && file.Content != null)
            {
                await file.Content.DecodeToAsync(stream, cancellationToken);
            }
            saved.Add(path);
        }
        return saved;
    }

    /// <summary>Each attachment with the file name it is filed under: the attachment's name (without directory parts), or attachment{n} (attachment{n}.eml for an embedded message) when it has none.</summary>
    private static IEnumerable<(string Name, MimeKit.MimeEntity Entity)> Attachments(MimeKit.MimeMessage message)
    {
        // The index counts every attachment, named or not, so an unnamed attachment in third place
        // becomes attachment3.
        var index = 0;
        foreach (var attachment in message.Attachments)
        {
            index++;
            var name = (attachment is MimeKit.MimePart part ? part.FileName : attachment.ContentDisposition?.FileName)
                ?? string.Empty;
            // Slashes are turned into backslashes before GetFileName keeps the last path part, and
            // the result is trimmed.
            name = Path.GetFileName(name.Replace('/', '\\')).Trim();
            // Characters the current platform rejects in file names are replaced with underscores.
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            // A name left empty by these steps, or one that was only whitespace, falls back to the
            // numbered name.
            if (name.Length == 0)
            {
                name = attachment is MimeKit.MessagePart ? $"attachment{index}.eml" : $"attachment{index}";
            }
            yield return (name, attachment);
        }
    }

    /// <summary>
    /// For example, if report.pdf and report (2).pdf both exist, the loop returns report (3).pdf;
    /// it stops at the first free name.
    /// </summary>
    private static string Unused(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }
        var directory = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var number = 2; ; number++)
        {
            var candidate = Path.Combine(directory, $"{stem} ({number}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    private static UniqueId Id(CommandNode command, TaskExecutionContext context)
    {
        var value = command.Number(context, "id", null);
        // Only whole numbers from 1 to uint.MaxValue pass: 0, 3.5 and 4294967296 are rejected, and
        // 42 becomes UniqueId 42.
        if (value < 1 || value > uint.MaxValue || value != decimal.Truncate(value))
        {
            throw new DslRuntimeException($"--id must be the Id of a message from mail --action:read, got {value}");
        }
        return new UniqueId((uint)value);
    }

    /// <summary>A message by UniqueId, downloaded whole once it is known to exist in the folder.</summary>
    private static async Task<MimeKit.MimeMessage> MessageAsync(IMailFolder folder, UniqueId id, CancellationToken cancellationToken)
    {
        await RequireAsync(folder, id, cancellationToken);
        return await folder.GetMessageAsync(id, cancellationToken);
    }

    private static async Task RequireAsync(IMailFolder folder, UniqueId id, CancellationToken cancellationToken)
    {
        // A UID search for the single id turns a message that is gone or was never in this folder
        // into a task error before any flag, move or download.
        var found = await folder.SearchAsync(SearchQuery.Uids(new List<UniqueId> { id }), cancellationToken);
        if (found.Count == 0)
        {
            throw new DslRuntimeException($"No message with id {id.Id} in {folder.FullName} (ids belong to the folder they were read from)");
        }
    }

    private static async Task<IMailFolder> FolderAsync(ImapClient client, string name, CancellationToken cancellationToken)
    {
        // INBOX is matched case-insensitively and answered with client.Inbox without a server
        // lookup. Other names are trimmed before GetFolderAsync.
        if (name.Trim().Equals("INBOX", StringComparison.OrdinalIgnoreCase))
        {
            return client.Inbox;
        }
        try
        {
            return await client.GetFolderAsync(name.Trim(), cancellationToken);
        }
        catch (FolderNotFoundException)
        {
            // The error quotes the name as given, before trimming.
            throw new DslRuntimeException($"Mail folder not found: {name}");
        }
    }
}

namespace Galnenex.Agent.Execution.Triggers;

/// <summary>
/// The mailbox a mail trigger watches, as the server's trigger config carries it (read with the web's camelCase
/// names; <c>intervalSeconds</c> beside these belongs to the watcher). The account is not here: the server hands the
/// trigger's linked credential over separately, so the config never holds a password.
/// </summary>
public sealed class MailTriggerSettings
{
    /// <summary>The IMAP server's host name.</summary>
    public string Server { get; init; } = string.Empty;

    /// <summary>Null is 993, IMAP over TLS.</summary>
    public int? Port { get; init; }

    /// <summary>auto (the default), ssl or starttls, as the mail command takes them.</summary>
    public string? Security { get; init; }

    /// <summary>The folder watched; null is INBOX.</summary>
    public string? Folder { get; init; }

    /// <summary>Only messages whose sender contains this text fire.</summary>
    public string? From { get; init; }

    /// <summary>Only messages whose recipients contain this text fire.</summary>
    public string? To { get; init; }

    /// <summary>Only messages whose subject contains this text fire.</summary>
    public string? Subject { get; init; }

    /// <summary>True fires only for messages with attachments, false only for those without; null for both.</summary>
    public bool? HasAttachments { get; init; }
}

/*
 * Immutable mail message data: sender, recipient lists, subject, body with an HTML flag, priority
 * and attachments.
 */
namespace Galnenex.Agent.Core.Interfaces;

public sealed record ServerMailMessage(
    string From,
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    IReadOnlyList<string> Bcc,
    IReadOnlyList<string> ReplyTo,
    string Subject,
    string Body,
    bool Html,
    string Priority,
    IReadOnlyList<ServerMailAttachment> Attachments);

/// <summary>
/// Record equality compares Data by array reference, not by byte content.
/// </summary>
public sealed record ServerMailAttachment(string Name, byte[] Data);

/*
 * Defines the string identifiers of agent capabilities and the fixed set declared on every bind.
 * Always holds each constant below plus "enclosed-variables", which exists only as a literal
 * there.
 */
namespace Galnenex.Agent.Core.Models;

/// <summary>Capability-идентификаторы агента.</summary>
public static class AgentCapabilities
{
    public const string FlowBlocks = "flow-blocks";
    public const string ScreenConditions = "screen-conditions";
    public const string ErrorHandling = "error-handling";
    public const string WebExtract = "web-extract";
    public const string Formulas = "formulas";
    public const string TableOperations = "table-operations";
    public const string ExcelApp = "excel-app";
    public const string DesktopTechnology = "desktop-technology";
    public const string WebTechnology = "web-technology";
    public const string Documents = "documents";
    public const string MailLogin = "mail-login";
    public const string ServerMail = "server-mail";
    public const string FileBase64 = "file-base64";
    /// <summary>
    /// Every constant above is also listed in Always, so a new constant must be added there too or
    /// it is never declared.
    /// </summary>
    public const string AgentSecret = "agent-secret";

    /// <summary>Объявляемые каждый бинд.</summary>
    public static readonly string[] Always =
    [
        "enclosed-variables", FlowBlocks, ScreenConditions, ErrorHandling, WebExtract,
        Formulas, TableOperations, ExcelApp, DesktopTechnology, WebTechnology,
        Documents, MailLogin, ServerMail, FileBase64, AgentSecret,
    ];
}

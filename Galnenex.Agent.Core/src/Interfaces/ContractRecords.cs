namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Flat element description for SAP scene capture.</summary>
public sealed record SapElement(string Id, string Type, string Text);

/// <summary>SAP logon parameters.</summary>
public sealed record SapLogon(string Connection, string Client, string User, string Password, string Language,
    SapMultipleLogon MultipleLogon);

/// <summary>A question posed to the operator.</summary>
public sealed record PromptRequest(
    string Title,
    string Message,
    PromptKind Kind,
    string? Default,
    IReadOnlyList<string>? Options);

/// <summary>One browser tab.</summary>
public sealed record WebTab(string Title, string Url, bool IsCurrent);

/// <summary>One cookie.</summary>
public sealed record WebCookie(
    string Name,
    string Value,
    string? Domain,
    string? Path,
    DateTime? Expires);

/// <summary>A table as plain rows with the leading header-row count.</summary>
public sealed record WebTable(IReadOnlyList<IReadOnlyList<string>> Rows, int HeadRows);

/// <summary>One column of an extraction grammar.</summary>
public sealed record WebExtractColumn(string Name, string? Path, string? Read);

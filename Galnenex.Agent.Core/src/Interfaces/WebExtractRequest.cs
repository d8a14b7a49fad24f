namespace Galnenex.Agent.Core.Interfaces;

/// <summary>What to extract and where to stop.</summary>
public sealed record WebExtractRequest(string ItemSelector, IReadOnlyList<WebExtractColumn> Columns, string? NextSelector, int MaxPages, int MaxRows);

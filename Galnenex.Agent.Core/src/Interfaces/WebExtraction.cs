namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Rows pulled from pages by one selector per column, the number of pages read and why extraction stopped.</summary>
public sealed record WebExtraction(IReadOnlyList<IReadOnlyList<string>> Rows, int Pages, string StopReason);

/*
 * Immutable SAP status: a type string paired with its message text.
 */
namespace Galnenex.Agent.Core.Interfaces;

public sealed record SapStatus(string Type, string Text);

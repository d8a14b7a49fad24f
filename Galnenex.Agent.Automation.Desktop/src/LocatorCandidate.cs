/*
 * Holds one alternative locator for an element: a By strategy, its Target and a Unique flag.
 */
namespace Galnenex.Agent.Automation.Desktop;

public sealed record LocatorCandidate( string By, string Target, bool Unique );

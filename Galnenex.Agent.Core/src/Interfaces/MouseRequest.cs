/*
 * Holds one mouse action with optional start and end coordinates and an amount.
 */
namespace Galnenex.Agent.Core.Interfaces;

public sealed record MouseRequest(
    MouseAction Action,
    int? X = null,
    int? Y = null,
    int? ToX = null,
    int? ToY = null,
    double Amount = 0);

namespace Galnenex.Agent.Core.Interfaces;

/// <summary>What automatic element detection may do when the declared locator misses.</summary>
public enum HealingMode
{
    /// <summary>No automatic detection: a miss on the declared locator and alternates is the failure.</summary>
    Off,

    /// <summary>Detection only reports the selector it would have used — the action still fails.</summary>
    Suggest,

    /// <summary>Detection proceeds and the element is used.</summary>
    Auto
}

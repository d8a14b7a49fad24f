namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Choice of browser for a new session.</summary>
public enum BrowserKind
{
    /// <summary>
    /// Default leaves the browser choice to the implementation.
    /// </summary>
    Default,
    Chrome,
    Edge,
    Firefox
}

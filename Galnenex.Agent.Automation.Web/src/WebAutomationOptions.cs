using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Automation.Web;

/// <summary>
/// Startup choices for the browser kept through a chat.
/// </summary>
public sealed class WebAutomationOptions
{
    /// <summary>
    /// Chromium browser started outside Playwright when Playwright itself cannot start one.
    /// </summary>
    public BrowserKind Fallback { get; set; } = BrowserKind.Edge;

    /// <summary>
    /// Whether actions are shown as they happen.
    /// </summary>
    public bool ShowActions { get; set; } = true;

    /// <summary>
    /// Whether actions are also shown when the browser would otherwise run headless.
    /// </summary>
    public bool ShowActionsWhenHeadless { get; set; }
}

using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Automation.Web;

/// <summary>
/// Browser capability factory that creates Playwright web automation.
/// </summary>
public sealed class PlaywrightWebAutomationFactory(WebAutomationOptions options) : IWebAutomationFactory
{
    /// <inheritdoc />
    public IWebAutomation Create() => new PlaywrightWebAutomation(options);
}

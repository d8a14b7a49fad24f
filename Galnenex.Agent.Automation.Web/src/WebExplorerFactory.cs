/*
 * Builds a new WebExplorer on each Create call, and every instance shares the options given to the
 * constructor.
 */
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Automation.Web;

public sealed class WebExplorerFactory : IWebExplorerFactory
{
    private WebAutomationOptions _options;
    public WebExplorerFactory(WebAutomationOptions options)
    {
        _options = options;
    }

    public IWebExplorer Create()
    {
        return new WebExplorer(_options);
    }
}

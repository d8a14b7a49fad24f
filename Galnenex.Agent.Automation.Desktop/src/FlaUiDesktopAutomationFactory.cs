/*
 * Creates desktop automation instances, passing each the optional highlighter given at
 * construction.
 */
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Automation.Desktop;

public sealed class FlaUiDesktopAutomationFactory(IScreenHighlighter? highlighter = null) : IDesktopAutomationFactory
{
    public IDesktopAutomation Create() => new FlaUiDesktopAutomation(highlighter);
}

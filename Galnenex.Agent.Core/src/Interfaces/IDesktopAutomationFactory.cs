/*
 * Hands out desktop automation instances through one parameterless Create method.
 */
namespace Galnenex.Agent.Core.Interfaces;

public interface IDesktopAutomationFactory
{
    IDesktopAutomation Create();
}

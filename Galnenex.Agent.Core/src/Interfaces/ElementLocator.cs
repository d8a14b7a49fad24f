/*
 * Five ways to identify an element; AutomationId is 0, the default.
 */
namespace Galnenex.Agent.Core.Interfaces;

public enum ElementLocator
{
    AutomationId,
    Name,
    ClassName,
    XPath,
    Index
}

/*
 * Thirteen element actions; with no explicit values, Click is 0 and the default.
 */
namespace Galnenex.Agent.Core.Interfaces;

public enum ElementAction
{
    Click,
    DoubleClick,
    RightClick,
    Type,
    Clear,
    Select,
    Check,
    Uncheck,
    Hover,
    Focus,
    ExpandCollapse,
    ScrollTo,
    WaitFor
}

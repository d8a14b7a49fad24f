using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;

namespace Galnenex.Agent.Execution.Expressions;

/// <summary>What an element or picture condition looks for on the live screen.</summary>
public enum ScreenTarget
{
    WebElement,
    DesktopElement,
    Image,
}

/// <summary>
/// Lets conditions ask about the screen without depending on the automation behind it: the
/// <c>wait</c> command implements it, so an <c>if</c> and a <c>wait</c> read their parameters alike.
/// </summary>
public interface IScreenStateProbe
{
    /// <summary>True once the target is present (or absent, when <paramref name="shouldExist"/> is false) within <paramref name="timeout"/>.</summary>
    Task<bool> WaitForStateAsync(ScreenTarget target, bool shouldExist, CommandNode command, TaskExecutionContext context,
        TimeSpan timeout, CancellationToken cancellationToken);
}

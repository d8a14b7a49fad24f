using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Core.Interfaces;

public interface ITaskResolver
{
    /// <summary>
    /// Looks up a task by name; null when no task of that name is known, which the caller reports.
    /// </summary>
    Task<ResolvedTask?> ResolveAsync(string name, CancellationToken cancellationToken);
}

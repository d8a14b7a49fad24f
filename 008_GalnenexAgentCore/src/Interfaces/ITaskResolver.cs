using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Core.Interfaces;

public interface ITaskResolver
{
    /// <summary>
    /// Looks up a task by name.
    /// </summary>
    Task<ResolvedTask> ResolveAsync(string name, CancellationToken cancellationToken);
}

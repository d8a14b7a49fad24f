/*
 * Creates, reads and cancels human tasks by integer id; each call returns the task's resulting
 * state asynchronously.
 */
namespace Galnenex.Agent.Core.Interfaces;

public interface IHumanTaskClient
{
    Task<HumanTaskState> CreateAsync(HumanTaskRequest request, CancellationToken cancellationToken);

    Task<HumanTaskState> GetAsync(int id, CancellationToken cancellationToken);

    Task<HumanTaskState> CancelAsync(int id, CancellationToken cancellationToken);
}

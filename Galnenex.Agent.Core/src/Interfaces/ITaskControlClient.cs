/*
 * Applies a control action to an optional task with an optional message, returning an int.
 */
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Core.Interfaces;

public interface ITaskControlClient
{
    Task<int> ControlAsync(TaskControlAction action, string? task, string? message, CancellationToken cancellationToken);
}

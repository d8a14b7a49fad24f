namespace Galnenex.Agent.Execution.Engine;

/// <summary>Thrown to stop a task on purpose.</summary>
public sealed class StopTaskException : Exception
{
    /// <summary>
    /// The reason the task was stopped.
    /// </summary>
    public string Reason { get; }

    /// <summary>
    /// True when the stop ends the whole run rather than only this task.
    /// </summary>
    public bool WholeRun { get; }
}

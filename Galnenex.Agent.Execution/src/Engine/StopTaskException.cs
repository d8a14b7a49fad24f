namespace Galnenex.Agent.Execution.Engine;

/// <summary>Thrown to stop a task on purpose.</summary>
/// <remarks>Not a <see cref="DslRuntimeException"/>, so no <c>catch</c>, retry or error handler takes it for a failure.</remarks>
public sealed class StopTaskException(string? reason, bool wholeRun)
    : Exception(reason is null ? "Stopped by stoptask" : "Stopped by stoptask: " + reason)
{
    /// <summary>
    /// The reason the task was stopped, when one was given.
    /// </summary>
    public string? Reason { get; } = reason;

    /// <summary>
    /// True when the stop ends the whole run rather than only this task.
    /// </summary>
    public bool WholeRun { get; } = wholeRun;
}

namespace Galnenex.Agent.Execution.Context;

/// <summary>
/// What the debugger is told to do next. The host parses it by name from the server's
/// <c>task:debug</c> action, so the names are the wire words; <see cref="Continue"/> is the default mode.
/// </summary>
public enum DebugAction
{
    Continue = 0,
    Pause,
    StepInto,
    StepOver,
    StepOut,
}

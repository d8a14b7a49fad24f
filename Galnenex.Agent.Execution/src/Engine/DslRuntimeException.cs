using System;
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Execution.Engine;

/// <summary>
/// An error raised while the interpreter runs a script.
/// </summary>
public class DslRuntimeException : Exception
{
    /// <summary>
    /// Whether repeating the step may succeed.
    /// </summary>
    public bool Retryable { get; init; } = true;

    /// <summary>
    /// Retryable defaults to true; subclasses or initializers set it false where retrying cannot
    /// help.
    /// </summary>
    public DslRuntimeException(string message, Exception? inner = null) : base(message, inner)
    {
    }

    /// <summary>
    /// The script line the command was on, when it had one, so one can see where a run died.
    /// </summary>
    public int? Line { get; internal set; }

    /// <summary>
    /// The class of failure as the Integrator reasons about it.
    /// </summary>
    public ErrorType Type { get; init; }

    /// <summary>
    /// The command the error came from.
    /// </summary>
    public string CommandType { get; internal set; }

    /// <summary>
    /// Whether an attached debugger has already heard about this exception, so it is not announced twice.
    /// </summary>
    internal bool SeenByDebugger { get; set; }

    /// <summary>
    /// The desktop the failure happened on, when there is one.
    /// </summary>
    internal FailureSnapshot? Snapshot { get; set; }
}

/// <summary>
/// A command that cannot exist in the current tool mode, not just right now.
/// </summary>
public sealed class CommandNotSupportedException : DslRuntimeException
{
    /// <summary>
    /// Retrying never helps, yet Retryable keeps its default true unless the thrower sets it.
    /// </summary>
    public CommandNotSupportedException(string message) : base(message, inner: null)
    {
    }
}

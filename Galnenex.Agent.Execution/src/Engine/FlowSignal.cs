namespace Galnenex.Agent.Execution.Engine;

/// <summary>
/// How a block ended, handed up to the enclosing loop: <c>break</c> and <c>continue</c> travel as
/// values rather than exceptions, so a <c>finally</c> clause can replace them.
/// </summary>
public enum FlowSignal
{
    Next,
    Break,
    Continue,
}

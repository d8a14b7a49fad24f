using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;

namespace Galnenex.Agent.Execution.Engine;

public sealed partial class ExecutionEngine
{
    /// <summary><c>--onerror continue</c> lets one command fail: the failure is filed under <c>--errorto</c>, or discarded
    /// when none is named, and the run goes on. Flow blocks, the task error handler and <c>throw</c> never take it. A value
    /// that is neither policy fails the command, as unknown parameter values do.</summary>
    private static bool ContinuesOnError(CommandNode command)
    {
        var policy = command.Param("onerror")?.Trim();
        // Flow commands ignore --onerror altogether, even an invalid value, since their own
        // parameters may share the name.
        if (string.IsNullOrEmpty(policy) || WithoutErrorOption.Contains(command.Type) || policy.Equals("stop", StringComparison.OrdinalIgnoreCase)) return false;
        return policy.Equals("continue", StringComparison.OrdinalIgnoreCase)
            ? true
            : throw new DslRuntimeException($"Unknown --onerror '{policy}'. Use stop or continue") { Line = command.Line, CommandType = command.Type };
    }
}

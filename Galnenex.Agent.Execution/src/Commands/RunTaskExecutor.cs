using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// Runs another task and waits for it. Inputs are the task's parameters,
/// outputs are what the task says it returns.
/// </summary>
public sealed class RunTaskExecutor : ICommandExecutor
{
    private readonly Func<ExecutionEngine> engine;
    private readonly ITaskResolver? resolver;

    /// <summary>How deep tasks may call each other before we give up.</summary>
    public const int MaxCallDepth = 20;

    /// <summary>Parameters that configure the call itself rather than being passed on to the task.</summary>
    private static readonly HashSet<string> ReservedParams =
        new(StringComparer.OrdinalIgnoreCase) { "name", "retry", "retryinterval", "onerror", "errorto" };

    public RunTaskExecutor(Func<ExecutionEngine> engine, ITaskResolver? resolver = null)
    {
        // Built lazily: the engine is what dispatches the commands we dispatch.
        this.engine = engine;
        this.resolver = resolver;
    }

    public string CommandType => "runtask";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var name = command.Text(context, "name");

        if (resolver == null)
        {
            throw new CommandNotSupportedException("runtask needs the called tasks, which this agent was not given");
        }

        // Checked before the task is resolved or any argument is evaluated, so a runaway recursion
        // stops at MaxCallDepth with a clear message, not a stack or memory failure.
        if (context.CallDepth >= MaxCallDepth)
        {
            throw new DslRuntimeException($"runtask is nested more than {MaxCallDepth} levels deep (do tasks call each other?)");
        }

        var task = await resolver.ResolveAsync(name, cancellationToken)
                   ?? throw new DslRuntimeException($"Task '{name}' not found");

        var arguments = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var outputs = new List<(string Output, string Variable)>();

        foreach (var (param, raw) in command.Params)
        {
            // Reserved names configure the call itself and are never handed to the task as
            // arguments.
            if (ReservedParams.Contains(param)) continue;

            // <name>To is how a call hands back another of the task's outputs:
            //     runtask --name:"Lookup" --accountTo:RecentAccount --balanceTo:Balance
            if (param.Length > 2 && param.EndsWith("To", StringComparison.Ordinal))
            {
                // The raw text is the variable name and is not evaluated.
                outputs.Add((param[..^2], raw!));
                continue;
            }

            // Arguments are evaluated in the caller's context, before the child scope exists.
            arguments[param] = command.Evaluated(context, param, raw)!;
        }

        context.Log(ExecutionLogLevel.Info, $"Calling task '{task.Name}'");

        // A fresh scope, so the called task cannot touch ours.
        var result = await engine().RunAsync(
            task.Commands, context.CreateChild(arguments, task.HealingMode, task.Name), cancellationToken);

        // Whatever the task reported as its own result is what tells us how it ended.
        switch (result.Status)
        {
            // The child's error is rethrown with its snapshot and type carried over, so the caller
            // reports the original failure.
            case ExecutionStatus.Failed:
                var error = result.Error!;
                throw new DslRuntimeException($"Task '{task.Name}' failed at line {error.CommandLine?.ToString() ?? "?"}: {error.Message}")
                {
                    Snapshot = error.Snapshot,
                    Type = error.Type
                };

            // A cancelled child cancels the caller too; no outputs are copied.
            case ExecutionStatus.Cancelled:
                throw new OperationCanceledException(cancellationToken);
        }

        // Outputs are copied only after a successful run, and each named one must exist, otherwise
        // the call fails even though the task finished.
        foreach (var (output, variable) in outputs)
        {
            if (!result.Outputs.TryGetValue(output, out var value))
            {
                throw new DslRuntimeException($"Task '{task.Name}' has no output named '{output}'");
            }

            context.SetVariable(variable, value);
        }

        context.Log(ExecutionLogLevel.Info, $"Task '{task.Name}' finished");
    }
}

using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnenex.Agent.Tests.Execution;

/// <summary>
/// One run of a command tree through the <see cref="ExecutionEngine"/> that <c>AddTask1Execution</c> builds,
/// as the host wires it. Trees are JSON as the server sends them, written with single quotes for brevity.
/// </summary>
internal sealed class TaskRun : IExecutionLogSink
{
    public List<ExecutionLogEntry> Log { get; } = [];

    public TaskExecutionContext Context { get; private set; } = null!;

    public ExecutionResult Result { get; private set; } = null!;

    void IExecutionLogSink.Write(ExecutionLogEntry entry)
    {
        lock (Log) Log.Add(entry);
    }

    /// <summary>The log as one text, a line per entry, for Contains checks.</summary>
    public string LogText
    {
        get { lock (Log) return string.Join("\n", Log.Select(entry => $"{entry.Level}: {entry.Message}")); }
    }

    public object? this[string variable] => Context.GetVariable(variable);

    public static ServiceProvider Services(Action<IServiceCollection>? more = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        more?.Invoke(services);
        services.AddTask1Execution();
        return services.BuildServiceProvider();
    }

    private static readonly Lazy<ServiceProvider> Shared = new(() => Services());

    /// <summary>Parses <paramref name="tree"/> (single quotes stand for double quotes) and runs it to the end.</summary>
    public static Task<TaskRun> RunAsync(string tree, IReadOnlyDictionary<string, object?>? inputs = null,
        ServiceProvider? services = null, Func<TaskRun, TaskExecutionContext>? context = null, CancellationToken cancellationToken = default)
    {
        var run = new TaskRun();
        run.Context = context?.Invoke(run) ?? new TaskExecutionContext(run, inputs) { TaskName = "test", ExecutionId = "x1" };
        return run.RunAsync(Parse(tree), services, cancellationToken);
    }

    public async Task<TaskRun> RunAsync(IReadOnlyList<CommandNode> commands, ServiceProvider? services = null,
        CancellationToken cancellationToken = default)
    {
        var engine = (services ?? Shared.Value).GetRequiredService<ExecutionEngine>();
        Result = await engine.RunAsync(commands, Context, cancellationToken);
        return this;
    }

    public static IReadOnlyList<CommandNode> Parse(string tree) => CommandTree.Parse(tree.Replace('\'', '"'));

    /// <summary>A fresh folder under the temp folder, for file tests; written with forward slashes so it fits in JSON as it is.</summary>
    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "galnenex-exec-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        return folder.Replace('\\', '/');
    }
}

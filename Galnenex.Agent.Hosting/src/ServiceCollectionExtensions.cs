using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Execution;
using Galnenex.Agent.Hosting.Triggers;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Wires up our own host: the running robot code is backed by the agent itself, so that
/// triggers and the execution engine live in the same process.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTask1AgentHost(this IServiceCollection services, AgentSettingsStore settingsStore)
    {
        // Our own host: credentials, work queues, AI, mail, task control and human tasks
        // go through the server.
        services.TryAddSingleton<ITaskResolver, ExecutionScopeTaskResolver>();
        // TryAdd leaves any implementation registered earlier in place, so a caller can override
        // any of these server-backed clients by registering it first.
        services.TryAddSingleton<ICredentialProvider, ServerCredentialProvider>();
        services.TryAddSingleton<IWorkQueueClient, ServerWorkQueueClient>();
        services.TryAddSingleton<IAiClient, ServerAiClient>();
        services.TryAddSingleton<IServerMail, ServerMailClient>();
        services.TryAddSingleton<ITaskControlClient, ServerTaskControlClient>();
        services.TryAddSingleton<IHumanTaskClient, ServerHumanTaskClient>();
        // Execution is added after the Try registrations, so any TryAdd it makes for the same
        // interfaces does not override the server-backed clients.
        services.AddTask1Execution();

        // Plain AddSingleton appends: calling this method twice registers these services twice,
        // and the last registration wins when one instance is resolved.
        services.AddSingleton(settingsStore);
        services.AddSingleton<AgentActivityLog>();
        services.AddSingleton<ExecutionHost>();

        services.TryAddSingleton<Galnenex.Agent.Core.Interfaces.IRobotBrowserPicker, Galnenex.Agent.Automation.Web.RobotBrowserPicker>();
        services.TryAddSingleton<IBridgePeers, BrowserPeers>();
        services.TryAddSingleton(_ => ExtensionPairings.ForCurrentUser());
        services.AddSingleton<WebCaptureBridge>();

        services.TryAddSingleton<ITriggerServer, ServerTriggerServer>();
        // Hotkeys are optional: GetService passes null when no IHotkeyRegistry is registered.
        services.AddSingleton<TriggerHost>(provider => new TriggerHost(
            provider.GetRequiredService<ITriggerServer>(),
            provider.GetRequiredService<AgentActivityLog>(),
            provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TriggerHost>>(),
            provider.GetService<IHotkeyRegistry>())
        {
            StateFolder = TriggerHost.DefaultStateFolder,
        });

        // Remote management channel to the server.
        services.AddSingleton<AgentConnection>();
        return services;
    }
}

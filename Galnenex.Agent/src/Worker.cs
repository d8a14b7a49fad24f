/*
 * Runs the agent connection for a host that is not the installed service, and copies every
 * activity entry into the logger until the host stops. The handler is attached before StartAsync
 * and removed in finally before StopAsync, so entries raised while stopping are not logged.
 */
using Galnenex.Agent.Hosting;

namespace Galnenex.Agent;

public sealed class Worker(AgentConnection connection, AgentActivityLog activity, AgentSettingsStore store, ILogger<Worker> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        activity.Added += Mirror;
        try
        {
            await connection.StartAsync();
            if (!connection.Settings.IsComplete)
            {
                logger.LogError("Agent settings are incomplete ({Error}). Edit {Path}", connection.LastError, store.FilePath);
            }

            // Waits only for cancellation; the resulting OperationCanceledException is caught
            // below, then finally stops the connection.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            activity.Added -= Mirror;
            await connection.StopAsync();
        }
    }

    private void Mirror(AgentActivity entry)
    {
        // Any level without its own case falls through to Information.
        var level = entry.Level switch
        {
            Galnenex.Agent.Core.Models.ExecutionLogLevel.Debug => LogLevel.Debug,
            Galnenex.Agent.Core.Models.ExecutionLogLevel.Warning => LogLevel.Warning,
            Galnenex.Agent.Core.Models.ExecutionLogLevel.Error => LogLevel.Error,
            _ => LogLevel.Information,
        };
        logger.Log(level, "{Message}", entry.Message);
    }
}

using System.Text.Json;
using Microsoft.Extensions.Logging;
using Galnenex.Agent.Execution.Triggers;

namespace Galnenex.Agent.Hosting.Triggers;

/// <summary>
/// A mail trigger: looks into its mailbox every <c>intervalSeconds</c> (config, at least 30,
/// default 60) with the credential the server links to the trigger, and fires once for each
/// matching message. The trigger's config is the mailbox's settings. A failed look is reported
/// once as the trigger's problem, and cleared when a look succeeds again.
/// </summary>
internal sealed class MailboxWatcher : IDisposable
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private readonly TriggerHost _host;
    private readonly WatchedTrigger _trigger;
    private readonly MailTriggerSettings _settings;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _stop = new();

    public MailboxWatcher(TriggerHost host, WatchedTrigger trigger)
    {
        _host = host;
        _trigger = trigger;
        _settings = (trigger.Config.ValueKind == JsonValueKind.Object ? trigger.Config.Deserialize<MailTriggerSettings>(Options) : null)
            ?? throw new InvalidOperationException("The mail trigger has no mailbox settings");
        _interval = TimeSpan.FromSeconds(Math.Max(30, trigger.Number("intervalSeconds", 60)));
        _ = Task.Run(WatchAsync);
    }

    public void Dispose() => _stop.Cancel();

    private async Task WatchAsync()
    {
        string? problem = null;
        var stop = _stop.Token;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var secret = await _host.MailCredentialAsync(_trigger, stop);
                await _host.MailCheck(_settings, secret, data => _host.TryFireAsync(_trigger, data), stop);
                if (problem is not null) _host.Problem(_trigger, null);
                problem = null;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                _host.Logger.LogWarning(e, "Mail trigger {TriggerId} could not look into its mailbox", _trigger.Id);
                if (e.Message != problem) _host.Problem(_trigger, "The mailbox could not be read: " + e.Message);
                problem = e.Message;
            }
            try { await Task.Delay(_interval, stop); }
            catch (OperationCanceledException) { return; }
        }
    }
}

using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Hosting.Triggers;

/// <summary>
/// The editor side of a trigger.
/// </summary>
public interface ITriggerServer
{
    /// <summary>
    /// Start the job a firing names. The answer is where that leaves the firing.
    /// </summary>
    Task<TriggerFireReply?> FireAsync(int triggerId, string eventId, Dictionary<string, object?> data, CancellationToken cancellationToken);

    /// <summary>The linked credential for a mail trigger.</summary>
    Task<CredentialSecret> MailCredentialAsync(int triggerId, CancellationToken cancellationToken);

    /// <summary>
    /// Sends a problem with this trigger to the editor side; it returns no answer, only completion.
    /// </summary>
    Task ReportProblemAsync(int triggerId, string? message, CancellationToken cancellationToken);
}

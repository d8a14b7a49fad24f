using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Execution.Triggers;

namespace Galnenex.Agent.Hosting.Triggers;

/// <summary>
/// A watch-box check: hands each matching message to <paramref name="handle"/> and returns a count.
/// </summary>
public delegate Task<int> MailCheck(MailTriggerSettings settings, CredentialSecret secret, Func<Dictionary<string, object?>, Task<bool>> handle, CancellationToken cancellationToken);

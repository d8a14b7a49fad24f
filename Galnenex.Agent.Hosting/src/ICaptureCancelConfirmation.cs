namespace Galnenex.Agent.Hosting;

/// <summary>
/// The confirmation of a recording error or a recording cancelled from inside the browser.
/// </summary>
public interface ICaptureCancelConfirmation
{
    /// <summary>
    /// True when the user confirms; the token abandons a pending confirmation.
    /// </summary>
    Task<bool> ConfirmAsync(CancellationToken cancellationToken);
}

/*
 * Shows a message with buttons and optional auto-close, or asks a prompt; both return a string.
 */
namespace Galnenex.Agent.Core.Interfaces;

public interface IUserPrompt
{
    Task<string> ShowMessageAsync(string title, string message, MessageButtons buttons, TimeSpan? autoClose, CancellationToken cancellationToken);

    Task<string> AskAsync(PromptRequest request, CancellationToken cancellationToken);
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galnenex.Agent.Core.Interfaces
{
    /// <summary>Result of an interactive pick session (element or cancellation).</summary>
    public sealed record RobotPick(string Status, System.Text.Json.JsonElement? Element, string? Message);

    /// <summary>Result of arming the pick: whether it is armed and the title of the focused page.</summary>
    public sealed record RobotPickStart(bool Armed, string? FocusedTitle)
    {
        /// <summary>A pick that could not be started.</summary>
        public static readonly RobotPickStart None = new(false, null);
    }

    /// <summary>
    /// Picks a page element without scripting (ADR-0011). Implemented by the host.
    /// </summary>
    public interface IRobotBrowserPicker
    {
        /// <summary>Whether any browser the picker can reach is open.</summary>
        bool HasOpenBrowsers { get; }

        /// <summary>
        /// Begins a pick. focus/focusAny bias which tab is shown; onPicked receives the result.
        /// </summary>
        Task<RobotPickStart> StartAsync(string? url, bool focus, bool focusAny, Action<RobotPick> onPicked, CancellationToken cancellationToken);

        /// <summary>Tears down the active pick.</summary>
        Task StopAsync();

        /// <summary>
        /// Renders a scoped wait.extract on the open page.
        /// Default: unavailable (null result).
        /// </summary>
        Task<WebExtractPreviewResult?> PreviewExtractAsync(string? url, string itemSelector, IReadOnlyList<WebExtractColumn> columns, int maxRows, CancellationToken cancellationToken)
            => Task.FromResult<WebExtractPreviewResult?>(null);
    }

    /// <summary>Bounded preview of what a wait.extract would capture.</summary>
    public sealed record WebExtractPreviewResult(int Count, IReadOnlyList<IReadOnlyList<string>> Rows, string? Url, string? Title);

    /// <summary>
    /// A resolved credential: user name and raw password (ADR-0012).
    /// </summary>
    public sealed record CredentialSecret(string Username, string Password)
    {
        /// <summary>Guards against accidental plain-text logging of the secret material.</summary>
        public override string ToString() => $"{nameof(CredentialSecret)} {{ {nameof(Username)} = {Username}, {nameof(Password)} = *** }}";
    }

    /// <summary>
    /// A resolved task definition for runners: concrete commands and optional per-task healing mode.
    /// </summary>
    public sealed record ResolvedTask(
        string Name,
        IReadOnlyList<Galnenex.Agent.Core.Models.CommandNode> Commands,
        HealingMode? HealingMode = null);

    /// <summary>Generic work item (ADR-0013).</summary>
    public sealed record WorkItem(
        string Id,
        string Reference,
        object? Data,
        int Attempt,
        int Priority,
        string Status,
        DateTime? Due = null);

    /// <summary>A downloaded human-task attachment held in memory (ADR-0013).</summary>
    public sealed record HumanTaskFile(string Name, string? ContentType, byte[] Data);
}

using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// The window a recorded command acted on, identified by its title, its program's path and its process name.
/// </summary>
public sealed record RecordedWindow(string Title, string? Path, string? ProcessName);

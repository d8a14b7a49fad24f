/*
 * Identifies the window that owns an inspected element by its title, path and process name.
 */
namespace Galnenex.Agent.Automation.Desktop;

public sealed record InspectedWindow( string Title, string Path, string ProcessName );

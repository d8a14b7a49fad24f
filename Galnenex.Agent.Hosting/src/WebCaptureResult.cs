/*
 * Immutable record carrying a capture's id, status, message and optional JSON payloads.
 */
using System.Text.Json;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Steps and DesktopElement default to null when callers omit them.
/// </summary>
public sealed record WebCaptureResult(string CaptureId, string Status, JsonElement? Element, string Message, JsonElement? Steps = null, object? DesktopElement = null);

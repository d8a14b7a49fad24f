/*
 * Immutable display row for one recent task run, holding its name, timing, status text with its
 * brush, and an optional error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.UI.ViewModels;

public sealed record RecentExecutionItem(
    string TaskName, string When, string Duration, string Status,
    System.Windows.Media.Brush StatusBrush, string? Error);

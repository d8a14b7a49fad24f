namespace Galnenex.Agent.Core.Interfaces;

/// <summary>A frame's look: Watch marks an area the user keeps in view; Action marks the element an action ran on.</summary>
public enum HighlightStyle
{
    /// <summary>
    /// Watch is the default in IScreenHighlighter.Show.
    /// </summary>
    Watch,
    Action
}

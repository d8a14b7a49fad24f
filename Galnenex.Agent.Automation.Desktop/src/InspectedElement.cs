/*
 * Holds one desktop UI element captured by inspection: its chosen locator (By and Target),
 * identifying attributes, owning window, bounds and alternative locator candidates. It also
 * carries a list of name/value properties, each with a Use flag. The constructor takes the nine
 * core values, and the remaining properties get defaults.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Galnenex.Agent.Automation.Desktop;

public sealed record InspectedProperty( string Name, string Value, bool Use );

public sealed record InspectedElement
{
    public InspectedElement(
        string                        By,
        string                        Target,
        string                        AutomationId,
        string                        Name,
        string                        ClassName,
        string                        ControlType,
        InspectedWindow               Window,
        Rectangle                     Bounds,
        IReadOnlyList<LocatorCandidate> Candidates
    )
    {
        this.By = By;
        this.Target = Target;
        this.AutomationId = AutomationId;
        this.Name = Name;
        this.ClassName = ClassName;
        this.ControlType = ControlType;
        this.Window = Window;
        this.Bounds = Bounds;
        this.Candidates = Candidates;
        // Starts as an empty list so readers can enumerate it without a null check.
        Properties = [];
        // Default technology tag. An object initializer such as new InspectedElement(...) {
        // Technology = ... } replaces it, because initializers run after the constructor.
        this.Technology = "uia3";
    }

    public string                                By          { get; init; }
    public string                                Target      { get; init; }
    public string                                AutomationId { get; init; }
    public string                                Name        { get; init; }
    public string                                ClassName   { get; init; }
    public string                                ControlType { get; init; }
    public InspectedWindow                       Window      { get; init; }
    public Rectangle                             Bounds      { get; init; }
    /// <summary>
    /// Record equality compares this list and Properties by reference, not by their contents.
    /// </summary>
    public IReadOnlyList<LocatorCandidate>       Candidates  { get; init; }
    public IReadOnlyList<InspectedProperty>      Properties  { get; init; }
    /// <summary>
    /// The constructor never assigns this, so it stays an all-zero Rectangle unless set through
    /// init.
    /// </summary>
    public Rectangle                             WindowBounds { get; init; }
    public string                                Technology  { get; init; }

    /// <summary>
    /// Returns only the nine constructor values. Deconstructing and rebuilding through the
    /// constructor drops Properties and WindowBounds and resets Technology.
    /// </summary>
    public void Deconstruct(
        out string                        By,
        out string                        Target,
        out string                        AutomationId,
        out string                        Name,
        out string                        ClassName,
        out string                        ControlType,
        out InspectedWindow               Window,
        out Rectangle                     Bounds,
        out IReadOnlyList<LocatorCandidate> Candidates
    )
    {
        By = this.By;
        Target = this.Target;
        AutomationId = this.AutomationId;
        Name = this.Name;
        ClassName = this.ClassName;
        ControlType = this.ControlType;
        Window = this.Window;
        Bounds = this.Bounds;
        Candidates = this.Candidates;
    }
}

// Stand-in for FlaUI's search conditions (see README.md): only the members the agent uses.

using FlaUI.Core.StandIn;

namespace FlaUI.Core.Conditions;

/// <summary>A test an element passes or fails; compares exactly, as UIA property conditions do.</summary>
public class ConditionBase
{
    private readonly Func<StandInNode, bool> test;

    internal ConditionBase(Func<StandInNode, bool> test) => this.test = test;

    internal bool Matches(StandInNode node) => test(node);
}

public sealed class ConditionFactory
{
    internal ConditionFactory()
    {
    }

    public ConditionBase ByAutomationId(string automationId) => new(node => node.Source.AutomationId == automationId);

    public ConditionBase ByName(string name) => new(node => node.Source.Name == name);

    public ConditionBase ByClassName(string className) => new(node => node.Source.ClassName == className);
}

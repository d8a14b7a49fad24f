using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Tests.Desktop;

[Collection(StandInDesktopCollection.Name)]
public sealed class DesktopElementInspectorTests
{
    /// <summary>Two alike OK buttons in an unnamed pane, and on top of it all a window of the test's own process.</summary>
    private static string Dialog => $$"""
        [ { "name": "Agent overlay", "processId": {{Environment.ProcessId}}, "handle": 9009, "bounds": [0, 0, 50, 50] },
          { "name": "Confirm", "processId": 4242, "handle": 1001, "bounds": [100, 100, 400, 300], "children": [
            { "type": "Pane", "bounds": [100, 130, 400, 270], "children": [
              { "type": "Button", "name": "OK", "className": "Btn", "bounds": [120, 350, 80, 30] },
              { "type": "Button", "name": "OK", "className": "Btn", "bounds": [220, 350, 80, 30] },
              { "type": "Button", "automationId": "no", "name": "No", "bounds": [320, 350, 80, 30] } ] } ] } ]
        """;

    [Fact]
    public async Task Inspects_the_element_and_window_at_a_point()
    {
        using var file = new StandInDesktopFile(Dialog);
        using var inspector = new DesktopElementInspector();

        var element = inspector.ElementAt(250, 360)!;
        Assert.Equal("/Pane/Button[2]", inspector.XPathTo(element));
        Assert.Equal("/Pane/Button[@AutomationId='no']", inspector.XPathTo(inspector.ElementAt(350, 360)!));

        var (window, bounds) = inspector.WindowAt(250, 360)!.Value;
        Assert.Equal(("Confirm", new System.Drawing.Rectangle(100, 100, 400, 300)), (window.Title, bounds));

        // Neither the name nor the class singles the second OK out: the XPath is recommended, and the
        // property rows need the index.
        var inspected = inspector.Inspect(element);
        Assert.Equal(("xpath", "/Pane/Button[2]", "uia3"), (inspected.By, inspected.Target, inspected.Technology));
        Assert.Contains(new InspectedProperty("index", "2", true), inspected.Properties);

        // The XPath finds the same button through the automation.
        using var desktop = new FlaUiDesktopAutomationFactory().Create();
        var query = new ElementQuery(new WindowQuery(null, "Confirm"), ElementLocator.XPath, inspected.Target);
        Assert.Equal("220", await desktop.GetElementPropertyAsync(query, "x", TimeSpan.Zero, CancellationToken.None));
    }

    [Fact]
    public void Passes_over_the_agents_own_windows_and_empty_screen()
    {
        using var file = new StandInDesktopFile(Dialog);
        using var inspector = new DesktopElementInspector();

        Assert.Null(inspector.ElementAt(10, 10));
        Assert.Null(inspector.WindowAt(10, 10));
        Assert.Null(inspector.ElementAt(900, 900));
    }
}

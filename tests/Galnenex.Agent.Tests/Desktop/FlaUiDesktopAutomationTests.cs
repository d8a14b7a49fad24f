using System.Diagnostics;
using FlaUI.Core.Definitions;
using FlaUI.Core.StandIn;
using FlaUI.UIA3;
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Input;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Tests.Desktop;

[Collection(StandInDesktopCollection.Name)]
public sealed class FlaUiDesktopAutomationTests
{
    /// <summary>
    /// An editor window with a form pane of typical controls, a second titled window, and a window
    /// with an empty name that the listing is expected to leave out.
    /// </summary>
    private const string Invoice = """
        [ { "name": "Invoice 42 - Editor", "className": "EditorWindow", "processId": 4242, "handle": 1001, "bounds": [100, 100, 800, 600],
            "children": [ { "type": "Pane", "automationId": "form", "bounds": [100, 130, 800, 500], "children": [
              { "type": "Text", "name": "Customer:", "bounds": [110, 140, 80, 24] },
              { "type": "Edit", "automationId": "customer", "name": "Customer", "className": "CustomerEdit", "value": "", "bounds": [200, 140, 200, 24] },
              { "type": "CheckBox", "automationId": "paid", "name": "Paid", "toggle": "Off", "bounds": [200, 180, 80, 24] },
              { "type": "ComboBox", "automationId": "currency", "value": "EUR", "bounds": [200, 220, 120, 24], "children": [
                  { "type": "ListItem", "name": "EUR", "selected": true }, { "type": "ListItem", "name": "USD" } ] },
              { "type": "TreeItem", "automationId": "lines", "name": "Lines", "expanded": "Collapsed", "bounds": [200, 260, 200, 24] },
              { "type": "Button", "automationId": "save", "name": "Save", "bounds": [600, 560, 80, 30] },
              { "type": "Button", "automationId": "cancel", "name": "Cancel", "bounds": [700, 560, 80, 30] } ] } ] },
          { "name": "Calculator", "processId": 4343, "handle": 2002, "bounds": [1000, 100, 300, 400] },
          { "name": "", "handle": 3003 } ]
        """;

    /// <summary>
    /// Matches the editor by a wildcard title; the first argument is left null.
    /// </summary>
    private static readonly WindowQuery Editor = new(null, "Invoice*");
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(2);
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>As the program builds it: the factory with no highlighter.</summary>
    private static IDesktopAutomation Create() => new FlaUiDesktopAutomationFactory().Create();

    /// <summary>
    /// Every element query built here is searched inside the editor window.
    /// </summary>
    private static ElementQuery Id(string automationId) => new(Editor, ElementLocator.AutomationId, automationId);

    [Fact]
    public async Task Lists_titled_windows_and_waits_for_one_by_wildcard_title()
    {
        using var desktop = Create();
        // Disposing this file at the end of the block clears the variable before the second half
        // sets up an empty desktop.
        using (new StandInDesktopFile(Invoice))
        {
            var windows = await desktop.ListWindowsAsync(None);
            // Only the two titled windows come back; the window with handle 3003 and no name is
            // not listed.
            Assert.Equal(["Invoice 42 - Editor", "Calculator"], windows.Select(window => window.Title));
            Assert.Equal((100, 100, 800, 600, 1001L), (windows[0].X, windows[0].Y, windows[0].Width, windows[0].Height, windows[0].Handle));
            // The pattern covers the whole title: a '?' stands for one character only.
            await Assert.ThrowsAsync<TimeoutException>(() => desktop.WaitForWindowAsync(new WindowQuery(null, "Invoice?"), TimeSpan.Zero, None));
        }

        // The window opens while the wait is under way.
        using var empty = new StandInDesktopFile("[]");
        // The wait starts on an empty desktop, and its pattern differs from the real title in case
        // and spans "42" with '*', so it is expected to match case-insensitively.
        var waiting = desktop.WaitForWindowAsync(new WindowQuery(null, "invoice * - EDITOR"), TimeSpan.FromSeconds(10), None);
        // Gives the wait time to be under way before the window is written, so the window appears
        // only after the wait has begun.
        await Task.Delay(400);
        using var opened = new StandInDesktopFile(Invoice);
        Assert.Equal(1001L, (await waiting).Handle);
    }

    [Theory]
    [InlineData(ElementLocator.AutomationId, "customer")]
    [InlineData(ElementLocator.Name, "Customer")]
    [InlineData(ElementLocator.ClassName, "CustomerEdit")]
    [InlineData(ElementLocator.XPath, "/Pane/Edit[@Name='Customer']")]
    [InlineData(ElementLocator.Index, "2")]
    public async Task Finds_an_element_by_each_locator_kind(ElementLocator by, string target)
    {
        using var file = new StandInDesktopFile(Invoice);
        using var desktop = Create();
        var query = new ElementQuery(Editor, by, target);

        await desktop.ElementActionAsync(query, ElementAction.Type, "ACME", Wait, None);

        Assert.Equal("ACME", await desktop.GetElementPropertyAsync(Id("customer"), "value", Wait, None));
        Assert.Equal("Customer", await desktop.GetElementPropertyAsync(query, "name", Wait, None));
    }

    [Fact]
    public async Task Acts_on_elements_through_their_patterns()
    {
        using var file = new StandInDesktopFile(Invoice);
        using var desktop = Create();

        // A button is invoked; an element without Invoke is clicked.
        await desktop.ElementActionAsync(Id("save"), ElementAction.Click, null, Wait, None);
        await desktop.ElementActionAsync(new ElementQuery(Editor, ElementLocator.Name, "Customer:"), ElementAction.Click, null, Wait, None);
        Assert.Equal([new StandInEvent("Invoke", "save"), new StandInEvent("Click", "Customer:")], StandInDesktop.Events);

        await desktop.ElementActionAsync(Id("customer"), ElementAction.Type, "ACME", Wait, None);
        await desktop.ElementActionAsync(Id("customer"), ElementAction.Clear, null, Wait, None);
        // Clear leaves an empty string, not null.
        Assert.Equal(string.Empty, await desktop.GetElementPropertyAsync(Id("customer"), "value", Wait, None));
        await desktop.SetElementPropertyAsync(Id("customer"), "Value", "Globex", Wait, None);
        // Property names are matched without regard to case: "value", "Value" and "VALUE" all
        // reach the same property.
        Assert.Equal("Globex", await desktop.GetElementPropertyAsync(Id("customer"), "VALUE", Wait, None));

        // Checking a checked box leaves it checked.
        await desktop.ElementActionAsync(Id("paid"), ElementAction.Check, null, Wait, None);
        await desktop.ElementActionAsync(Id("paid"), ElementAction.Check, null, Wait, None);
        // Boolean properties come back as the lowercase text "true" or "false".
        Assert.Equal("true", await desktop.GetElementPropertyAsync(Id("paid"), "ischecked", Wait, None));
        await desktop.ElementActionAsync(Id("paid"), ElementAction.Uncheck, null, Wait, None);
        Assert.Equal("false", await desktop.GetElementPropertyAsync(Id("paid"), "ischecked", Wait, None));

        // Select picks the combo box item whose name is the given text.
        await desktop.ElementActionAsync(Id("currency"), ElementAction.Select, "USD", Wait, None);
        Assert.Equal("USD", await desktop.GetElementPropertyAsync(Id("currency"), "selectedtext", Wait, None));

        // Reads the tree item's state straight through a fresh UIA3Automation, so the check does
        // not depend on the property reading of the automation under test.
        ExpandCollapseState Lines() => new UIA3Automation().GetDesktop().FindFirstDescendant(cf => cf.ByAutomationId("lines"))!
            .Patterns.ExpandCollapse.Pattern.ExpandCollapseState.Value;
        await desktop.ElementActionAsync(Id("lines"), ElementAction.ExpandCollapse, null, Wait, None);
        Assert.Equal(ExpandCollapseState.Expanded, Lines());
        await desktop.ElementActionAsync(Id("lines"), ElementAction.ExpandCollapse, null, Wait, None);
        Assert.Equal(ExpandCollapseState.Collapsed, Lines());
    }

    [Fact]
    public async Task Sends_keys_to_the_focused_element_with_or_without_a_window()
    {
        using var file = new StandInDesktopFile(Invoice);
        using var desktop = Create();
        // Clicking the edit gives it focus, which the window-less key sending below relies on.
        await desktop.ElementActionAsync(Id("customer"), ElementAction.Click, null, Wait, None);

        await desktop.SendKeysAsync(Editor, KeySequence.Parse("AC"), TimeSpan.Zero, false, Wait, None);
        // Without a window the keys go to the focused element, and nothing is raised.
        await desktop.SendKeysAsync(null!, KeySequence.Parse("ME"), TimeSpan.Zero, true, Wait, None);

        Assert.Equal("ACME", await desktop.GetElementPropertyAsync(Id("customer"), "value", Wait, None));
    }

    [Fact]
    public async Task Tells_whether_an_element_exists_within_the_timeout()
    {
        // Same title and handle as the editor, but its pane has no children, so there is no Save
        // button yet.
        const string WithoutSave = """[ { "name": "Invoice 42 - Editor", "handle": 1001, "children": [ { "type": "Pane" } ] } ]""";
        using var desktop = Create();
        using var before = new StandInDesktopFile(WithoutSave);

        // The window is there at once; the button turns up while the wait goes on.
        var appearing = desktop.ElementExistsAsync(Id("save"), TimeSpan.FromSeconds(10), None);
        await Task.Delay(400);
        using var after = new StandInDesktopFile(Invoice);
        Assert.True(await appearing);

        // A missing element is reported as false only after the whole 600 ms timeout has passed,
        // as the next two lines check.
        var clock = Stopwatch.StartNew();
        Assert.False(await desktop.ElementExistsAsync(Id("print"), TimeSpan.FromMilliseconds(600), None));
        Assert.True(clock.Elapsed >= TimeSpan.FromMilliseconds(600));
        // A window that never matches also gives false rather than an exception, even with a zero
        // timeout.
        Assert.False(await desktop.ElementExistsAsync(new ElementQuery(new WindowQuery(null, "Nothing*"), ElementLocator.AutomationId, "save"), TimeSpan.Zero, None));
    }

    [Fact]
    public async Task Applies_window_actions()
    {
        using var file = new StandInDesktopFile(Invoice);
        using var desktop = Create();
        // Calculator is addressed by title and by its handle 2002.
        var calculator = new WindowQuery(null, "Calculator", 2002);
        // Lists the windows afresh on each call and gives null once the titled window is gone.
        async Task<WindowInfo?> Window(string title) => (await desktop.ListWindowsAsync(None)).FirstOrDefault(window => window.Title == title);

        await desktop.WindowActionAsync(Editor, WindowAction.Maximize, Wait, None);
        Assert.True((await Window("Invoice 42 - Editor"))!.IsMaximized);
        // Moving and resizing restore a maximized window first.
        await desktop.MoveWindowAsync(Editor, 10, 20, Wait, None);
        await desktop.ResizeWindowAsync(Editor, 640, 480, Wait, None);
        // The pattern match falls back to default when the window is missing, which makes the
        // assertion fail rather than throw.
        Assert.Equal((10, 20, 640, 480, false), (await Window("Invoice 42 - Editor")) is { } moved ? (moved.X, moved.Y, moved.Width, moved.Height, moved.IsMaximized) : default);

        await desktop.WindowActionAsync(calculator, WindowAction.Minimize, Wait, None);
        Assert.True((await Window("Calculator"))!.IsMinimized);
        // Activating un-minimizes and brings the window in front of the others.
        await desktop.WindowActionAsync(calculator, WindowAction.Activate, Wait, None);
        var windows = await desktop.ListWindowsAsync(None);
        // After activation Calculator is expected first in the listing and no longer minimized.
        Assert.Equal(("Calculator", false), (windows[0].Title, windows[0].IsMinimized));

        await desktop.WindowActionAsync(calculator, WindowAction.Close, Wait, None);
        Assert.Null(await Window("Calculator"));
        // A window addressed by a handle that has gone is reported closed at once, not after the timeout.
        var clock = Stopwatch.StartNew();
        var closed = await Assert.ThrowsAsync<InvalidOperationException>(() => desktop.WindowActionAsync(calculator, WindowAction.Activate, TimeSpan.FromSeconds(30), None));
        Assert.Contains("has been closed", closed.Message);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Healing_candidates_are_xpath_locators_that_find_their_element_again()
    {
        using var file = new StandInDesktopFile(Invoice);
        using var desktop = Create();

        // Collects every Button in the editor through UIA3.
        var candidates = await desktop.FindCandidatesAsync(Editor, "Button", DesktopTechnology.Uia3, Wait, None);

        // Candidates are numbered from 1 in tree order: Save first, then Cancel.
        Assert.Equal(["(//Button)[1]", "(//Button)[2]"], candidates.Select(candidate => candidate.Locator));
        // Candidate property keys are lowercase.
        Assert.Equal("cancel", candidates[1].Properties["automationid"]);
        // Feeding a candidate locator back as an XPath query finds the same Cancel button.
        Assert.Equal("Cancel", await desktop.GetElementPropertyAsync(new ElementQuery(Editor, ElementLocator.XPath, candidates[1].Locator), "name", Wait, None));
    }

    [Fact]
    public async Task Searches_uia2_after_uia3_had_its_grace_period_or_when_asked_for()
    {
        // The edit is flagged as visible only through UIA2.
        const string Legacy = """
            [ { "name": "Legacy", "handle": 5005, "bounds": [0, 0, 400, 300], "children": [
                { "type": "Edit", "automationId": "old", "value": "seen by UIA2", "uia2Only": true } ] } ]
            """;
        using var file = new StandInDesktopFile(Legacy);
        using var desktop = Create();
        var window = new WindowQuery(null, "Legacy");
        ElementQuery Old(DesktopTechnology technology) => new(window, ElementLocator.AutomationId, "old") { Technology = technology };

        // Asked for UIA3 alone, the search never sees the element within its 300 ms.
        Assert.False(await desktop.ElementExistsAsync(Old(DesktopTechnology.Uia3), TimeSpan.FromMilliseconds(300), None));
        // Asked for UIA2, it is found at once, even with a zero timeout.
        Assert.Equal("seen by UIA2", await desktop.GetElementPropertyAsync(Old(DesktopTechnology.Uia2), "value", TimeSpan.Zero, None));

        var clock = Stopwatch.StartNew();
        Assert.Equal("seen by UIA2", await desktop.GetElementPropertyAsync(Old(DesktopTechnology.Auto), "value", TimeSpan.FromSeconds(5), None));
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task Refuses_what_it_cannot_do_with_a_message()
    {
        using var file = new StandInDesktopFile(Invoice);
        using var desktop = Create();

        var missing = await Assert.ThrowsAsync<TimeoutException>(() => desktop.ElementActionAsync(Id("print"), ElementAction.Click, null, TimeSpan.Zero, None));
        // The timeout message names the locator kind in lowercase and the target.
        Assert.Contains("automationid 'print'", missing.Message);
        // The name property cannot be set; "colour" cannot be read; a negative index is refused as
        // an argument.
        await Assert.ThrowsAsync<ArgumentException>(() => desktop.SetElementPropertyAsync(Id("customer"), "name", "x", Wait, None));
        await Assert.ThrowsAsync<ArgumentException>(() => desktop.GetElementPropertyAsync(Id("customer"), "colour", Wait, None));
        await Assert.ThrowsAsync<ArgumentException>(() => desktop.ElementActionAsync(new ElementQuery(Editor, ElementLocator.Index, "-1"), ElementAction.Click, null, Wait, None));
        // A combo box without a "GBP" item fails with InvalidOperationException rather than a
        // timeout.
        await Assert.ThrowsAsync<InvalidOperationException>(() => desktop.ElementActionAsync(Id("currency"), ElementAction.Select, "GBP", Wait, None));
    }
}

using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using FlaUI.Core;
using FlaUI.Core.Definitions;
using FlaUI.Core.Exceptions;
using Galnenex.Agent.Core.Interfaces;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Conditions;
using FlaUI.UIA2;
using FlaUI.UIA3;


namespace Galnenex.Agent.Automation.Desktop;

/// <summary>Inspects the UI element the cursor is over, through UI Automation. Lives in the Agent process.</summary>
/// <remarks>
/// UIA3 is asked first. In <c>Auto</c>, an element UIA3 cannot identify is asked again through UIA2.
/// <see cref="TechnologyOf"/> tells which provider an element was read through.
/// </remarks>
public sealed class DesktopElementInspector : IDisposable
{
    /// <summary>The provider elements are read through.</summary>
    private DesktopTechnology _technology;
    private readonly UIA3Automation _automation;
    private UIA2Automation? _uia2;
    private readonly int _ownProcessId;

    /// <param name="technology">The provider to read through; <c>Auto</c> falls back to UIA2 where UIA3 identifies nothing.</param>
    public DesktopElementInspector(DesktopTechnology technology = DesktopTechnology.Auto)
    {
        _technology = technology;
        _automation = new UIA3Automation();
        _ownProcessId = Environment.ProcessId;
    }

    /// <summary>Lazy — a UIA2 connection is opened the first time one is needed.</summary>
    private UIA2Automation Uia2 => _uia2 ??= new UIA2Automation();

    /// <summary>The element under a screen point, ignoring the Agent's own window. Returns null when there is none.</summary>
    /// <remarks>
    /// In <c>Auto</c>, a hit that identifies nothing is asked again through UIA2; the UIA2 hit is used when
    /// it identifies itself, the UIA3 hit otherwise.
    /// </remarks>
    public AutomationElement? ElementAt(int x, int y)
    {
        switch (_technology)
        {
            case DesktopTechnology.Uia3:
                return ElementAt(_automation, x, y);
            case DesktopTechnology.Uia2:
                // In UIA2-only mode every hit is read through UIA2, and UIA3 is never asked.
                return Uia2Proxies.Use(() => ElementAt(Uia2, x, y));
        }

        var candidate = ElementAt(_automation, x, y);

        if (candidate is not null && Identifies(candidate))
        {
            return candidate;
        }

        // UIA2 is asked only after the UIA3 hit failed to identify itself. A UIA2 hit that also
        // identifies nothing becomes null here, so the UIA3 hit, which may itself be null, is
        // returned instead.
        return Uia2Proxies.Use(() =>
        {
            var second = ElementAt(Uia2, x, y);
            return second is not null && Identifies(second) ? second : null;
        })
            ?? candidate;
    }

    // FlaUI's FromPoint returns null over nothing; the points COM raises for — a window being repainted,
    // a foreground that answers nothing — are passed over the same way.
    private AutomationElement? ElementAt(AutomationBase automation, int x, int y)
    {
        try
        {
            var element = automation.FromPoint(new Point(x, y));
            // Hits in the Agent's own process are dropped, so the Agent's window never shows up as
            // the element under the pointer.
            return element is null || element.Properties.ProcessId.ValueOrDefault == _ownProcessId
                ? null
                : element;
        }
        catch (Exception ex) when (ex is COMException or TimeoutException or UnauthorizedAccessException or InvalidOperationException or ElementNotAvailableException or PropertyNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>An element with neither AutomationId nor Name identifies nothing.</summary>
    private static bool Identifies(AutomationElement element)
    {
        try
        {
            // Neither property counts when it is null or empty.
            return !string.IsNullOrEmpty(element.Properties.AutomationId.ValueOrDefault)
                || !string.IsNullOrEmpty(element.Properties.Name.ValueOrDefault);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ElementNotAvailableException)
        {
            return false;
        }
    }

    /// <summary>The provider an element was read through.</summary>
    public static string TechnologyOf(AutomationElement element) =>
        element.Automation is UIA2Automation ? "uia2" : "uia3";

    /// <summary>The rectangle and a one-line description for a hover preview.</summary>
    public static (Rectangle bounds, string label) Preview(AutomationElement element) =>
        Uia2Proxies.For(element, () => PreviewInTree(element));

    private static (Rectangle bounds, string label) PreviewInTree(AutomationElement element)
    {
        var controlType = ControlTypeName(element);
        var name = element.Properties.Name.ValueOrDefault;
        var automationId = element.Properties.AutomationId.ValueOrDefault;

        var line = new StringBuilder(controlType);

        if (!string.IsNullOrEmpty(name))
        {
            line.Append($" \"{Shorten(name, 40)}\"");
        }

        if (!string.IsNullOrEmpty(automationId))
        {
            line.Append($"  #{Shorten(automationId, 30)}");
        }

        return (element.BoundingRectangle, line.ToString());
    }

    /// <summary>The full element report: locator candidates, properties, owning window.</summary>
    public InspectedElement Inspect(AutomationElement element) => Uia2Proxies.For(element, () => InspectInTree(element));

    private static InspectedElement InspectInTree(AutomationElement element)
    {
        var window = TopLevelWindow(element);

        var automationId = element.Properties.AutomationId.ValueOrDefault ?? string.Empty;
        var name = element.Properties.Name.ValueOrDefault ?? string.Empty;
        var className = element.Properties.ClassName.ValueOrDefault ?? string.Empty;

        var candidates = new List<LocatorCandidate>();

        // The window itself gets "/" as its only locator and no property rows, because every other
        // locator is taken relative to this window.
        if (element.Equals(window))
        {
            candidates.Add(new LocatorCandidate("xpath", "/", true));
        }
        else
        {
            if (automationId.Length > 0)
            {
                candidates.Add(new LocatorCandidate(
                    "automationid",
                    automationId,
                    IsUnique(window, element, cf => cf.ByAutomationId(automationId))));
            }

            if (name.Length > 0)
            {
                candidates.Add(new LocatorCandidate(
                    "name",
                    name,
                    IsUnique(window, element, cf => cf.ByName(name))));
            }

            if (className.Length > 0)
            {
                candidates.Add(new LocatorCandidate(
                    "classname",
                    className,
                    IsUnique(window, element, cf => cf.ByClassName(className))));
            }

            candidates.Add(new LocatorCandidate("xpath", BuildXPath(window, element), true));
        }

        // The xpath candidate is always added with Unique true, so First always finds a match and
        // never throws, even when no identifier singles the element out.
        var recommended = candidates.First(candidate => candidate.Unique);

        // The recommended candidate goes first, and the others keep their order: automationid,
        // name, classname, xpath.
        var ordered = candidates
            .Where(candidate => candidate != recommended)
            .Prepend(recommended)
            .ToList();

        var properties = element.Equals(window)
            ? new List<InspectedProperty>()
            : BuildProperties(window, element, automationId, name, className);

        return new InspectedElement(
            recommended.By,
            recommended.Target,
            automationId,
            name,
            className,
            ControlTypeName(element),
            DescribeWindow(window),
            element.BoundingRectangle,
            ordered)
        {
            Properties = properties,
            WindowBounds = window.BoundingRectangle,
            Technology = TechnologyOf(element),
        };
    }

    /// <summary>
    /// ControlType, AutomationId, Name, ClassName and HelpText with a checkbox each; the AND of the checked
    /// ones plus an index locates the element. Only what it takes to single the element out gets ticked.
    /// </summary>
    /// <remarks>
    /// ControlType is always ticked, and so is the first identifier present, values that look generated
    /// sorted last. Further identifiers that do not look generated are added one at a time while the
    /// element is not yet the single match, and kept only where the element is still among the matches.
    /// Index is ticked when the element is found but not as the one and only match.
    /// </remarks>
    private static List<InspectedProperty> BuildProperties(
        AutomationElement window,
        AutomationElement element,
        string automationId,
        string name,
        string className)
    {
        var helpText = element.Properties.HelpText.ValueOrDefault ?? string.Empty;

        var values = new List<(string Property, string Value)>
        {
            ("controltype", ControlTypeName(element)),
            ("automationid", automationId),
            ("name", name),
            ("classname", className),
            ("helptext", helpText),
        };

        // ControlType is always part of the condition; it becomes the XPath node name.
        var use = new HashSet<string> { "controltype" };

        // Identifiers that are present, the ones that look generated last.
        var tickable = new[] { "automationid", "name", "classname" }
            .Where(property => values.First(value => value.Property == property).Value.Length > 0)
            .OrderBy(property => LooksGenerated(values.First(value => value.Property == property).Value))
            .ToList();

        if (tickable.Count > 0)
        {
            use.Add(tickable[0]);
        }

        AutomationElement[] Matches()
        {
            try
            {
                return window.FindAllByXPath(PropertiesXPath(values.Where(value => use.Contains(value.Property))));
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException or XPathException)
            {
                // A failed search counts as no match. The element is then never found, and the
                // index stays unticked.
                return [];
            }
        }

        var matches = Matches();

        foreach (var extra in tickable.Skip(1))
        {
            // Generated-looking values sort last and are never added as extras. Only the first
            // tickable one can be generated, and only when nothing else is present.
            if (LooksGenerated(values.First(value => value.Property == extra).Value))
            {
                continue;
            }

            // This check runs before each extra is added, so no identifier is added once the
            // element is already the single match.
            if (matches.Length == 1 && matches[0].Equals(element))
            {
                break;
            }

            use.Add(extra);

            var refined = Matches();

            // An extra that drops the element from the matches is taken back out, and the earlier
            // matches stand. Otherwise a condition that excludes the element would be ticked.
            if (refined.Any(match => match.Equals(element)))
            {
                matches = refined;
            }
            else
            {
                use.Remove(extra);
            }
        }

        // FindIndex gives -1 when the element is not among the matches, so index becomes 0. That
        // happens when the search failed or returned nothing.
        var index = Array.FindIndex(matches, match => match.Equals(element)) + 1;
        // Index is ticked only when the element was found and is not the single first match. For
        // example, 3 matches with the element second gives index 2, ticked. With index 0 nothing
        // is ticked, and the row still reads 1 through Math.Max.
        var needsIndex = (matches.Length != 1 || index != 1) && index > 0;

        var properties = values
            .Where(value => value.Value.Length > 0)
            .Select(value => new InspectedProperty(value.Property, value.Value, use.Contains(value.Property)))
            .ToList();

        properties.Add(new InspectedProperty("index", Math.Max(1, index).ToString(CultureInfo.InvariantCulture), needsIndex));

        return properties;
    }

    /// <summary>A value that only exists because something created it once: a long hex run, a GUID, a long run of digits or a time of day.</summary>
    internal static bool LooksGenerated(string value) =>
        Regex.IsMatch(value.Trim(), @"^[0-9a-fA-F]{12,}$|[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-|\d{5,}|\b\d{1,2}:\d{2}(:\d{2})?\b");

    /// <summary>
    /// A <c>//</c> XPath with one attribute per condition the caller chose, each compared with
    /// <c>=</c>, and nothing else.
    /// </summary>
    /// <remarks>
    /// The control type becomes the node name when it is made of letters only, otherwise <c>*</c>.
    /// A value holding both quote kinds is spliced with <c>concat</c>.
    /// </remarks>
    internal static string PropertiesXPath(IEnumerable<(string Property, string Value)> used)
    {
        var values = used.ToList();

        var type = values.FirstOrDefault(value => value.Property == "controltype").Value;

        // A type name that is not all letters is not used as a node name.
        var node = !string.IsNullOrEmpty(type) && type.All(char.IsLetter) ? type : "*";

        var attributes = values
            .Where(value => value.Property is "automationid" or "name" or "classname" or "helptext")
            .Select(value => "@" + XPathAttribute(value.Property) + "=" + XPathLiteral(value.Value))
            .ToList();

        // With only ControlType ticked, the result is a bare //Button with no predicate.
        return attributes.Count > 0 ? $"//{node}[{string.Join(" and ", attributes)}]" : $"//{node}";
    }

    private static string XPathAttribute(string property) => property switch
    {
        "automationid" => "AutomationId",
        "name" => "Name",
        "classname" => "ClassName",
        _ => "HelpText",
    };

    /// <summary>
    /// The value between quotes, switching quote mark when the value holds one; a value holding
    /// both is spliced into a <c>concat</c> around each part of it.
    /// </summary>
    internal static string XPathLiteral(string value)
    {
        if (!value.Contains('"'))
        {
            return $"\"{value}\"";
        }

        if (!value.Contains('\''))
        {
            return $"'{value}'";
        }

        // Splitting on the double quote leaves parts that contain no double quote, so each part
        // can sit in double quotes. For example, a"b'c becomes concat("a", '"', "b'c").
        return "concat(" + string.Join(", '\"', ", value.Split('"').Select(part => $"\"{part}\"")) + ")";
    }

    /// <summary>The top-level window under a screen point together with its bounds; null where there is no element, the Agent's own window included.</summary>
    public (InspectedWindow Window, Rectangle Bounds)? WindowAt(int x, int y)
    {
        var element = ElementAt(x, y);

        return element is null
            ? null
            : Uia2Proxies.For<(InspectedWindow Window, Rectangle Bounds)?>(element, () =>
            {
                var window = TopLevelWindow(element);
                return (DescribeWindow(window), window.BoundingRectangle);
            });
    }

    /// <summary>The top-level window a native window handle belongs to; null for a zero handle or one UIA cannot read.</summary>
    public InspectedWindow? WindowOf(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return DescribeWindow(TopLevelWindow(_automation.FromHandle(handle)));
        }
        catch (Exception ex) when (ex is COMException or TimeoutException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>True when the element keyboard focus is on is a password field.</summary>
    public bool FocusIsPassword()
    {
        try
        {
            return _automation.FocusedElement()?.Properties.IsPassword.ValueOrDefault == true;
        }
        catch (Exception ex) when (ex is COMException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The process name a UIA element belongs to, or empty when it already exited or is not ours to read.</summary>
    public static string ProcessNameOf(AutomationElement element)
    {
        try
        {
            // The process id is read from the element, and an exited process shows up as an
            // ArgumentException here.
            using var process = Process.GetProcessById(element.Properties.ProcessId.ValueOrDefault);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or COMException)
        {
            return string.Empty;
        }
    }

    /// <summary>The XPath to an element, relative to its topmost window.</summary>
    public string XPathTo(AutomationElement element) =>
        Uia2Proxies.For(element, () => BuildXPath(TopLevelWindow(element), element));

    public void Dispose()
    {
        _automation.Dispose();
        // UIA2 is disposed only if the lazy connection was ever opened.
        _uia2?.Dispose();
    }

    /// <summary>True when the condition matches this element and nothing else in the window.</summary>
    private static bool IsUnique(
        AutomationElement window,
        AutomationElement element,
        Func<ConditionFactory, ConditionBase> condition)
    {
        // All descendants of the window are searched, so a match anywhere in it counts against
        // uniqueness.
        var matches = window.FindAllDescendants(condition);
        return matches.Length == 1 && matches[0].Equals(element);
    }

    private static AutomationElement TopLevelWindow(AutomationElement element)
    {
        var walker = element.Automation.TreeWalkerFactory.GetControlViewWalker();
        var desktop = element.Automation.GetDesktop();

        var current = element;

        for (;;)
        {
            var parent = walker.GetParent(current);

            if (parent is null || parent.Equals(desktop))
            {
                return current;
            }

            current = parent;
        }
    }

    /// <summary>
    /// Absolute XPath: the window, then each ancestor's type, positioned within its same-type siblings.
    /// Where the AutomationId or Name is unique among those siblings, that is used instead
    /// of a position — positions shift as siblings come and go, attributes do not.
    /// </summary>
    private static string BuildXPath(AutomationElement window, AutomationElement element)
    {
        var walker = element.Automation.TreeWalkerFactory.GetControlViewWalker();

        var parts = new List<string>();
        var current = element;

        // The walk stops at the window or at the first missing parent. If the parent goes missing,
        // the path starts at the highest ancestor reached, not at the window.
        while (!current.Equals(window))
        {
            var parent = walker.GetParent(current);

            if (parent is null)
            {
                break;
            }

            var type = ControlTypeName(current);
            var sameTypeSiblings = parent.FindAllChildren().Where(child => ControlTypeName(child) == type).ToList();

            var id = current.Properties.AutomationId.ValueOrDefault;
            var name = current.Properties.Name.ValueOrDefault;

            string step;

            // The AutomationId is preferred to the Name. Either one is used only when exactly one
            // same-type sibling carries that value.
            if (!string.IsNullOrEmpty(id) && sameTypeSiblings.Count(sibling => sibling.Properties.AutomationId.ValueOrDefault == id) == 1)
            {
                step = $"{type}[@AutomationId={Literal(id)}]";
            }
            else if (!string.IsNullOrEmpty(name) && sameTypeSiblings.Count(sibling => sibling.Properties.Name.ValueOrDefault == name) == 1)
            {
                step = $"{type}[@Name={Literal(name)}]";
            }
            else
            {
                // Positions are 1-based as in XPath. A lone element of its type gets no position,
                // for example Pane/Button[2] but Pane/Edit.
                var index = sameTypeSiblings.FindIndex(sibling => sibling.Equals(current)) + 1;
                step = sameTypeSiblings.Count > 1 ? $"{type}[{index}]" : type;
            }

            // Steps are collected from the element upward, so each one is put in front of the ones
            // before it.
            parts.Insert(0, step);
            current = parent;
        }

        // The window's own step is not added; the path starts with "/" and goes below the window.
        // For the window itself the result is just "/".
        return "/" + string.Join('/', parts);
    }

    private static InspectedWindow DescribeWindow(AutomationElement window)
    {
        var processId = window.Properties.ProcessId.ValueOrDefault;
        string processName = string.Empty;
        string? processPath = null;

        try
        {
            using var process = Process.GetProcessById(processId);
            processName = process.ProcessName;
            // MainModule is the call that can be denied for another user's or an elevated process.
            // Then the name is kept and the path stays null.
            processPath = process.MainModule?.FileName;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException)
        {
            // access denied, or the process already exited
        }

        // Windows hosts apps such as Calculator in ApplicationFrameHost.exe; the host's path says nothing
        // about the app in the window.
        if (processName.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase))
        {
            processPath = null;
        }

        return new InspectedWindow(window.Properties.Name.ValueOrDefault ?? string.Empty, processPath, processName);
    }

    private static string ControlTypeName(AutomationElement element)
    {
        try
        {
            return element.Properties.ControlType.ValueOrDefault.ToString();
        }
        catch (Exception ex) when (ex is COMException or NotSupportedException)
        {
            // An element whose ControlType cannot be read is described as Custom, so that previews
            // and XPaths still get a type name.
            return "Custom";
        }
    }

    /// <summary>A single-quoted literal unless the value already contains single quotes; a value
    /// holding both quote marks is spliced by <see cref="XPathLiteral"/>.</summary>
    private static string Literal(string value) => value.Contains('\'') ? XPathLiteral(value) : $"'{value}'";

    /// <summary>
    /// The ellipsis takes the last place, so the result is at most length characters. For example,
    /// "abcdef" shortened to 4 gives "abc…".
    /// </summary>
    private static string Shorten(string value, int length) =>
        value.Length <= length ? value : value[..(length - 1)] + "…";
}

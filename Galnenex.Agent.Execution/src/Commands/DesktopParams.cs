using System.Globalization;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// The parameters every desktop command reads the same way: the window (a window variable or a title),
/// the element as <c>by=target</c> (<c>automationid=btnOk</c>, <c>name=Save</c>, <c>xpath=//Button[1]</c>),
/// its <c>||</c> fallbacks and anchor in the same form, the UI Automation technology, a timeout and a
/// screen area.
/// </summary>
public static class DesktopParams
{
    /// <summary>One desktop backend per task, shared by its commands and disposed with the run.</summary>
    public static IDesktopAutomation Session(TaskExecutionContext context, IDesktopAutomationFactory? factory) =>
        factory is null
            ? throw new CommandNotSupportedException("Desktop commands need desktop automation, which this agent does not provide")
            : context.GetOrAddResource(factory.Create);

    /// <summary>The window named by <c>--window</c>.</summary>
    public static WindowQuery Window(CommandNode command, TaskExecutionContext context) =>
        ToWindowQuery(command.Value(context, "window") ?? throw new DslRuntimeException("Missing required parameter --window"));

    /// <summary>
    /// A window from a value: a window record (from <c>set --type:window</c>, <c>window --action:open</c> or a
    /// list) by its path, title and handle, or plain text as the title.
    /// </summary>
    public static WindowQuery ToWindowQuery(object value)
    {
        static string? Blank(object? text) => ValueConverter.ToText(text).Trim() is { Length: > 0 } trimmed ? trimmed : null;

        switch (value)
        {
            case IDictionary<string, object?> record:
            {
                object? Field(string name) => record.FirstOrDefault(pair => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
                long? handle = ValueConverter.TryToNumber(Field("Handle"), out var number) && number != 0 ? (long)number : null;
                var query = new WindowQuery(Blank(Field("Path")), Blank(Field("Title")), handle);
                return query.Path is null && query.Title is null && query.Handle is null
                    ? throw new DslRuntimeException("The window variable names no window: give it a --title or a --path")
                    : query;
            }
            case string text when Blank(text) is { } title:
                return new WindowQuery(null, title);
            default:
                throw new DslRuntimeException($"--window must be a window variable or a window title, got {JsonData.Describe(value)}");
        }
    }

    /// <summary>The element named by <c>--element</c> in the <c>--window</c>, read through <c>--technology</c>.</summary>
    public static ElementQuery Element(CommandNode command, TaskExecutionContext context)
    {
        var window = Window(command, context);
        return Locator(command.Text(context, "element"), window, "--element") with { Technology = Technology(command, context) };
    }

    /// <summary>The <c>--fallback</c> locators, in order, in the element's window and technology.</summary>
    public static IReadOnlyList<ElementQuery> Fallbacks(CommandNode command, TaskExecutionContext context, WindowQuery window)
    {
        var technology = Technology(command, context);
        return ElementLocating.Fallbacks(command, context)
            .Select(text => Locator(text, window, "--fallback") with { Technology = technology })
            .ToList();
    }

    private static DesktopTechnology Technology(CommandNode command, TaskExecutionContext context)
    {
        var technology = command.Text(context, "technology", string.Empty);
        return DesktopTechnologies.TryParse(technology, out var parsed)
            ? parsed
            : throw new DslRuntimeException($"Unknown --technology '{technology}'. Use auto, uia3 or uia2");
    }

    /// <summary>The <c>--anchor</c> element the target is looked for near, or null without one.</summary>
    public static ElementQuery? Anchor(CommandNode command, TaskExecutionContext context, WindowQuery window)
    {
        var text = command.Param("anchor") is null ? string.Empty : command.Text(context, "anchor").Trim();
        return text.Length == 0 ? null : Locator(text, window, "--anchor");
    }

    /// <summary><c>--timeout</c> in seconds, <paramref name="seconds"/> when it is absent.</summary>
    public static TimeSpan Timeout(CommandNode command, TaskExecutionContext context, double seconds)
    {
        var value = command.Number(context, "timeout", (decimal)seconds);
        return value < 0
            ? throw new DslRuntimeException("--timeout cannot be negative")
            : TimeSpan.FromSeconds((double)value);
    }

    /// <summary>
    /// The <c>--area</c> of the screen: a record with X, Y, Width and Height (as the region picker gives it)
    /// or the text <c>x,y,width,height</c>; null without one.
    /// </summary>
    public static ScreenArea? Area(CommandNode command, TaskExecutionContext context)
    {
        if (command.Param("area") is null)
        {
            return null;
        }

        var value = command.Value(context, "area");
        decimal[] parts;
        if (value is IDictionary<string, object?> record)
        {
            parts = new[] { "X", "Y", "Width", "Height" }.Select(name =>
                ValueConverter.ToNumber(record.FirstOrDefault(pair => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value, "--area " + name)).ToArray();
        }
        else
        {
            var pieces = ValueConverter.ToText(value).Split(',', StringSplitOptions.TrimEntries);
            if (pieces.Length != 4)
            {
                throw new DslRuntimeException("--area must be x,y,width,height, got '" + ValueConverter.ToText(value) + "'");
            }
            parts = pieces.Select(piece => ValueConverter.ToNumber(piece, "--area")).ToArray();
        }
        return parts[2] <= 0 || parts[3] <= 0
            ? throw new DslRuntimeException("--area needs a width and height above 0")
            : new ScreenArea((int)parts[0], (int)parts[1], (int)parts[2], (int)parts[3]);
    }

    /// <summary>A window as a record the script can read and hand back as <c>--window</c>.</summary>
    public static Dictionary<string, object?> ToRecord(WindowInfo window)
    {
        var record = ValueConverter.NewRecord();
        record["Kind"] = "window";
        record["Title"] = window.Title;
        record["Path"] = window.Path;
        record["ProcessId"] = (decimal)window.ProcessId;
        record["X"] = (decimal)window.X;
        record["Y"] = (decimal)window.Y;
        record["Width"] = (decimal)window.Width;
        record["Height"] = (decimal)window.Height;
        record["IsMinimized"] = window.IsMinimized;
        record["IsMaximized"] = window.IsMaximized;
        record["Handle"] = (decimal)window.Handle;
        return record;
    }

    /// <summary>
    /// <c>by=target</c> as an element query. Without a known <c>by</c>, text that starts like an XPath is one
    /// and anything else is an automation id, the most stable of the locators.
    /// </summary>
    private static ElementQuery Locator(string text, WindowQuery window, string parameter)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            throw new DslRuntimeException($"{parameter} is empty: write it as automationid=…, name=…, classname=…, xpath=… or index=…");
        }

        var separator = trimmed.IndexOf('=');
        if (separator > 0)
        {
            var by = trimmed[..separator].Trim();
            // Letters only, so a number or an XPath fragment before '=' is never read as a locator kind.
            if (by.All(char.IsLetter) && Enum.TryParse<ElementLocator>(by, ignoreCase: true, out var locator))
            {
                var target = trimmed[(separator + 1)..].Trim();
                if (locator == ElementLocator.Index && !int.TryParse(target, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                {
                    throw new DslRuntimeException($"{parameter}: index= needs a whole number, got '{target}'");
                }
                return new ElementQuery(window, locator, target);
            }
        }

        return trimmed.StartsWith('/') || trimmed.StartsWith('(')
            ? new ElementQuery(window, ElementLocator.XPath, trimmed)
            : new ElementQuery(window, ElementLocator.AutomationId, trimmed);
    }
}

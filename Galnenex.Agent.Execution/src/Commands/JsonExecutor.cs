using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>json --action:parse|get|set|totext</c> — the JSON steps a task needs beside <c>variable</c>: JSON text (an API
/// answer, a file) becomes a record or list the task walks with <c>$a.b[0]$</c>, a value deep inside is read or
/// replaced by its path, and the whole becomes JSON text again to send or save.
/// <code>
/// json --action:parse  --text:$answer$  --output:order
/// json --action:get    --name:order  --path:"lines[0].sku"  --output:sku
/// json --action:set    --name:order  --path:"customer.vip"  --value:true
/// json --action:totext --name:order  --file:"C:\out\order.json"
/// </code>
/// A path is property names and list indexes, <c>a.b[0]</c>; a name with dots or spaces goes in quotes, <c>["a b"]</c>,
/// and a leading <c>$.</c> is allowed. Like <c>variable</c>, <c>set</c> never changes the value in place: the changed
/// copy goes to <c>--output</c>, or back to <c>--name</c>.
/// </summary>
public sealed partial class JsonExecutor : ICommandExecutor
{
    /// <summary>One step of a path: <c>.name</c>, <c>[3]</c> or <c>["name"]</c>.</summary>
    [GeneratedRegex("""\G(?:\.?([A-Za-z_][A-Za-z0-9_\-]*)|\[(\d+)\]|\[\s*(?:"([^"]*)"|'([^']*)')\s*\])""")]
    private static partial Regex Step();

    public string CommandType => "json";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var action = command.Required("action").ToLowerInvariant();
        switch (action)
        {
            case "parse":
            {
                var text = command.Param("file") is not null
                    ? await File.ReadAllTextAsync(ExistingFile(command, context), cancellationToken)
                    : command.Text(context, "text");
                Store(command, context, JsonData.Parse(text));
                break;
            }
            case "get":
                Store(command, context, Get(Source(command, context), Path(command, context)));
                break;
            case "set":
            {
                var path = Path(command, context);
                if (path.Count == 0)
                {
                    throw new DslRuntimeException("--path is empty: name the property or item to set, e.g. customer.name or lines[0]");
                }

                var copy = Copy(Source(command, context));
                Set(copy, path, NewValue(command, context));
                Store(command, context, copy);
                break;
            }
            case "totext":
            {
                var text = JsonData.ToJson(Source(command, context));
                if (command.Param("file") is not null)
                {
                    var file = FileSystem.FullPath(command, context, "file");
                    if (System.IO.Path.GetDirectoryName(file) is { Length: > 0 } folder)
                    {
                        Directory.CreateDirectory(folder);
                    }

                    await File.WriteAllTextAsync(file, text, new UTF8Encoding(false), cancellationToken);
                }

                // Written to a file, the text is only kept when --output asks for it.
                if (command.Param("output") is not null || command.Param("file") is null)
                {
                    Web.SetOutput(command, context, text, required: true);
                }

                break;
            }
            default:
                throw new DslRuntimeException($"Unknown json action '{command.Param("action")}'. Use parse, get, set or totext");
        }
    }

    /// <summary>The result goes to <c>--output</c>; without one, <c>set</c> and <c>parse</c> write back to <c>--name</c>.</summary>
    private static void Store(CommandNode command, TaskExecutionContext context, object? value)
    {
        var output = command.Param("output") ?? command.Param("name")
            ?? throw new DslRuntimeException("Missing required parameter --output");
        context.SetVariable(output, value);
    }

    /// <summary>The variable named by <c>--name</c>; JSON text in it is read as the value it stands for.</summary>
    private static object? Source(CommandNode command, TaskExecutionContext context)
    {
        var value = context.GetVariable(command.Required("name"));
        return value is string text && text.TrimStart() is ['{' or '[', ..] ? JsonData.Parse(text) : value;
    }

    /// <summary>
    /// The new value of <c>set</c>: a plain literal is typed like any task literal (<c>5</c> a number, <c>true</c> a
    /// flag), JSON object or list text becomes a record or list, anything from a variable keeps its own type.
    /// </summary>
    private static object? NewValue(CommandNode command, TaskExecutionContext context)
    {
        var raw = command.Required("value");
        var value = command.IsFormula("value") ? context.EvaluateFormula(raw) : context.EvaluateTyped(raw);
        return value is string text && !TaskExecutionContext.IsLoneReference(raw.Trim())
                                    && text.TrimStart() is ['{' or '[', ..]
            ? JsonData.Parse(text)
            : value;
    }

    private static string ExistingFile(CommandNode command, TaskExecutionContext context)
    {
        var file = FileSystem.FullPath(command, context, "file");
        return File.Exists(file) ? file : throw new DslRuntimeException($"JSON file not found: {file}");
    }

    /// <summary>The steps of <c>--path</c>: a property name (text) or a list index (int).</summary>
    private static List<object> Path(CommandNode command, TaskExecutionContext context)
    {
        var text = command.Text(context, "path").Trim();
        var rest = text.StartsWith("$.", StringComparison.Ordinal) ? text[2..]
            : text == "$" ? string.Empty
            : text;
        var steps = new List<object>();
        var at = 0;
        while (at < rest.Length)
        {
            var match = Step().Match(rest, at);
            // A step must follow the last one directly, and only the first may leave out its dot.
            if (!match.Success || match.Length == 0 || (at > 0 && rest[at] is not ('.' or '[')))
            {
                throw new DslRuntimeException($"--path '{text}' cannot be read at '{rest[at..]}'. Write it as name.name[0] or [\"a name\"]");
            }

            steps.Add(match.Groups[2].Success
                ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)
                : match.Groups[1].Success ? match.Groups[1].Value
                : match.Groups[3].Success ? match.Groups[3].Value
                : match.Groups[4].Value);
            at += match.Length;
        }

        return steps;
    }

    private static object? Get(object? value, List<object> path)
    {
        var walked = "";
        foreach (var step in path)
        {
            value = step switch
            {
                string name when value is IDictionary<string, object?> record =>
                    Key(record, name) is { } key ? record[key] : throw new DslRuntimeException($"{Where(walked)} has no property '{name}'"),
                int index when value is IList list =>
                    index < list.Count ? list[index] : throw new DslRuntimeException($"{Where(walked)} has {list.Count} item(s), so there is no item [{index}]"),
                _ => throw new DslRuntimeException($"{Where(walked)} is {JsonData.Describe(value)}, not a {(step is int ? "list" : "record")}")
            };
            walked += step is int i ? $"[{i}]" : (walked.Length == 0 ? "" : ".") + step;
        }

        return value;
    }

    /// <summary>Sets the value at the end of the path, making the records missing on the way.</summary>
    private static void Set(object? root, List<object> path, object? value)
    {
        if (root is not (IDictionary<string, object?> or IList))
        {
            throw new DslRuntimeException($"Only a record or a list can be changed by a path, got {JsonData.Describe(root)}");
        }

        var parent = Get(root, path[..^1]);
        switch (path[^1])
        {
            case string name when parent is IDictionary<string, object?> record:
                record[Key(record, name) ?? name] = value;
                break;
            case int index when parent is IList list:
                // One past the end adds an item; further out would leave a gap.
                if (index > list.Count)
                {
                    throw new DslRuntimeException($"The list has {list.Count} item(s): [{index}] cannot be set (use [{list.Count}] to add one)");
                }

                if (index == list.Count) list.Add(value);
                else list[index] = value;
                break;
            case var step:
                throw new DslRuntimeException($"The value before '{step}' is {JsonData.Describe(parent)}, not a {(step is int ? "list" : "record")}");
        }
    }

    /// <summary>The key a property name finds in the record, matched ignoring case like every task name.</summary>
    private static string? Key(IDictionary<string, object?> record, string name) =>
        record.ContainsKey(name) ? name : record.Keys.FirstOrDefault(key => key.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static string Where(string walked) => walked.Length == 0 ? "The value" : $"'{walked}'";

    /// <summary>A deep copy of the records and lists, so a variable that shares them with another keeps its value.</summary>
    private static object? Copy(object? value) => value switch
    {
        DataTableValue table => table.Copy(table.Select(Copy)),
        IDictionary<string, object?> record => record.ToDictionary(pair => pair.Key, pair => Copy(pair.Value), StringComparer.OrdinalIgnoreCase),
        IList list and not Array => list.Cast<object?>().Select(Copy).ToList(),
        _ => value
    };
}

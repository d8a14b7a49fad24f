using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Turns one recorded command into the line shown for it: its kind in words and the single argument that says what
/// the command is aimed at.
/// </summary>
public static class CommandDescriber
{
    /// <summary>What is shown is a scannable trace, not the editable command.</summary>
    private const int MaxLength = 90;

    /// <summary>The argument that most describes a command, in preference order.</summary>
    private static readonly string[] PrimaryParams =
        ["text", "message", "condition", "name", "url", "dompath", "target", "window", "path", "source", "file",
         "program", "query", "to", "folder", "xpath", "range", "keys"];

    public static string Describe(CommandNode command)
    {
        var parts = new List<string> { Title(command.Type) };

        // The action is not shown for set, input and output.
        var action = command.Param("action") ?? command.Param("type");
        if (action is not null && command.Type is not ("set" or "input" or "output"))
        {
            parts.Add(Humanize(action));
        }

        var session = command.Param("session");
        // Blank values are skipped so an empty "text" does not hide a later "url".
        var subject = PrimaryParams.Select(command.Param).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (session is not null)
        {
            parts.Add(session);
        }

        if (subject is not null)
        {
            parts.Add(subject);
        }

        if (command.Type == "delay")
        {
            // Milliseconds win when both are given.
            if (command.Param("milliseconds") is { } milliseconds)
            {
                parts.Add($"{milliseconds} ms");
            }
            else if (command.Param("seconds") is { } seconds)
            {
                parts.Add($"{seconds} s");
            }
        }

        // Line breaks inside arguments are flattened so the trace stays one row.
        var line = string.Join(" · ", parts).ReplaceLineEndings(" ");
        // Cutting to 89 characters plus the ellipsis keeps the result at 90 at most.
        return line.Length <= MaxLength ? line : line[..(MaxLength - 1)] + "…";
    }

    /// <summary>How many command-tree rows the given commands stand for: each command and all of its descendants,
    /// one row for each branch, and one more row for each step, if, loop or try.</summary>
    public static int CountLines(IReadOnlyList<CommandNode> commands)
    {
        var total = 0;
        foreach (var command in commands)
        {
            total++;

            if (command.Body is not null)
            {
                total += CountLines(command.Body);
            }

            foreach (var branch in command.Branches ?? [])
            {
                // Each branch adds its own header row before its body; a null body adds only that
                // row.
                total += 1 + CountLines(branch.Body ?? []);
            }

            if (command.Type is "step" or "if" or "loop" or "try")
            {
                // The extra row stands for the closing line of the block.
                total++;
            }
        }

        return total;
    }

    private static readonly Dictionary<string, string> Titles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["logtofile"] = "Log to file",
        ["messagebox"] = "Message box",
        ["runtask"] = "Run task",
        ["sendkeys"] = "Send keys",
        ["restapi"] = "REST API",
        ["ai"] = "AI",
        ["xml"] = "XML",
        ["elseif"] = "Else if"
    };

    private static string Title(string type) => Titles.TryGetValue(type, out var title) ? title : Humanize(type);

    /// <summary>
    /// Only the first character is uppercased, invariantly; "sendkeys" without a title entry would
    /// become "Sendkeys".
    /// </summary>
    private static string Humanize(string value) => value.Length == 0
        ? value
        : char.ToUpper(value[0], System.Globalization.CultureInfo.InvariantCulture) + value[1..];
}

using System.Text.RegularExpressions;

namespace Galnenex.Agent.Core.Models;

public static partial class VariableSyntax
{
    public const int Enclosed = 2;
    // Errors findings now carry the stable catalog id in `type`; the declaration meta key is versioned so
    // pre-1.5 producer scripts (which declared `type: <typeId>`) fail strict validation instead of validating against the wrong meaning.
    public const int DeclaredErrors = 3;
    public const string Capability = "enclosed-variables";

    [GeneratedRegex(@"\$[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*|\[\d+\])*(\$)?")]
    private static partial Regex Reference();

    // A reference found in flat text (a coercion that stayed a string): `$x$` is already enclosed —
    // its reserved trailing `$` marks the end, so nothing is appended.
    public static string Upgrade(string text)
    {
        // Text without `$` cannot hold a reference, so the regex is skipped.
        if (!text.Contains('$'))
        {
            return text;
        }

        // Group 1 is the optional trailing `$`. When it matched, the reference is already enclosed
        // and is kept as is. Otherwise one `$` is appended, so `$a.b[0]` becomes `$a.b[0]$`.
        return Reference().Replace(text, match => match.Groups[1].Success ? match.Value : match.Value + "$");
    }

    // Wire-to-wire upgrade of schema-2 text: invocation params and nested
    // bodies/branches. JavaScript code is exempt.
    public static void UpgradeTree(IEnumerable<CommandNode> nodes)
    {
        foreach (var node in nodes)
        {
            // The keys are copied first because assigning to Params while enumerating its live key
            // collection would throw.
            foreach (var id in node.Params.Keys.ToList())
            {
                // Only the `code` param of `javascript` nodes is skipped. Every other param of
                // those nodes is still upgraded.
                if (node.Type == "javascript" && id == "code")
                {
                    continue;
                }

                node.Params[id] = Upgrade(node.Params[id]);
            }

            // Nested bodies and branches are upgraded recursively, so the whole tree is rewritten
            // in place.
            var body = node.Body;
            if (body is not null)
            {
                UpgradeTree(body);
            }

            var branches = node.Branches;
            if (branches is not null)
            {
                UpgradeTree(branches);
            }
        }
    }
}

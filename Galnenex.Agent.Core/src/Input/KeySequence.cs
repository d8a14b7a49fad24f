/*
 * Turns a keystroke string into tokens: plain characters gather into text tokens, each bracketed
 * group becomes one key token, and [[ types a literal [. Parse walks the string and hands each
 * bracket's content to ParseBracket. ParseBracket splits that content on '+', requires every part
 * but the last to be a modifier, and resolves the last part to a key name.
 */
namespace Galnenex.Agent.Core.Input;

using System.Text;

/// <summary>
/// Parses a SAP GUI style keystroke sequence ("ht[ENTER]", "[F4]", "CY[ENTER]") into tokens.
/// Vocabulary: https://help.sap.com/docs/sap_gui_for_windows/sap+gui+for+windows/sendkeysactiveviewf1-function-with-key-sequence-parameter
/// </summary>
public static class KeySequence
{
    /// <summary>
    /// Canonical modifier names. ParseBracket checks the name an alias resolves to against this
    /// set, so CONTROL is accepted as CTRL.
    /// </summary>
    public static readonly IReadOnlySet<string> Modifiers = new HashSet<string> { "CTRL", "ALT", "SHIFT", "WIN" };

    // Friendly name -> VirtualKey enum name.
    private static readonly Dictionary<string, string> Aliases = BuildAliases();

    private static Dictionary<string, string> BuildAliases()
    {
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ENTER"] = "ENTER", ["RETURN"] = "ENTER", ["TAB"] = "TAB", ["ESC"] = "ESC", ["ESCAPE"] = "ESC",
            ["SPACE"] = "SPACE", ["BACKSPACE"] = "BACKSPACE", ["BKSP"] = "BACKSPACE", ["DELETE"] = "DELETE",
            ["DEL"] = "DELETE", ["INSERT"] = "INSERT", ["INS"] = "INSERT", ["HOME"] = "HOME", ["END"] = "END",
            ["PAGEUP"] = "PAGEUP", ["PGUP"] = "PAGEUP", ["PAGEDOWN"] = "PAGEDOWN", ["PGDN"] = "PAGEDOWN",
            ["UP"] = "UP", ["DOWN"] = "DOWN", ["LEFT"] = "LEFT", ["RIGHT"] = "RIGHT", ["CAPSLOCK"] = "CAPSLOCK",
            ["NUMLOCK"] = "NUMLOCK", ["SCROLLLOCK"] = "SCROLLLOCK", ["PRINTSCREEN"] = "PRINTSCREEN",
            ["PRTSC"] = "PRINTSCREEN", ["PAUSE"] = "PAUSE", ["APPS"] = "APPS", ["MENU"] = "APPS",
            ["CTRL"] = "CTRL", ["CONTROL"] = "CTRL", ["ALT"] = "ALT", ["SHIFT"] = "SHIFT",
            ["WIN"] = "WIN", ["WINDOWS"] = "WIN"
        };
        for (int i = 1; i <= 24; i++)
            aliases[$"F{i}"] = $"F{i}";
        return aliases;
    }

    public static IReadOnlyList<KeyToken> Parse(string input)
    {
        var tokens = new List<KeyToken>();
        var text = new StringBuilder();

        // Consecutive typed characters become one text token.
        void Flush()
        {
            if (text.Length > 0)
            {
                tokens.Add(KeyToken.OfText(text.ToString()));
                text.Clear();
            }
        }

        for (int i = 0; i < input.Length; i++)
        {
            if (input[i] != '[')
            {
                text.Append(input[i]);
                continue;
            }

            // A doubled [ is an escape: one [ is appended and the second is skipped, so "a[[b"
            // yields the text a[b.
            if (i + 1 < input.Length && input[i + 1] == '[')
            {
                text.Append('[');
                i++;
                continue;
            }

            // A lone ] outside brackets is plain text; only a [ needs a matching ]. The error
            // quotes up to 12 characters starting at the [.
            var close = input.IndexOf(']', i + 1);
            if (close < 0)
                throw new FormatException($"Missing ']' after '{input.Substring(i, Math.Min(input.Length, i + 12) - i)}'. Use [[ to type a literal [.");

            // Flushing before adding the key token keeps text and keys in input order, e.g.
            // "ht[ENTER]" gives text ht, then key ENTER.
            Flush();
            tokens.Add(ParseBracket(input[(i + 1)..close]));
            i = close;
        }

        Flush();
        return tokens;
    }

    private static KeyToken ParseBracket(string content)
    {
        // Example: "ctrl + shift+s" becomes CTRL, SHIFT, S. An empty part, as in "CTRL+" or an
        // empty "[]", is rejected.
        var parts = content.ToUpperInvariant().Split('+').Select(part => part.Trim()).ToArray();
        if (parts.Any(part => part.Length == 0))
            throw new FormatException($"Invalid key combination [{content}]");

        var modifiers = new List<string>();
        foreach (var modifier in parts[..^1])
        {
            if (!Aliases.TryGetValue(modifier, out var name) || !Modifiers.Contains(name))
                throw new FormatException($"'{modifier}' is not a modifier in [{content}]. Use CTRL, ALT, SHIFT or WIN.");
            // A repeated modifier is kept only once, so [CTRL+CTRL+A] holds CTRL a single time.
            if (!modifiers.Contains(name))
                modifiers.Add(name);
        }

        var key = parts[^1];
        // The last part must be an alias or a single ASCII letter or digit, which is kept as is. A
        // lone modifier such as [CTRL] becomes key CTRL with no modifiers.
        var resolved = Aliases.TryGetValue(key, out var alias)
            ? alias
            : key.Length == 1 && char.IsAsciiLetterOrDigit(key[0])
                ? key
                : throw new FormatException($"Unknown key [{content}]");

        return KeyToken.OfKey(resolved, modifiers);
    }
}

/*
 * Parses formula text that begins with '=' into a tree of formula nodes. Each syntax problem is
 * reported as a FormulaError carrying the start and end offsets of the offending text. Parse first
 * checks for the leading '=', then Tokenize turns the rest into a flat token list. A
 * recursive-descent parser then walks that list with one shared cursor, _position, which only
 * moves forward. Each precedence level is one method that calls the next tighter level, from
 * ParseOr down to ParsePrimary, so the call chain itself sets precedence; function calls are
 * checked against the Functions table for name and argument count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Galnenex.Agent.Execution.Expressions;

/// <summary>
/// Turns a formula's text into a tree of <see cref="FormulaNode" />s.
/// </summary>
/// <remarks>
/// Every rule (precedence, unary minus, how a function call differs from a name) lives here in
/// the parser.
/// </remarks>
internal sealed class FormulaParser
{
    /// <summary>
    /// Parses a whole formula (it starts with '='). Throws <see cref="FormulaError" /> on bad syntax.
    /// </summary>
    public static FormulaNode Parse(string formula)
    {
        if (!Formula.IsFormula(formula))
            throw new FormulaError("a formula starts with '='", 0, 1);

        // Tokenizing the whole formula first means a lexical error is thrown before any syntax
        // error, and the parser afterwards only ever looks at tokens.
        var parser = new FormulaParser(Tokenize(formula), formula);
        return parser.ParseFormula();
    }

    private static List<FormulaToken> Tokenize(string formula)
    {
        var tokens = new List<FormulaToken>();

        // Starts at 1 because Parse has already confirmed the leading '='; the offsets stored in
        // tokens are still indexes into the full formula string.
        var position = 1; // after the '='
        while (position < formula.Length)
        {
            var character = formula[position];
            if (char.IsWhiteSpace(character)) { position++; continue; }

            var start = position;

            // Text: "…", with "" standing for one quote.
            if (character == '"')
            {
                var cursor = position + 1;
                while (true)
                {
                    var quote = formula.IndexOf('"', cursor);
                    if (quote < 0)
                        throw new FormulaError("the text is missing its closing quote (\")", start, formula.Length);
                    // A quote directly followed by another quote is an escaped quote, so the scan
                    // skips both and keeps looking; in "a""b" the inner pair is skipped and the
                    // last quote closes the text.
                    if (quote + 1 < formula.Length && formula[quote + 1] == '"') { cursor = quote + 2; continue; }
                    cursor = quote + 1; // past the closing quote
                    break;
                }

                // The token text keeps its outer quotes and doubled quotes; ParsePrimary strips
                // and un-doubles them later.
                tokens.Add(new FormulaToken(FormulaTokenKind.Text, formula[start..cursor], start, cursor));
                position = cursor;
                continue;
            }

            // A variable: $name$.
            if (character == '$')
            {
                var variable = Formula.Reference().Match(formula, position);
                if (!variable.Success)
                {
                    // When the full $name$ pattern fails, a second pattern looks for an opening
                    // without its closing sign, so the message can show the text with the missing
                    // '$' added.
                    var open = Formula.OpenReference().Match(formula, position);
                    throw open.Success
                        ? new FormulaError("variables are written between dollar signs: " + open.Value + "$", start, start + open.Length)
                        : new FormulaError("unexpected '$' (variables are written as $name$)", start, start + 1);
                }

                tokens.Add(new FormulaToken(FormulaTokenKind.Reference, variable.Value, start, start + variable.Length));
                position += variable.Length;
                continue;
            }

            // Numbers are tried before names, so text that the number pattern matches at this
            // position becomes a number token even if the name pattern would also accept it.
            var number = Formula.Number().Match(formula, position);
            if (number.Success)
            {
                tokens.Add(new FormulaToken(FormulaTokenKind.Number, number.Value, start, start + number.Length));
                position += number.Length;
                continue;
            }

            var name = Formula.Name().Match(formula, position);
            if (name.Success)
            {
                tokens.Add(new FormulaToken(FormulaTokenKind.Name, name.Value, start, start + name.Length));
                position += name.Length;
                continue;
            }

            if (character is '(' or ')')
            {
                tokens.Add(new FormulaToken(FormulaTokenKind.Paren, character.ToString(), start, start + 1));
                position++;
                continue;
            }

            // Both ',' and ';' become the same separator kind, so either one works between
            // function arguments.
            if (character is ',' or ';')
            {
                tokens.Add(new FormulaToken(FormulaTokenKind.Separator, character.ToString(), start, start + 1));
                position++;
                continue;
            }

            // The longest operator first, so '<=' is one token and not '<' then '='.
            var symbol = Operators.FirstOrDefault(candidate => string.CompareOrdinal(formula, position, candidate, 0, candidate.Length) == 0);
            if (symbol is not null)
            {
                tokens.Add(new FormulaToken(FormulaTokenKind.Operator, symbol, start, start + symbol.Length));
                position += symbol.Length;
                continue;
            }

            // A single quote gets its own hint, because text has to be written in double quotes.
            throw new FormulaError(
                character == '\'' ? "text goes in double quotes: \"…\"" : $"unexpected '{character}'",
                start, start + 1);
        }

        return tokens;
    }

    /// <summary>All the functions the DSL has, and the fewest/most values each takes.</summary>
    public static readonly FormulaFunction[] Functions = new FormulaFunction[]
    {
        new("upper", 1, 1), new("lower", 1, 1), new("proper", 1, 1), new("trim", 1, 1), new("len", 1, 1),
        new("left", 1, 2), new("right", 1, 2), new("mid", 3, 3),
        new("replace", 3, 3), new("substitute", 3, 3), new("contains", 2, 2),
        new("startswith", 2, 2), new("endswith", 2, 2),
        new("concat", 1, Many), new("format", 2, 3), new("text", 2, 3),

        new("round", 1, 2), new("roundup", 1, 2), new("rounddown", 1, 2), new("abs", 1, 1),
        new("min", 1, Many), new("max", 1, Many), new("int", 1, 1), new("mod", 2, 2),
        new("power", 2, 2), new("sqrt", 1, 1), new("value", 1, 2),

        new("today", 0, 0), new("now", 0, 0), new("date", 3, 6), new("adddays", 2, 2), new("addmonths", 2, 2),
        new("addyears", 2, 2), new("addhours", 2, 2), new("addminutes", 2, 2),
        new("year", 1, 1), new("month", 1, 1), new("day", 1, 1), new("hour", 1, 1), new("minute", 1, 1),
        new("weekday", 1, 1), new("datediff", 2, 3),

        new("if", 2, 3), new("and", 1, Many), new("or", 1, Many), new("not", 1, 1), new("isempty", 1, 1),
        new("iferror", 2, 2),

        new("tonumber", 1, 1), new("totext", 1, 1),
    };

    /// <summary>
    /// Lookup ignores case, so UPPER( and upper( find the same entry; building this dictionary
    /// throws if Functions ever holds the same name twice.
    /// </summary>
    private static readonly Dictionary<string, FormulaFunction> ByName = Functions.ToDictionary(function => function.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Tried in this order, so the longest of two sharing a start wins.</summary>
    private static readonly string[] Operators = { "<=", ">=", "<>", "!=", "==", "=", "<", ">", "+", "-", "*", "/", "%", "&" };

    /// <summary>
    /// Both '=' and '==', and both '!=' and '&lt;&gt;', are accepted, and the node keeps whichever
    /// spelling was written.
    /// </summary>
    private static readonly HashSet<string> Comparisons = new() { "=", "==", "!=", "<>", "<", ">", "<=", ">=" };

    /// <summary>No upper limit on the number of values, for <c>concat</c>, <c>min</c> and the rest.</summary>
    private const int Many = int.MaxValue;

    private readonly List<FormulaToken> _tokens;
    private readonly string _formula;
    /// <summary>
    /// Index of the next unread token in _tokens; every parse method advances it and none rewinds
    /// it.
    /// </summary>
    private int _position;

    private FormulaParser(List<FormulaToken> tokens, string formula)
    {
        _tokens = tokens;
        _formula = formula;
    }

    /// <summary>
    /// Null at the end of input, which lets the parse methods tell "no more tokens" apart from a
    /// token of the wrong kind.
    /// </summary>
    private FormulaToken? Peek => _position < _tokens.Count ? _tokens[_position] : null;

    /// <summary>
    /// Does no bounds check; callers use it only after Peek or one of the Is helpers has shown that
    /// a token is there.
    /// </summary>
    private FormulaToken Next() => _tokens[_position++];

    /// <summary>Words are matched without regard to case.</summary>
    private bool IsName(string name) => Peek is { Kind: FormulaTokenKind.Name } token && token.Text.Equals(name, StringComparison.OrdinalIgnoreCase);

    private bool IsOperator(params string[] operators) => Peek is { Kind: FormulaTokenKind.Operator } token && operators.Contains(token.Text);

    /// <summary>A '(' there, ahead of us.</summary>
    private bool IsOpenParen(int offset = 0) => _position + offset < _tokens.Count && _tokens[_position + offset] is { Kind: FormulaTokenKind.Paren, Text: "(" };

    private bool IsCloseParen() => Peek is { Kind: FormulaTokenKind.Paren, Text: ")" };

    private FormulaNode ParseFormula()
    {
        // An input of just '=', or '=' followed only by whitespace, yields no tokens.
        if (_tokens.Count == 0)
            throw new FormulaError("a formula needs something after '='", 0, _formula.Length);

        var node = ParseOr();
        // Anything left after a complete expression, such as a stray ')' or a second value as in
        // =1 2, is rejected here rather than ignored.
        if (Peek is { } leftover)
            throw new FormulaError(
                leftover.Text == ")" ? "unexpected ')' (no '(' to close)" : "unexpected '" + leftover.Text + "'",
                leftover.Start, leftover.End);
        return node;
    }

    /// <summary>
    /// The loop makes 'or' left-associative, as ParseAnd does for 'and': a or b or c builds
    /// or(or(a, b), c).
    /// </summary>
    private FormulaNode ParseOr()
    {
        var node = ParseAnd();
        while (IsName("or"))
        {
            var token = Next();
            node = new BinaryNode("or", node, ParseAnd(), token.Start, token.End);
        }

        return node;
    }

    private FormulaNode ParseAnd()
    {
        var node = ParseNot();
        while (IsName("and"))
        {
            var token = Next();
            node = new BinaryNode("and", node, ParseNot(), token.Start, token.End);
        }

        return node;
    }

    private FormulaNode ParseNot()
    {
        // A 'not' followed by '(' is left to ParseName as the not() function. Otherwise it is a
        // prefix operator that binds looser than comparisons, so not $a$ = 1 means not ($a$ = 1),
        // and the recursion lets not not x nest.
        if (IsName("not") && !IsOpenParen(1))
        {
            var token = Next();
            return new UnaryNode("not", ParseNot(), token.Start, token.End);
        }

        return ParseCompare();
    }

    private FormulaNode ParseCompare()
    {
        var node = ParseConcat();
        // An if, not a loop, so only one comparison is allowed per level. In =1 < 2 < 3 the second
        // '<' is left over and ParseFormula rejects it; chaining needs parentheses.
        if (Peek is { Kind: FormulaTokenKind.Operator } token && Comparisons.Contains(token.Text))
        {
            _position++;
            return new BinaryNode(token.Text, node, ParseConcat(), token.Start, token.End);
        }

        return node;
    }

    private FormulaNode ParseConcat()
    {
        var node = ParseAdditive();
        // '&' sits below '+' and '-', so ="a" & 1 + 2 concatenates the result of 1 + 2.
        while (IsOperator("&"))
        {
            var token = Next();
            node = new BinaryNode("&", node, ParseAdditive(), token.Start, token.End);
        }

        return node;
    }

    private FormulaNode ParseAdditive()
    {
        var node = ParseMultiply();
        while (IsOperator("+", "-"))
        {
            var token = Next();
            node = new BinaryNode(token.Text, node, ParseMultiply(), token.Start, token.End);
        }

        return node;
    }

    private FormulaNode ParseMultiply()
    {
        var node = ParseUnary();
        while (IsOperator("*", "/", "%"))
        {
            var token = Next();
            node = new BinaryNode(token.Text, node, ParseUnary(), token.Start, token.End);
        }

        return node;
    }

    private FormulaNode ParseUnary()
    {
        // Unary signs bind tighter than '*', so -2*3 parses as (-2)*3, and the recursion allows
        // repeated signs such as --1.
        if (IsOperator("-", "+"))
        {
            var token = Next();
            return new UnaryNode(token.Text, ParseUnary(), token.Start, token.End);
        }

        return ParsePrimary();
    }

    private FormulaNode ParsePrimary()
    {
        // Reached when an operator or '(' ends the formula, as in =1+; the error span points just
        // past the last character.
        if (Peek is not { } token)
            throw new FormulaError("the formula ends too early: a value is missing", _formula.Length, _formula.Length + 1);

        _position++;
        var (start, end) = (token.Start, token.End);

        switch (token.Kind)
        {
            case FormulaTokenKind.Number:
                // Any TryParse failure is reported as a number that is too large, and a parsed
                // value passes through FormulaEvaluator.Normalize before it is stored.
                return new NumberNode(FormulaEvaluator.Normalize(decimal.TryParse(token.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)
                    ? number
                    : throw new FormulaError("the number " + token.Text + " is too large", start, end)), start, end);

            case FormulaTokenKind.Text:
                var raw = token.Text;
                // Drops the outer quotes and turns each "" back into one quote, so the token "say
                // ""hi""" becomes say "hi".
                return new TextNode(raw[1..^1].Replace("\"\"", "\""), start, end);

            case FormulaTokenKind.Reference:
                return new ReferenceNode(token.Text, start, end);

            case FormulaTokenKind.Paren:
                if (token.Text == ")")
                    throw new FormulaError("unexpected ')': a value is missing", start, end);

                // Grouping parentheses produce no node of their own; the inner expression is
                // returned directly.
                var inner = ParseOr();
                ExpectClose(token);
                return inner;

            case FormulaTokenKind.Name:
                return ParseName(token);

            default:
                // Reached for a separator or an operator where a value should start, such as a
                // leading ',' or =*2.
                throw new FormulaError("unexpected '" + token.Text + "': a value is missing", start, end);
        }
    }

    private void ExpectClose(FormulaToken open)
    {
        if (IsCloseParen())
        {
            _position++;
            return;
        }

        if (Peek is { } found)
            throw new FormulaError("expected ')' or ',' but found '" + found.Text + "'", found.Start, found.End);

        // When the tokens run out, the error points at the unmatched '(' so it shows where the
        // group began.
        throw new FormulaError("missing ')'", open.Start, open.End);
    }

    private FormulaNode ParseName(FormulaToken token)
    {
        // The lowercased word is what the true, false and null checks compare against.
        var word = token.Text.ToLowerInvariant();
        var start = token.Start;
        var end = token.End;

        if (IsOpenParen())
        {
            var call = Next();

            if (!ByName.TryGetValue(word, out var definition))
            {
                // Only an unknown name written as a call reaches here; the suggestion comes from
                // the Functions table.
                var guess = Suggest(word, Functions.Select(function => function.Name));
                throw new FormulaError(
                    "unknown function '" + token.Text + "'" + (guess is null ? string.Empty : " (did you mean " + guess + "?)"),
                    start, end);
            }

            var arguments = new List<FormulaNode>();
            // f() yields an empty argument list. A trailing comma, as in left("a",), reaches
            // ParsePrimary with ')' and fails there.
            if (!IsCloseParen())
            {
                while (true)
                {
                    arguments.Add(ParseOr());
                    if (Peek is not { Kind: FormulaTokenKind.Separator })
                        break;
                    _position++;
                }
            }

            // Captured before ExpectClose consumes it. ExpectClose throws unless this token is
            // ')', so the count error spans from the name to the closing parenthesis.
            var close = Peek;
            ExpectClose(call);

            if (arguments.Count < definition.MinArgs || arguments.Count > definition.MaxArgs)
                throw new FormulaError($"{definition.Name}() takes {ArgumentCount(definition)}, got {arguments.Count}", start, close?.End ?? end);

            // The node carries the table's spelling of the name, not the one used in the formula.
            return new CallNode(definition.Name, arguments, start, end);
        }

        if (word is "true" or "false")
            return new BooleanNode(word == "true", start, end);

        if (word == "null")
            return new NullNode(start, end);

        // A known function name written without '(' gets a hint to add the parentheses.
        if (ByName.ContainsKey(word))
            throw new FormulaError(word + " is a function: write " + word + "(…)", start, end);

        throw new FormulaError($"unknown name '{token.Text}': text goes in quotes (\"{token.Text}\") and variables between dollar signs (${token.Text}$)", start, end);
    }

    private static string ArgumentCount(FormulaFunction definition)
    {
        static string Values(int count) => $"{count} value{(count == 1 ? string.Empty : "s")}";

        var (min, max) = (definition.MinArgs, definition.MaxArgs);
        // Checked first, so a function taking no values (today, now) reads "no values". Examples:
        // upper gives "1 value", left gives "1 or 2 values", date gives "3 to 6 values" and concat
        // gives "at least 1 value".
        if (max == 0)
            return "no values";
        if (max == Many)
            return "at least " + Values(min);
        if (min == max)
            return Values(min);
        return max == min + 1 ? $"{min} or {Values(max)}" : $"{min} to {Values(max)}";
    }

    private static string? Suggest(string input, IEnumerable<string> candidates)
    {
        string? best = null;
        var bestDistance = Many;

        foreach (var candidate in candidates)
        {
            var distance = EditDistance(input, candidate.ToLowerInvariant());
            // A candidate qualifies only within max(1, length/3) edits; for a five-letter name
            // like upper that allows one, so uper suggests upper. The strict less-than keeps the
            // earlier entry in Functions when two tie.
            if (distance <= Math.Max(1, candidate.Length / 3) && distance < bestDistance)
            {
                best = candidate;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>The edit distance between two strings, counting a swap of neighbours as one edit.</summary>
    private static int EditDistance(string a, string b)
    {
        // Cell [i, j] holds the distance between the first i characters of a and the first j of b;
        // row and column 0 are the cost of inserting or deleting everything.
        var distance = new int[a.Length + 1, b.Length + 1];

        for (var i = 0; i <= a.Length; i++)
            distance[i, 0] = i;
        for (var j = 0; j <= b.Length; j++)
            distance[0, j] = j;

        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                var value = Math.Min(Math.Min(distance[i - 1, j] + 1, distance[i, j - 1] + 1), distance[i - 1, j - 1] + cost);

                // When the last two characters are swapped neighbours, the cost from two steps
                // back plus one is allowed, so len against lne scores 1 rather than 2.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    value = Math.Min(value, distance[i - 2, j - 2] + 1);

                distance[i, j] = value;
            }

        return distance[a.Length, b.Length];
    }
}

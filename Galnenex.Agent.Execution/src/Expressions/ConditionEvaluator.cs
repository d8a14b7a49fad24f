/*
 * Decides whether a condition described by a dictionary of attributes holds, choosing the kind of
 * check from the `type` attribute and treating a missing `type` as a shorthand expression. Text,
 * number and boolean checks convert their operands through ValueConverter and compare them. Number
 * checks and shorthand comparisons both go through CompareValues. Path checks use the file system,
 * with an optional wildcard in the last segment. Window and on-screen checks hand off to probes
 * given to the constructor and throw when a probe is absent. The shorthand is split into tokens
 * and parsed by a recursive-descent Parser into nested closures, and the top closure runs once to
 * give the result.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Commands;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Expressions;

/// <summary>Evaluates the conditions used by <c>if</c>, <c>while</c>, <c>do-while</c> and <c>assert</c>.</summary>
/// <remarks>
/// Two forms are supported:
/// <list type="bullet">
///   <item><description><b>Expression shorthand</b> — a single <c>condition</c> attribute holding a grammar
///   expression, e.g. <c>condition="$Count$ &gt;= 5 and $Name$ contains &quot;INV&quot;"</c>.</description></item>
///   <item><description><b>Explicit type</b> — <c>type</c> plus its own attributes. String, number, boolean,
///   expression and file/folder checks need only a script engine. Window and screen-state checks query the desktop
///   and the live screen respectively.</description></item>
/// </list>
/// </remarks>
public sealed class ConditionEvaluator
{
    /// <summary>
    /// Optional. When null, the windowexists and windownotexists types throw
    /// CommandNotSupportedException before any attribute is read.
    /// </summary>
    private readonly Galnenex.Agent.Core.Interfaces.IWindowProbe? _windowProbe;
    /// <summary>
    /// Optional. When null, the element, desktop element and image types throw
    /// CommandNotSupportedException.
    /// </summary>
    private readonly IScreenStateProbe? _screenProbe;

    public ConditionEvaluator(Galnenex.Agent.Core.Interfaces.IWindowProbe? windowProbe = null, IScreenStateProbe? screenProbe = null)
    {
        _windowProbe = windowProbe;
        _screenProbe = screenProbe;
    }

    /// <summary>
    /// The local functions below capture `p`, `context` and `formulas`, so every operand is read
    /// lazily, only by the case that needs it. A `type` matching no case throws
    /// DslRuntimeException.
    /// </summary>
    public async Task<bool> EvaluateAsync(IReadOnlyDictionary<string, string> p, TaskExecutionContext context, CancellationToken cancellationToken,
        // Names the attributes that were written as formulas, so that an ordinary literal such as "=2" is still read
        // as text.
        IReadOnlyCollection<string>? formulas = null)
    {
        // The match is case-insensitive, and a missing `type` falls back to the shorthand. For
        // example, { condition: "$A$ = 1" } is evaluated as an expression.
        var type = p.TryGetValue("type", out var t) ? t.ToLowerInvariant() : "expression";
        switch (type)
        {
            case "expression":
            case "condition":
                return EvaluateExpression(Required("condition"), context);

            case "string":
                // The operator defaults to equals. Case is ignored only when `ignorecase` is
                // exactly "true", so "True" leaves the comparison case-sensitive.
                return CompareText(Operand("left"), p.GetValueOrDefault("operator") ?? "equals", Operand("right"),
                    ignoreCase: p.GetValueOrDefault("ignorecase") == "true");

            case "number":
                // Both operands must convert to numbers. Because CompareValues checks the text
                // operators first, an operator such as contains still compares the converted
                // values as text.
                return CompareValues(
                    ValueConverter.ToNumber(Operand("left"), "--left"), Required("operator"),
                    ValueConverter.ToNumber(Operand("right"), "--right"));

            case "boolean":
                // Any `is` other than exactly "false", including a missing one, expects true. For
                // example, value false with is="false" gives false == false, which is true.
                return ValueConverter.ToBoolean(Operand("value"), "--value") == (p.GetValueOrDefault("is") != "false");

            // Paths are interpolated as text, or taken from a formula. Each "not" type is the
            // negation of the same existence check.
            case "fileexists": return PathExists(PathOperand("path"), files: true);
            case "filenotexists": return !PathExists(PathOperand("path"), files: true);
            case "folderexists": return PathExists(PathOperand("path"), files: false);
            case "foldernotexists": return !PathExists(PathOperand("path"), files: false);

            case "windowexists" or "windownotexists":
            {
                if (_windowProbe is null)
                {
                    throw new CommandNotSupportedException("Window conditions need desktop automation, which this agent does not provide yet");
                }
                // A missing timeout counts as 0 seconds.
                var timeout = TimeSpan.FromSeconds((double)ValueConverter.ToNumber(Operand("timeout") ?? 0m, "--timeout"));
                var window = Galnenex.Agent.Execution.Commands.DesktopParams.ToWindowQuery(Operand("window")
                    ?? throw new DslRuntimeException("Missing --window"));
                // The second argument is true for windowexists and false for windownotexists, so
                // the probe waits for the window to appear or to disappear.
                return await _windowProbe.WaitForWindowStateAsync(window, type == "windowexists", timeout, cancellationToken);
            }

            case "elementexists" or "elementnotexists":
                return await ScreenStateAsync(ScreenTarget.WebElement, type == "elementexists", p, formulas, context, cancellationToken);

            case "desktopelementexists" or "desktopelementnotexists":
                return await ScreenStateAsync(ScreenTarget.DesktopElement, type == "desktopelementexists", p, formulas, context, cancellationToken);

            case "imageexists" or "imagenotexists":
                return await ScreenStateAsync(ScreenTarget.Image, type == "imageexists", p, formulas, context, cancellationToken);

            default:
                throw new DslRuntimeException($"Unknown condition type '{type}'");
        }

        // All three conditions must hold. For example, right="=2" is read as a formula only when
        // "right" is listed in `formulas`; otherwise it is ordinary text.
        bool IsFormula(string name, string value)
            => formulas is not null && value.StartsWith('=') && formulas.Contains(name);

        // Throws with the attribute name in command-line form, e.g. "Missing --condition".
        string Required(string name) => p.TryGetValue(name, out var v) ? v : throw new DslRuntimeException($"Missing --{name}");

        // Reads a value attribute as a formula when it was written as one and evaluates it otherwise.
        object? Operand(string name)
        {
            // A missing attribute gives null rather than an error, so optional operands can be
            // tested or defaulted by the caller.
            if (!p.TryGetValue(name, out var raw))
            {
                return null;
            }
            return IsFormula(name, raw) ? context.EvaluateFormula(raw) : context.Evaluate(raw);
        }

        string PathOperand(string name)
        {
            var raw = Required(name);
            return IsFormula(name, raw) ? ValueConverter.ToText(context.EvaluateFormula(raw)) : context.Interpolate(raw);
        }
    }
    /// <summary>
    /// Copies the attributes into a CommandNode with an ordinal comparer. The probe can then read
    /// them through the same node helpers the element commands use. The node takes the current
    /// command's Id, or an empty string when there is no current command.
    /// </summary>
    private async Task<bool> ScreenStateAsync(ScreenTarget target, bool shouldExist, IReadOnlyDictionary<string, string> p,
        IReadOnlyCollection<string>? formulas, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        if (_screenProbe is null)
        {
            throw new CommandNotSupportedException("Element and picture conditions need screen automation, which this agent does not provide");
        }
        // Build a node so that an element condition reads its attributes the same way the element commands do.
        var node = new CommandNode { Id = context.CurrentCommand?.Id ?? string.Empty, Type = "if",
            Params = new Dictionary<string, string>(p, StringComparer.Ordinal), Formulas = formulas?.ToList() };
        // The timeout defaults to 0 and is rejected when negative, before the probe is called.
        var timeout = node.Number(context, "timeout", 0);
        if (timeout < 0)
        {
            throw new DslRuntimeException("--timeout cannot be negative");
        }
        return await _screenProbe.WaitForStateAsync(target, shouldExist, node, context, TimeSpan.FromSeconds((double)timeout), cancellationToken);
    }

    /// <summary>
    /// Without * or ?, the path is checked directly. With a wildcard, only the final segment acts
    /// as the pattern, and the directory part must exist as written. For example, C:\in\*.csv is
    /// true once any matching file turns up, because Any stops at the first match. A bare pattern
    /// such as *.txt has an empty directory part, so it yields false.
    /// </summary>
    public static bool PathExists(string path, bool files)
    {
        if (!path.Contains('*') && !path.Contains('?'))
        {
            return files ? File.Exists(path) : Directory.Exists(path);
        }
        var directory = Path.GetDirectoryName(path);
        var pattern = Path.GetFileName(path);
        return !string.IsNullOrEmpty(directory) && Directory.Exists(directory)
            && (files ? Directory.EnumerateFiles(directory, pattern).Any() : Directory.EnumerateDirectories(directory, pattern).Any());
    }

    /// <summary>
    /// Both sides are converted to text and compared ordinally, optionally ignoring case, and the
    /// operator name is case-insensitive. For matches, `right` is a regular expression, and a match
    /// running past two seconds throws RegexMatchTimeoutException. The isempty and isnotempty
    /// operators ignore `right`.
    /// </summary>
    private static bool CompareText(object? left, string op, object? right, bool ignoreCase)
    {
        var l = ValueConverter.ToText(left);
        var r = ValueConverter.ToText(right);
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return op.ToLowerInvariant() switch
        {
            "equals" => string.Equals(l, r, comparison),
            "notequals" => !string.Equals(l, r, comparison),
            "contains" => l.Contains(r, comparison),
            "notcontains" => !l.Contains(r, comparison),
            "startswith" => l.StartsWith(r, comparison),
            "endswith" => l.EndsWith(r, comparison),
            "matches" => Regex.IsMatch(l, r, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None, TimeSpan.FromSeconds(2)),
            "isempty" => l.Length == 0,
            "isnotempty" => l.Length > 0,
            _ => throw new DslRuntimeException($"Unknown string operator '{op}'"),
        };
    }

    /// <summary>Compares two already converted values with a comparison operator.</summary>
    public static bool CompareValues(object? left, string op, object? right)
    {
        // Lowercasing lets "Contains" or "MATCHES" reach the text path below.
        op = op.ToLowerInvariant();
        // Text operators take precedence over every typed comparison, so the operands are compared
        // as text whatever their types.
        if (TextOperators.Contains(op))
        {
            return CompareText(left, op, right, ignoreCase: false);
        }
        int comparison;
        // With a null side, only = and != are allowed, and null and "" count as equal. For
        // example, null = "" is true and null != "x" is true.
        if (left is null || right is null)
        {
            var both = IsNothing(left) && IsNothing(right);
            return op switch { "=" => both, "!=" => !both, _ => throw new DslRuntimeException($"Cannot compare null with '{op}'") };
        }
        // Two DateTime values compare chronologically.
        if (left is DateTime l && right is DateTime r)
        {
            comparison = l.CompareTo(r);
        }
        else if (left is bool || right is bool)
        {
            // With a bool on either side, the texts are compared case-insensitively and the result
            // is only 0 or 1. So true = "TRUE" holds, > holds whenever the texts differ, and <
            // never holds.
            comparison = ValueConverter.ToText(left).Equals(ValueConverter.ToText(right), StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        }
        else if (ValueConverter.TryToNumber(left, out var ln) && ValueConverter.TryToNumber(right, out var rn))
        {
            // This branch is used only when both sides convert to numbers; the comparison is then
            // numeric.
            comparison = ln.CompareTo(rn);
        }
        else
        {
            // Otherwise the texts are compared ordinally, so "b" > "a" holds.
            comparison = string.CompareOrdinal(ValueConverter.ToText(left), ValueConverter.ToText(right));
        }
        return op switch
        {
            "=" => comparison == 0,
            "!=" => comparison != 0,
            ">" => comparison > 0,
            "<" => comparison < 0,
            ">=" => comparison >= 0,
            "<=" => comparison <= 0,
            _ => throw new DslRuntimeException($"Unknown operator '{op}'"),
        };
    }

    // ---------------------------------------------------------------------
    // Expression grammar, for the shorthand:
    //   expression := orExpr
    //   orExpr     := andExpr ("or" andExpr)*
    //   andExpr    := notExpr ("and" notExpr)*
    //   notExpr    := "!" notExpr | compare
    //   compare    := operand [operator operand]
    //   operand    := value | "(" orExpr ")"
    //   value      := $variable$ | $table[1].Column$ | "string" | number | true | false | null | word
    // ---------------------------------------------------------------------

    public static bool EvaluateExpression(string expression, TaskExecutionContext context)
    {
        // Tokens are parsed fully before anything is evaluated. ExpectEnd rejects leftover tokens,
        // such as the second < in "a < b < c". The resulting closure is then run once and its
        // value tested with IsTruthy.
        var parser = new Parser(Tokenize(expression), context, expression);
        var result = parser.ParseOr();
        parser.ExpectEnd();
        return ValueConverter.IsTruthy(result());
    }

    private static List<Token> Tokenize(string input)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < input.Length)
        {
            var c = input[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '(') { tokens.Add(new Token(TokenKind.Open, "(")); i++; continue; }
            if (c == ')') { tokens.Add(new Token(TokenKind.Close, ")")); i++; continue; }

            if (c == '"')
            {
                // A string ends at the next quote, and there is no escape for a quote inside a
                // string.
                var end = input.IndexOf('"', i + 1);
                if (end < 0) { throw new DslRuntimeException($"Unterminated string in condition: {input}"); }
                tokens.Add(new Token(TokenKind.Text, input[(i + 1)..end]));
                i = end + 1;
                continue;
            }

            if ("=!<>".Contains(c))
            {
                // Only !=, >= and <= are read as two-character operators. "==" becomes two "="
                // tokens, which fails as an operand where the second one appears.
                var pair = i + 1 < input.Length ? input.Substring(i, 2) : string.Empty;
                var op = pair is "!=" or ">=" or "<=" ? pair : c.ToString();
                tokens.Add(new Token(TokenKind.Operator, op));
                i += op.Length;
                continue;
            }

            // Anything else up to whitespace or an operator is a reference or a literal word.
            var start = i;
            // A word stops at whitespace, an operator character, a parenthesis or a quote. For
            // example, $A$>5 splits into $A$, > and 5.
            while (i < input.Length && !char.IsWhiteSpace(input[i]) && !"=!<>()\"".Contains(input[i])) { i++; }
            var word = input[start..i];
            // References are classified first, then numbers. NumberStyles.Float accepts a sign and
            // an exponent, so -5 and 1e3 become Number tokens. Everything else, including and, or
            // and true, is a Word.
            var kind = Galnenex.Agent.Execution.Context.TaskExecutionContext.IsLoneReference(word) ? TokenKind.Reference
                : decimal.TryParse(word, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
                    ? TokenKind.Number : TokenKind.Word;
            tokens.Add(new Token(kind, word));
        }
        return tokens;
    }

    private readonly record struct Token(TokenKind Kind, string Value);

    private enum TokenKind { Text, Number, Reference, Word, Operator, Open, Close }

    private sealed class Parser
    {
        private readonly List<Token> _tokens;
        private readonly TaskExecutionContext _context;
        private readonly string _source;
        /// <summary>
        /// Index of the next unread token, advanced by each parse method as it consumes tokens.
        /// </summary>
        private int _position;

        public Parser(List<Token> tokens, TaskExecutionContext context, string source)
        {
            _tokens = tokens;
            _context = context;
            _source = source;
        }

        /// <summary>
        /// Null past the last token, which the methods below use to detect the end of input.
        /// </summary>
        private Token? Peek => _position < _tokens.Count ? _tokens[_position] : null;

        /// <summary>
        /// Keywords must be Word tokens, so a quoted "or" is text, while OR and Or are keywords.
        /// </summary>
        private bool IsKeyword(string keyword)
            => Peek is { Kind: TokenKind.Word } t && t.Value.Equals(keyword, StringComparison.OrdinalIgnoreCase);

        public void ExpectEnd()
        {
            if (Peek is { } token)
            {
                throw new DslRuntimeException($"Unexpected '{token.Value}' in condition: {_source}");
            }
        }

        public Func<object?> ParseOr()
        {
            var left = ParseAnd();
            while (IsKeyword("or"))
            {
                _position++;
                var right = ParseAnd();
                // The copy is needed because the lambda would otherwise capture `left` itself,
                // which is reassigned on the next line, and would call itself forever.
                var l = left;
                // || short-circuits, so the right side is not evaluated once the left is truthy,
                // and the result is a bool.
                left = () => ValueConverter.IsTruthy(l()) || ValueConverter.IsTruthy(right());
            }
            return left;
        }

        private Func<object?> ParseAnd()
        {
            var left = ParseNot();
            while (IsKeyword("and"))
            {
                _position++;
                var right = ParseNot();
                var l = left;
                left = () => ValueConverter.IsTruthy(l()) && ValueConverter.IsTruthy(right());
            }
            return left;
        }

        private Func<object?> ParseNot()
        {
            // A prefix "!" applies to the next negation or comparison, and the recursion allows
            // "!!x".
            if (Peek is { Kind: TokenKind.Operator, Value: "!" })
            {
                _position++;
                var inner = ParseNot();
                return () => !ValueConverter.IsTruthy(inner());
            }
            return ParseCompare();
        }

        private Func<object?> ParseCompare()
        {
            var left = ParseOperand();
            // A lone "!" is not a comparison operator. Seeing one here ends the comparison, and
            // ExpectEnd then reports it.
            var op = Peek switch
            {
                { Kind: TokenKind.Operator } o when o.Value != "!" => o.Value,
                { Kind: TokenKind.Word } w when TextOperators.Contains(w.Value.ToLowerInvariant()) => w.Value,
                _ => null,
            };
            if (op is null)
            {
                return left;
            }
            _position++;
            var right = ParseOperand();
            // Both operands are produced when the closure runs. The operator is passed as written,
            // and CompareValues lowercases it.
            return () => CompareValues(left(), op, right());
        }

        private Func<object?> ParseOperand()
        {
            if (Peek is not { } token)
            {
                throw new DslRuntimeException($"Incomplete condition: {_source}");
            }
            // The token is consumed before the switch, so each case starts after it.
            _position++;
            switch (token.Kind)
            {
                case TokenKind.Open:
                    // A parenthesis restarts at the lowest precedence, so and/or nest inside it.
                    var inner = ParseOr();
                    if (Peek is not { Kind: TokenKind.Close })
                    {
                        throw new DslRuntimeException($"Missing ')' in condition: {_source}");
                    }
                    _position++;
                    return inner;

                case TokenKind.Text:
                    // A quoted string keeps its spaces, so leading spaces in "  Value  " are significant.
                    { var text = _context.Interpolate(token.Value); return () => text; }

                case TokenKind.Number:
                    { var number = decimal.Parse(token.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                      return () => number; }

                case TokenKind.Reference:
                    return () => _context.ResolveReference(token.Value);

                case TokenKind.Word:
                    return token.Value.ToLowerInvariant() switch
                    {
                        "true" => () => (object?)true,
                        "false" => () => (object?)false,
                        "null" => () => null,
                        // A bare word (e.g. 'success') is read as interpolated text.
                        _ => () => _context.Interpolate(token.Value),
                    };

                default:
                    // Reached by an operator or ")" where an operand belongs, e.g. "= 5" or "()".
                    throw new DslRuntimeException($"Unexpected '{token.Value}' in condition: {_source}");
            }
        }
    }

    /// <summary>
    /// Only these four words act as infix operators in the shorthand, and they force text
    /// comparison in CompareValues. Other string operators, such as notcontains and isempty, work
    /// only through type="string".
    /// </summary>
    private static readonly string[] TextOperators =
        ["contains", "startswith", "endswith", "matches"];

    /// <summary>
    /// Treats null and the empty string alike, so either counts as having no value.
    /// </summary>
    internal static bool IsNothing(object? value) => value is null or "";
}

/*
 * Evaluates a parsed formula tree into a value. Literals come back directly, text is interpolated
 * and references are resolved through the shared TaskExecutionContext, and operators and calls
 * recurse through Evaluate. Arithmetic treats blanks as zero and normalizes its decimal results,
 * so trailing zeros disappear. Comparisons use date, bool-as-text, number or ordinal text rules. A
 * call first checks for if, iferror, and, or, which decide themselves which arguments to evaluate;
 * any other call has every argument evaluated in order and handed to the nested FunctionCall,
 * which dispatches by name. Failures it detects are thrown as FormulaError carrying the failing
 * node's Start and End.
 */
using System.Globalization;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Expressions;

/// <summary>
/// Walks a parsed formula against the run's variables.
/// </summary>
internal sealed class FormulaEvaluator
{
    /// <summary>
    /// One invariant culture is used for number-to-text, date parsing and default formatting, so
    /// results do not depend on the machine's locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Only text interpolation and reference resolution go through the run's context, which lets
    /// every helper below stay static.
    /// </summary>
    private readonly TaskExecutionContext context;

    public FormulaEvaluator(TaskExecutionContext context) => this.context = context;

    /// <summary>Drops the trailing zeros a decimal carries in its scale.</summary>
    public static decimal Normalize(decimal value) => value / 1.0000000000000000000000000000m;

    /// <summary>
    /// Returns the error instead of throwing it, so each caller throws it itself, including from
    /// switch arms and the ternary in value(); the span comes from the node.
    /// </summary>
    private static FormulaError Fail(FormulaNode node, string message) =>
        new(message, node.Start, node.End);

    /// <summary>
    /// Decimals are normalized before printing, so a 2.50m result reads as "2.5"; every other value
    /// goes through ValueConverter.ToText.
    /// </summary>
    public static string Text(object? value) => value is decimal number
        ? Normalize(number).ToString(Invariant)
        : ValueConverter.ToText(value);

    /// <summary>
    /// Null and whitespace-only text count as blank, which arithmetic and number arguments then
    /// read as 0, so "" + 3 gives 3.
    /// </summary>
    private static bool IsBlank(object? value) => value switch
    {
        null => true,
        string text => string.IsNullOrWhiteSpace(text),
        _ => false,
    };

    /// <summary>
    /// min() and max() use this to flatten list arguments one level.
    /// </summary>
    private static bool IsList(object? value) => value is System.Collections.IList;

    /// <summary>
    /// Bools and dates are refused before ValueConverter is asked, so true + 1 fails, and a date
    /// compared with a number falls through to text comparison.
    /// </summary>
    private static bool TryNumber(object? value, out decimal number)
    {
        // The out value must be assigned here because the short-circuit can skip TryToNumber.
        number = 0m;
        return value is not (null or bool or DateTime) && ValueConverter.TryToNumber(value, out number);
    }

    /// <summary>Turns a resolver failure into a formula error that points at the node.</summary>
    private static object? Guard(FormulaNode node, Func<object?> resolve)
    {
        try
        {
            return resolve();
        }
        catch (DslRuntimeException exception)
        {
            // Only DslRuntimeException is rewrapped, keeping its message and adding the node's
            // span; any other exception from the resolver passes through unchanged.
            throw Fail(node, exception.Message);
        }
    }

    /// <summary>
    /// Evaluation is recursive and depth-first, and an unrecognised node kind fails with the node's
    /// span instead of yielding null.
    /// </summary>
    public object? Evaluate(FormulaNode node) => node switch
    {
        NumberNode number => number.Value,
        TextNode text => Guard(node, () => context.Interpolate(text.Value)),
        BooleanNode boolean => boolean.Value,
        NullNode => null,
        ReferenceNode reference => Guard(node, () => context.ResolveReference(reference.Text)),
        UnaryNode unary => Unary(unary),
        BinaryNode binary => Binary(binary),
        CallNode call => Call(call),
        _ => throw Fail(node, "unexpected formula part"),
    };

    private object? Unary(UnaryNode node)
    {
        var operand = Evaluate(node.Operand);
        // not uses truthiness and never reaches Arithmetic, so not "abc" works where -"abc" fails.
        if (node.Operator == "not")
        {
            return !ValueConverter.IsTruthy(operand);
        }

        // Every other prefix operator only checks that the operand is numeric, with a blank
        // reading as 0; minus also negates and normalizes.
        var number = Arithmetic(node, node.Operator, operand);
        return node.Operator == "-" ? Normalize(-number) : number;
    }

    private static decimal Arithmetic(FormulaNode node, string op, object? value)
    {
        // A blank counts as zero; anything else that is not a number fails with a message that
        // names the operator and what it was handed.
        if (IsBlank(value))
        {
            return 0m;
        }

        if (TryNumber(value, out var number))
        {
            return number;
        }

        // The & hint is appended only for +, so "a" + 1 reports: '+' needs numbers, got 'a' (join
        // text with &).
        throw Fail(node, $"'{op}' needs numbers, got '{Text(value)}'{(op == "+" ? " (join text with &)" : string.Empty)}");
    }

    private object? Binary(BinaryNode node)
    {
        // and/or are handled before either side is evaluated, so && and || can skip the right
        // side: false and x never evaluates x, and an error inside x never surfaces.
        if (node.Operator == "and")
        {
            return ValueConverter.IsTruthy(Evaluate(node.Left)) && ValueConverter.IsTruthy(Evaluate(node.Right));
        }

        if (node.Operator == "or")
        {
            return ValueConverter.IsTruthy(Evaluate(node.Left)) || ValueConverter.IsTruthy(Evaluate(node.Right));
        }

        // All remaining operators need both values, evaluated left and then right.
        var left = Evaluate(node.Left);
        var right = Evaluate(node.Right);

        if (node.Operator == "&")
        {
            // & joins the text forms, so 1.50 & "x" gives "1.5x".
            return Text(left) + Text(right);
        }

        // = and == both mean equality, and != and <> both mean inequality.
        if (node.Operator is "==" or "!=" or "<>" or "<=" or ">=" or "<" or "=" or ">")
        {
            return Compare(left, node.Operator, right);
        }

        // The left operand is checked first, so when both are bad the message names the left one.
        var a = Arithmetic(node, node.Operator, left);
        var b = Arithmetic(node, node.Operator, right);

        // Checked after conversion, so a blank divisor, read as 0, also fails here.
        if (node.Operator is "/" or "%" && b == 0)
        {
            throw Fail(node, "division by zero");
        }

        try
        {
            // Any operator not listed, including %, falls to the floored Modulo.
            decimal result = node.Operator switch
            {
                "+" => a + b,
                "-" => a - b,
                "*" => a * b,
                "/" => a / b,
                _ => Modulo(a, b),
            };
            return Normalize(result);
        }
        catch (OverflowException)
        {
            // Decimal arithmetic throws OverflowException past its range, and that becomes a
            // formula error on this node.
            throw Fail(node, "number is too large");
        }
    }

    // The sign follows the divisor, so -7 % 2 is 1.
    private static decimal Modulo(decimal a, decimal b) => a - b * decimal.Floor(a / b);

    /// <summary>
    /// Dates compare as dates, numbers as numbers, and anything touching a bool or mixing text
    /// with a number as text.
    /// </summary>
    public static bool Compare(object? left, string op, object? right)
    {
        // Nulls become empty text before any branch, so null = "" is true.
        left ??= string.Empty;
        right ??= string.Empty;

        int comparison;
        if (left is DateTime leftDate && right is DateTime rightDate)
        {
            comparison = leftDate.CompareTo(rightDate);
        }
        else if (left is bool || right is bool)
        {
            // Bools only support equality: the text forms match case-insensitively, so true =
            // "TRUE" holds, and an unequal pair always reads as greater, so < is false and > is
            // true.
            comparison = Text(left).Equals(Text(right), StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        }
        else if (TryNumber(left, out var leftNumber) && TryNumber(right, out var rightNumber))
        {
            // Numbers order numerically, so 10 > 9 holds even though "10" sorts before "9" as
            // text.
            comparison = leftNumber.CompareTo(rightNumber);
        }
        else
        {
            // Ordinal and case-sensitive, so "a" > "B" is true because 'a' is 97 and 'B' is 66.
            comparison = string.CompareOrdinal(Text(left), Text(right));
        }

        // CompareOrdinal hands back the gap between the differing characters, not just its sign.
        comparison = Math.Sign(comparison);

        // Any op not matched above, including >=, is treated as >=.
        return op switch
        {
            "==" or "=" => comparison == 0,
            "!=" or "<>" => comparison != 0,
            "<" => comparison < 0,
            ">" => comparison > 0,
            "<=" => comparison <= 0,
            _ => comparison >= 0,
        };
    }

    private object? Call(CallNode node)
    {
        var nodes = node.Args;

        // if() evaluates one side only and iferror() only catches work done under its first side, so
        // no other function could reproduce either of them.
        switch (node.Name)
        {
            case "if":
                // Only the chosen branch is evaluated; when the condition is false and there is no
                // third argument, the result is null.
                if (ValueConverter.IsTruthy(Evaluate(nodes[0])))
                {
                    return Evaluate(nodes[1]);
                }

                return nodes.Count > 2 ? Evaluate(nodes[2]) : null;

            case "iferror":
                try
                {
                    // A formula or runtime error raised while evaluating the first argument
                    // discards that work and returns the second argument's value; exceptions of
                    // other types still propagate.
                    return Evaluate(nodes[0]);
                }
                catch (Exception exception) when (exception is FormulaError or DslRuntimeException)
                {
                    return Evaluate(nodes[1]);
                }

            // and()/or() take any number of conditions and stop at the first one that settles the answer.
            case "and":
                // All and Any stop at the first false or true, so later arguments are never
                // evaluated; and() with no arguments is true, and or() with none is false.
                return nodes.All(argument => ValueConverter.IsTruthy(Evaluate(argument)));

            case "or":
                return nodes.Any(argument => ValueConverter.IsTruthy(Evaluate(argument)));
        }

        // Every argument is evaluated, in order, before dispatch, so an error in any argument
        // surfaces even when the function would not use it.
        var arguments = nodes.Select(Evaluate).ToList();
        try
        {
            return new FunctionCall(node, arguments).Run();
        }
        catch (FormulaError)
        {
            // Rethrown as is so it keeps its own span instead of being widened to the whole call.
            throw;
        }
        catch (OverflowException)
        {
            // For example, power(10, 30) multiplies past decimal's range, and addyears() overflows
            // its checked month count.
            throw Fail(node, "number is too large");
        }
        catch (ArgumentOutOfRangeException)
        {
            // DateTime arithmetic throws this when a result leaves the years 1 to 9999, for
            // example when a day is added to the last representable day.
            throw Fail(node, "the date is out of range");
        }
    }

    /// <summary>Runs one function's arguments through one switch instead of slicing a list before
    /// every call.</summary>
    private sealed class FunctionCall
    {
        private readonly CallNode node;
        /// <summary>
        /// Argument values are already evaluated and kept in call order; positions past the end
        /// read as null through Arg.
        /// </summary>
        private readonly List<object?> args;

        public FunctionCall(CallNode node, List<object?> args)
        {
            this.node = node;
            this.args = args;
        }

        private string Name => node.Name;
        /// <summary>
        /// An omitted argument reads as null, so NumberArg treats it as blank and returns 0.
        /// </summary>
        private object? Arg(int index) => index < args.Count ? args[index] : null;
        /// <summary>
        /// Tells an omitted argument apart from one passed as null, which is what lets Count and
        /// Digits apply their defaults.
        /// </summary>
        private bool Has(int index) => index < args.Count;
        private string TextArg(int index) => Text(Arg(index));

        /// <summary>
        /// Follows the same blank-is-zero rule as Arithmetic but names the function in its message.
        /// </summary>
        private decimal Number(object? value)
        {
            if (IsBlank(value))
            {
                return 0m;
            }

            if (TryNumber(value, out var number))
            {
                return number;
            }

            throw Fail(node, Name + "() needs a number, got '" + Text(value) + "'");
        }

        private decimal NumberArg(int index) => Number(Arg(index));

        /// <summary>
        /// Rejects fractions (2.5 fails, 2.0 passes) and values outside int's range before the
        /// cast, which would otherwise throw OverflowException.
        /// </summary>
        private int Whole(int index)
        {
            var value = NumberArg(index);
            if (value != decimal.Truncate(value))
            {
                throw Fail(node, Name + "() needs a whole number, got " + Text(value));
            }

            if (value > int.MaxValue || value < int.MinValue)
            {
                throw Fail(node, "number is too large");
            }

            return (int)value;
        }

        private int Count(int index, int fallback)
        {
            // An omitted count takes the fallback, so left("abc") takes one character, while
            // left("abc", -1) fails.
            var count = Has(index) ? Whole(index) : fallback;
            if (count < 0)
            {
                throw Fail(node, $"{Name}() needs a count of 0 or more, got {count}");
            }

            return count;
        }

        // -2 rounds to hundreds, 3 keeps three places, and omitting it rounds to a whole number.
        private int Digits(int index) => Has(index) ? Whole(index) : 0;

        /// <summary>
        /// Accepts a DateTime or text that TryParseDate reads, including "now"; numbers are
        /// refused.
        /// </summary>
        private DateTime Date(int index)
        {
            var value = Arg(index);
            if (value is DateTime date)
            {
                return date;
            }

            if (value is string text && TryParseDate(text, out date))
            {
                return date;
            }

            throw Fail(node, Name + "() needs a date, got '" + Text(value) + "'");
        }

        /// <summary>
        /// An omitted or blank name gives null, which callers read as invariant; predefinedOnly
        /// makes unknown names throw, and that throw becomes the formula error below.
        /// </summary>
        private CultureInfo? Culture(int index)
        {
            if (!Has(index))
            {
                return null;
            }

            var name = TextArg(index).Trim();
            if (name.Length == 0)
            {
                return null;
            }

            try
            {
                return CultureInfo.GetCultureInfo(name, predefinedOnly: true);
            }
            catch (CultureNotFoundException)
            {
                throw Fail(node, "unknown culture '" + name + "'");
            }
        }

        public object? Run()
        {
            switch (Name)
            {
                case "upper":
                    // Invariant casing keeps results the same whatever the current culture is.
                    return TextArg(0).ToUpperInvariant();
                case "lower":
                    return TextArg(0).ToLowerInvariant();
                case "proper":
                    return Proper(TextArg(0));
                case "trim":
                    return TextArg(0).Trim();

                case "len":
                {
                    // A collection gives its element count; anything else gives the length of its
                    // text form.
                    return Arg(0) is System.Collections.ICollection collection
                        ? collection.Count
                        : (decimal)TextArg(0).Length;
                }
                case "left":
                {
                    var text = TextArg(0);
                    // The count is clamped to the text length, so left("ab", 5) gives "ab".
                    return text[..Math.Min(Count(1, 1), text.Length)];
                }
                case "right":
                {
                    var text = TextArg(0);
                    var count = Math.Min(Count(1, 1), text.Length);
                    // ^count.. takes the last count characters, and a count of 0 gives "".
                    return text[^count..];
                }
                case "mid":
                {
                    var text = TextArg(0);
                    // mid() is 1-based: for mid("hello", 2, 3) the length is min(3, 5 - 2 + 1) =
                    // 3, so Substring(1, 3) gives "ell". An omitted length is 0 and gives "", and
                    // a start past the end also gives "".
                    var start = Whole(1);
                    if (start < 1)
                    {
                        throw Fail(node, $"mid() starts at character 1 or later, got {start}");
                    }

                    var length = Count(2, 0);
                    return start > text.Length ? string.Empty : text.Substring(start - 1, Math.Min(length, text.Length - start + 1));
                }
                // replace and substitute are one function that swaps every ordinal, case-sensitive
                // occurrence.
                case "replace":
                case "substitute":
                {
                    // An empty search string has no occurrences, so an unfilled template still comes back.
                    var search = TextArg(1);
                    return search.Length == 0
                        ? TextArg(0)
                        : TextArg(0).Replace(search, TextArg(2), StringComparison.Ordinal);
                }
                case "contains":
                    // All three tests are ordinal and case-sensitive, and an empty second argument
                    // makes each of them true.
                    return TextArg(0).Contains(TextArg(1), StringComparison.Ordinal);
                case "startswith":
                    return TextArg(0).StartsWith(TextArg(1), StringComparison.Ordinal);
                case "endswith":
                    return TextArg(0).EndsWith(TextArg(1), StringComparison.Ordinal);
                case "concat":
                    // Unlike the other text functions, concat takes every argument, not a fixed
                    // few.
                    return string.Concat(args.Select(Text));

                case "format":
                case "text":
                    // The optional third argument names a culture; without one, invariant
                    // formatting applies.
                    return Format(Arg(0), TextArg(1), Culture(2));

                case "round":
                    // An omitted digit count rounds to a whole number.
                    return Round(NumberArg(0), Digits(1));
                case "roundup":
                    return RoundAway(NumberArg(0), Digits(1), up: true);
                case "rounddown":
                    return RoundAway(NumberArg(0), Digits(1), up: false);
                case "abs":
                    return Math.Abs(NumberArg(0));
                case "min":
                case "max":
                {
                    // Each list argument is flattened one level and every element must be numeric;
                    // blanks count as 0, so min over a list holding 3 and "" together with 5 gives
                    // 0.
                    var numbers = args
                        .SelectMany(value => IsList(value) ? ((System.Collections.IList)value!).Cast<object?>() : new[] { value })
                        .Select(Number)
                        .ToList();

                    if (numbers.Count == 0)
                    {
                        throw Fail(node, Name + "() has no numbers");
                    }

                    return Name == "min" ? numbers.Min() : numbers.Max();
                }
                case "int":
                    // Floors rather than truncates, so int(-2.5) is -3.
                    return decimal.Floor(NumberArg(0));
                case "mod":
                {
                    var divisor = NumberArg(1);
                    if (divisor == 0)
                    {
                        throw Fail(node, "division by zero");
                    }

                    // Uses the same floored modulo as %, so mod(-7, 2) is 1: floor(-3.5) is -4,
                    // and -7 - 2 × -4 = 1. Likewise mod(7, -2) is -1.
                    return Normalize(Modulo(NumberArg(0), divisor));
                }
                case "power":
                    return Power(NumberArg(0), NumberArg(1));
                case "sqrt":
                {
                    var number = NumberArg(0);
                    if (number < 0)
                    {
                        throw Fail(node, "sqrt() needs a number of 0 or more");
                    }

                    // Goes through double, so results carry only double precision, though sqrt(4)
                    // is still exactly 2.
                    return Normalize((decimal)Math.Sqrt((double)number));
                }

                case "value":
                case "tonumber":
                {
                    // A value that is already a number comes back as it is; text may carry a culture's
                    // separators when value() is given one.
                    var value = Arg(0);
                    if (value is decimal already)
                    {
                        return already;
                    }

                    // Only value() reads a second argument as a culture; tonumber() never does.
                    var culture = Name == "value" ? Culture(1) : null;
                    if (culture is null)
                    {
                        // Without a culture, parsing goes through ValueConverter by way of Number,
                        // and a blank reads as 0.
                        return Normalize(NumberArg(0));
                    }

                    // Allows whitespace, leading or trailing signs, group separators and
                    // exponents; with "de-DE", "1.234,5" parses to 1234.5.
                    const NumberStyles Loose = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                        | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                        | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent;

                    return decimal.TryParse(TextArg(0).Trim(), Loose, culture, out var number)
                        ? Normalize(number)
                        : throw Fail(node, Name + "() needs a number, got '" + TextArg(0) + "'");
                }

                case "totext":
                    return TextArg(0);

                case "today":
                    // Both read the machine's local clock, so two now() calls in one formula can
                    // differ.
                    return DateTime.Today;
                case "now":
                    return DateTime.Now;
                case "date":
                {
                    // Every argument must be a whole number. The first three are year, month and
                    // day, and hour, minute and second default to 0.
                    var parts = Enumerable.Range(0, args.Count).Select(Whole).ToArray();
                    int Part(int index, int fallback) => index < parts.Length ? parts[index] : fallback;

                    int year = parts[0], month = parts[1], day = parts[2];
                    int hour = Part(3, 0), minute = Part(4, 0), second = Part(5, 0);

                    // The || order checks year and month before DaysInMonth needs them, so a 29th
                    // of February in a non-leap year fails with this message rather than an
                    // exception.
                    if (year is < 1 or > 9999 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)
                        || hour is < 0 or > 23 || minute is < 0 or > 59 || second is < 0 or > 59)
                    {
                        throw Fail(node, "date() is not a valid date");
                    }

                    return new DateTime(year, month, day, hour, minute, second);
                }
                case "adddays":
                    // Fractional counts are allowed, so adddays(d, 0.5) adds twelve hours.
                    return Date(0).AddDays((double)NumberArg(1));
                case "addhours":
                    return Date(0).AddHours((double)NumberArg(1));
                case "addminutes":
                    return Date(0).AddMinutes((double)NumberArg(1));
                case "addmonths":
                    // AddMonths clamps to the target month's last day, so adding a month to the
                    // 31st of one month lands on the last day of the next.
                    return Date(0).AddMonths(Whole(1));
                case "addyears":
                    // Years become months times 12; checked makes an oversized count overflow into
                    // "number is too large" instead of wrapping.
                    return Date(0).AddMonths(checked(Whole(1) * 12));
                case "year":
                    return (decimal)Date(0).Year;
                case "month":
                    return (decimal)Date(0).Month;
                case "day":
                    return (decimal)Date(0).Day;
                case "hour":
                    return (decimal)Date(0).Hour;
                case "minute":
                    return (decimal)Date(0).Minute;
                // Monday is 1 and Sunday is 7.
                case "weekday":
                {
                    // DayOfWeek numbers Sunday as 0, so it is remapped to 7.
                    var day = (int)Date(0).DayOfWeek;
                    return (decimal)(day == 0 ? 7 : day);
                }
                case "datediff":
                {
                    var start = Date(0);
                    var end = Date(1);
                    // The unit is trimmed and lowercased, and an omitted unit means days.
                    return DateDiff(start, end, Has(2) ? TextArg(2).Trim().ToLowerInvariant() : "days");
                }

                case "not":
                    return !ValueConverter.IsTruthy(Arg(0));
                case "isempty":
                {
                    // Works like IsBlank, except that an empty collection also counts as empty.
                    return Arg(0) switch
                    {
                        null => true,
                        string text => string.IsNullOrWhiteSpace(text),
                        System.Collections.ICollection collection => collection.Count == 0,
                        _ => false,
                    };
                }

                default:
                    throw Fail(node, "unknown function '" + Name + "'");
            }
        }

        /// <summary>
        /// Numbers are tried first, then DateTime values, then text that parses as a date; format
        /// strings follow .NET's standard and custom patterns.
        /// </summary>
        private string Format(object? value, string format, CultureInfo? culture)
        {
            var target = culture ?? Invariant;
            try
            {
                if (TryNumber(value, out var number))
                {
                    return number.ToString(format, target);
                }

                if (value is DateTime supplied)
                {
                    return supplied.ToString(format, target);
                }

                if (value is string text && TryParseDate(text, out var date))
                {
                    return date.ToString(format, target);
                }
            }
            catch (FormatException)
            {
                // A FormatException from any of the three attempts becomes one error naming the
                // bad pattern.
                throw Fail(node, Name + "(): \"" + format + "\" is not a format");
            }

            // Reached for bools and for text that reads as neither a number nor a date.
            throw Fail(node, Name + "() needs a number or a date, got '" + Text(value) + "'");
        }

        // A month only counts once the same day and time of the month is reached, so 2026-01-31 to
        // 2026-02-01 is 0 months.
        private decimal DateDiff(DateTime start, DateTime end, string unit)
        {
            // Rest is the offset from the start of the month, day and time together, and decides
            // whether a partial month has been completed.
            TimeSpan Rest(DateTime date) => date - new DateTime(date.Year, date.Month, 1);

            switch (unit)
            {
                // Integer tick division truncates toward zero, so 36 hours is 1 day and -36 hours
                // is -1.
                case "days": return (decimal)((end - start).Ticks / TimeSpan.TicksPerDay);
                case "hours": return (decimal)((end - start).Ticks / TimeSpan.TicksPerHour);
                case "minutes": return (decimal)((end - start).Ticks / TimeSpan.TicksPerMinute);
                case "seconds": return (decimal)((end - start).Ticks / TimeSpan.TicksPerSecond);
                case "months":
                case "years":
                {
                    // This is the raw calendar gap, so the 31st of one month to the 1st of the
                    // next starts as 1 month.
                    var months = (end.Year - start.Year) * 12 + (end.Month - start.Month);
                    // Rest of the 1st (0 days) is less than Rest of the 31st (30 days), so months
                    // drops to 0; the next check mirrors this for negative gaps.
                    if (months > 0 && Rest(end) < Rest(start))
                    {
                        months--;
                    }

                    if (months < 0 && Rest(end) > Rest(start))
                    {
                        months++;
                    }

                    // Years come from whole months by integer division toward zero, so 23 months
                    // is 1 year and -23 is -1.
                    return (decimal)(unit == "months" ? months : months / 12);
                }
                default:
                    throw Fail(node, "datediff() unit is days, hours, minutes, seconds, months or years");
            }
        }

        private decimal Power(decimal number, decimal exponent)
        {
            if (number == 0 && exponent < 0)
            {
                // 0 ** negative is division by zero, so it gets the message every other division gives.
                throw Fail(node, "division by zero");
            }

            // A whole exponent multiplies the decimal out, staying exact where Math.Pow never is.
            if (exponent == decimal.Truncate(exponent) && decimal.Abs(exponent) <= 100)
            {
                decimal result = 1m;
                // The loop runs abs(exponent) times, so power(2, -3) builds 8 and returns 1 / 8 =
                // 0.125.
                for (var step = 0; step < decimal.Abs(exponent); step++)
                {
                    result *= number;
                }

                return Normalize(exponent < 0 ? 1m / result : result);
            }

            // A negative base to a fractional power has no real answer, and a number past double's
            // range overflows instead of reaching decimal.
            var powered = Math.Pow((double)number, (double)exponent);
            // For example, power(-8, 0.5) gives NaN.
            if (double.IsNaN(powered))
            {
                throw Fail(node, "power() has no real result for these numbers");
            }

            if (double.IsInfinity(powered))
            {
                throw Fail(node, "number is too large");
            }

            // Exponents that are fractional or whose size is over 100 come here; a finite double
            // beyond decimal's range throws OverflowException on the cast, which Call reports as
            // "number is too large".
            return Normalize((decimal)powered);
        }
    }

    /// <summary>
    /// First letter of every word up, the rest down, so <c>ACME CORP</c> and <c>acme corp</c>
    /// both read back as <c>Acme Corp</c>.
    /// </summary>
    private static string Proper(string text)
    {
        var characters = text.ToCharArray();
        // afterLetter tracks whether the previous character was a letter, so any non-letter starts
        // a new word: "o'neil" becomes "O'Neil" and "3rd" becomes "3Rd".
        var afterLetter = false;
        for (var index = 0; index < characters.Length; index++)
        {
            var isLetter = char.IsLetter(characters[index]);
            if (isLetter)
            {
                characters[index] = afterLetter ? char.ToLowerInvariant(characters[index]) : char.ToUpperInvariant(characters[index]);
            }

            afterLetter = isLetter;
        }

        return new string(characters);
    }

    private static bool TryParseDate(string text, out DateTime date)
    {
        var trimmed = text.Trim();
        // "now" in any case stands for the current local time.
        if (trimmed.Equals("now", StringComparison.OrdinalIgnoreCase))
        {
            date = DateTime.Now;
            return true;
        }

        // Invariant parsing reads slash-separated dates month first.
        return DateTime.TryParse(trimmed, Invariant, DateTimeStyles.None, out date);
    }

    private static decimal RoundAway(decimal value, int digits, bool up)
    {
        // Works on the magnitude, so roundup() moves away from zero and rounddown() toward it.
        var scale = digits >= 0 ? Pow10(digits) : decimal.One / Pow10(-digits);
        // For roundup(-2.31, 1): 2.31 × 10 = 23.1, ceiling 24, ÷ 10 = 2.4, and the sign makes it
        // -2.4. With negative digits the scale is fractional: roundup(123, -1) gives 12.3, then
        // 13, then 130.
        var scaled = decimal.Abs(value) * scale;
        var applied = (up ? decimal.Ceiling(scaled) : decimal.Floor(scaled)) / scale;

        return Normalize((decimal)Math.Sign(value) * applied);
    }

    private static decimal Round(decimal value, int digits)
    {
        if (digits >= 0)
        {
            // Digits are capped at 28, decimal.Round's limit, and ties go away from zero, so
            // round(2.5) is 3, not 2.
            return Normalize(decimal.Round(value, Math.Min(digits, 28), MidpointRounding.AwayFromZero));
        }

        // Rounding the quotient keeps the ties a negative count has to settle away from zero.
        var scale = Pow10(-digits);
        // For round(1250, -2): 1250 ÷ 100 = 12.5, which rounds to 13, and × 100 gives 1300.
        return Normalize(decimal.Round(value / scale, 0, MidpointRounding.AwayFromZero) * scale);
    }

    /// <summary>
    /// Any count of 0 or less gives 1; counts above 28 overflow decimal, which Call reports as
    /// "number is too large".
    /// </summary>
    private static decimal Pow10(int digits)
    {
        decimal result = 1m;
        for (var step = 0; step < digits; step++)
        {
            result *= 10m;
        }

        return result;
    }
}

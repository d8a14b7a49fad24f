using System.Collections;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>javascript --code:"…" --output:result</c> — runs a piece of JavaScript in Jint, an interpreter inside the agent,
/// for the calculation or reshaping a task's own steps make long-winded. Every task variable is a global of the same
/// name (<c>total * 1.2</c>, <c>order.lines.length</c>), and the value of the last statement comes back in
/// <c>--output</c> as a task value: numbers as numbers, objects as records, arrays as lists.
/// <para>
/// The code is taken as it is written: <c>$</c> is a letter in JavaScript, so <c>$x$</c> is not replaced here
/// (the server leaves <c>--code</c> alone when it upgrades references for the same reason). The script reaches
/// nothing of .NET or the machine, and stops after <c>--timeout</c> seconds (30 by default).
/// </para>
/// </summary>
public sealed class JavaScriptExecutor : ICommandExecutor
{
    /// <summary>Deep enough for honest recursion, shallow enough that a runaway one fails before the agent's stack does.</summary>
    private const int MaxRecursion = 256;

    /// <summary>A script that builds data without end fails instead of taking the agent's memory.</summary>
    private const long MaxMemoryBytes = 256L * 1024 * 1024;

    public string CommandType => "javascript";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var code = command.Required("code");
        var timeout = Web.Timeout(command, context);
        var engine = new Jint.Engine(options => options
            .Strict(false)
            .LimitRecursion(MaxRecursion)
            .LimitMemory(MaxMemoryBytes)
            .TimeoutInterval(timeout)
            .CancellationToken(cancellationToken));

        foreach (var (name, value) in context.Variables)
        {
            engine.SetValue(name, ToJs(engine, value));
        }

        engine.SetValue("Global", ToJs(engine, context.Globals));

        JsValue completion;
        try
        {
            completion = engine.Evaluate(code);
        }
        catch (JavaScriptException exception)
        {
            // Jint reports code it cannot read as a thrown SyntaxError; the same code fails the same way every time.
            var syntax = exception.Error is ObjectInstance error && error.Get("name").ToString() == "SyntaxError";
            throw new DslRuntimeException(
                $"JavaScript {(syntax ? "syntax error" : "error")} at line {exception.Location.Start.Line}: {exception.Message}", exception)
            {
                Retryable = !syntax
            };
        }
        catch (Acornima.ParseErrorException exception)
        {
            throw new DslRuntimeException($"JavaScript syntax error: {exception.Message}", exception) { Retryable = false };
        }
        catch (TimeoutException exception)
        {
            throw new DslRuntimeException(
                $"The JavaScript did not finish within {timeout.TotalSeconds:0.##}s (--timeout)", exception) { Retryable = false };
        }
        catch (ExecutionCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        catch (JintException exception)
        {
            throw new DslRuntimeException("The JavaScript was stopped: " + exception.Message, exception) { Retryable = false };
        }

        if (command.Param("output") is not null)
        {
            Web.SetOutput(command, context, FromJs(completion));
        }

        return Task.CompletedTask;
    }

    /// <summary>A task value as JavaScript: records become objects, lists and tables arrays, numbers doubles.</summary>
    private static JsValue ToJs(Jint.Engine engine, object? value)
    {
        switch (value)
        {
            case null:
                return JsValue.Null;
            case string text:
                return new JsString(text);
            case bool flag:
                return flag ? JsBoolean.True : JsBoolean.False;
            case DateTime or DateTimeOffset:
                return JsValue.FromObject(engine, value);
            case IDictionary<string, object?> record:
            {
                var result = new JsObject(engine);
                foreach (var (key, item) in record)
                {
                    result.Set(key, ToJs(engine, item));
                }

                return result;
            }
            case IEnumerable items and not byte[]:
                return new JsArray(engine, items.Cast<object?>().Select(item => ToJs(engine, item)).ToArray());
            default:
                return ValueConverter.TryToNumber(value, out var number)
                    ? new JsNumber((double)number)
                    : new JsString(ValueConverter.ToText(value));
        }
    }

    /// <summary>A JavaScript value as a task value: a whole or decimal number as a decimal, a date as a local date.</summary>
    private static object? FromJs(JsValue value)
    {
        if (value.IsNull() || value.IsUndefined()) return null;
        if (value.IsString()) return value.AsString();
        if (value.IsBoolean()) return value.AsBoolean();
        if (value.IsNumber())
        {
            var number = value.AsNumber();
            // NaN, Infinity and numbers beyond decimal's range have no task number: they stay what JavaScript prints.
            return double.IsFinite(number) && Math.Abs(number) < 7.9e28 ? (decimal)number : value.ToString();
        }

        if (value.IsDate()) return value.AsDate().ToDateTime().ToLocalTime();
        if (value.IsArray())
        {
            var array = value.AsArray();
            var list = new List<object?>((int)array.Length);
            for (uint index = 0; index < array.Length; index++)
            {
                list.Add(FromJs(array.Get(index)));
            }

            return list;
        }

        if (value is ObjectInstance target && !target.IsCallable())
        {
            var record = ValueConverter.NewRecord();
            foreach (var key in target.GetOwnPropertyKeys(Types.String))
            {
                var property = target.GetOwnProperty(key);
                if (property.Enumerable)
                {
                    record[key.AsString()] = FromJs(target.Get(key));
                }
            }

            return record;
        }

        return value.ToString();
    }
}

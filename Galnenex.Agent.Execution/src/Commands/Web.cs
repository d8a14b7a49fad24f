/*
 * Resolves which IWebAutomation page a command acts on and supplies shared parameter helpers.
 * Every path starts from Session, the task-wide driver held by the context. Target then switches
 * it to a --browser page taken from an open summary, and TargetAsync can instead pick a page by a
 * --window title, with --browser taking precedence when both are given. In each path the --frame
 * choice is applied last, after any page switch. Timeout and SetOutput read --timeout and --output
 * the same way for every browser command.
 */
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands
{
    internal static class Web
    {
        /// <summary>The one driver session shared by a task.</summary>
        public static IWebAutomation Session(TaskExecutionContext context, IWebAutomationFactory factory)
        {
            // factory.Create is handed over as a method group, so the context decides when a new
            // driver is built.
            return context.GetOrAddResource(factory.Create);
        }

        /// <summary>
        /// Like <see cref="Target"/>, but when no --browser is given and --window is, finds the page
        ///  by the title of that desktop window.
        /// </summary>
        public static async Task<IWebAutomation> TargetAsync(CommandNode command, TaskExecutionContext context, IWebAutomationFactory factory, CancellationToken cancellationToken)
        {
            if (command.Param("browser") == null && command.Param("window") != null)
            {
                IWebAutomation web = Session(context, factory);
                WindowQuery query = DesktopParams.Window(command, context);
                // Only the window title is used to match the page, so a window query without a
                // title cannot locate it.
                if (query.Title == null)
                    throw new DslRuntimeException("The window variable " + command.Param("window") + " needs a title to find the browser page");
                try
                {
                    await web.UseByTitleAsync(query.Title, Timeout(command, context), cancellationToken);
                }
                catch (InvalidOperationException error)
                {
                    // The variable name is appended so the error shows which --window could not be
                    // matched.
                    throw new DslRuntimeException(error.Message + " (" + command.Param("window") + ")");
                }
                UseFrame(web, command, context);
                return web;
            }
            // With --browser given, or with neither parameter, the plain Target rules apply.
            return Target(command, context, factory);
        }

        private static void UseFrame(IWebAutomation web, CommandNode command, TaskExecutionContext context)
        {
            web.UseFrame(command.Param("frame") == null ? null : command.Text(context, "frame"));
        }

        /// <summary>
        /// Connects to `--browser` — a page from `browser --action:open --output:…` — instead of the task's current page,
        ///  so a flow can tell its own tabs apart.
        /// </summary>
        public static IWebAutomation Target(CommandNode command, TaskExecutionContext context, IWebAutomationFactory factory)
        {
            IWebAutomation web = Session(context, factory);
            if (command.Param("browser") == null)
            {
                UseFrame(web, command, context);
                return web;
            }

            object? value = command.Value(context, "browser");
            // Accepts only a dictionary record with Kind equal to "browser" and a SessionId entry,
            // the shape the open action writes; anything else falls through to the error below.
            if (value is System.Collections.Generic.IDictionary<string, object?> record
                && record.TryGetValue("Kind", out object? kind) && ValueConverter.ToText(kind) == "browser"
                && record.TryGetValue("SessionId", out object? session))
            {
                try
                {
                    web.Use(ValueConverter.ToText(session));
                }
                catch (InvalidOperationException error)
                {
                    throw new DslRuntimeException(error.Message + " (" + command.Param("browser") + ")");
                }
                // The frame is chosen after the page switch, so --frame applies inside the --browser page.
                UseFrame(web, command, context);
                return web;
            }

            // Null and empty text both read as nothing; text longer than 60 characters is cut, so
            // a 100-character string shows its first 60 plus an ellipsis, and non-text values are
            // described by JsonData.Describe.
            string described = value is null ? "nothing" : value is string text ? (text == "" ? "nothing" : "the text '" + (text.Length > 60 ? text[..60] + "…" : text) + "'") : Variables.JsonData.Describe(value);
            throw new DslRuntimeException($"--browser must be a page from browser --action:open --output: {command.Param("browser")} holds {described}. "
                + $"Give the open command --output:{command.Param("browser")?.Trim('$')} (a set --type:browser alone holds no page)");
        }

        public static TimeSpan Timeout(CommandNode command, TaskExecutionContext context)
        {
            // The value is in seconds and defaults to 30; --timeout:2.5 gives a span of 2.5
            // seconds.
            return TimeSpan.FromSeconds((double)command.Number(context, "timeout", 30)!);
        }

        public static void SetOutput(this CommandNode command, TaskExecutionContext context, object? value, bool required = false)
        {
            string? variable = command.Param("output");
            // Without --output the value is discarded, unless the caller marked it required.
            if (variable != null)
                context.SetVariable(variable, value);
            else if (required)
                throw new DslRuntimeException("Missing required parameter --output");
        }
    }
}

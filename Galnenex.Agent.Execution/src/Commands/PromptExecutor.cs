using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>prompt</c> is an InputBox: it asks the person running the robot for a value and keeps going.
/// <code>
/// prompt --title:"Order copier" --message:"Which order?" --output:$orderId$
/// prompt --title:"Login" --message:"Excel password" --type:password --output:$secret$
/// prompt --message:"How many copies?" --type:number --output:$copies$
/// prompt --message:"Which office?" --type:choice --options:[Lima,Arequipa] --output:$office$
/// prompt --message:"Folder to save the reports in" --type:folder --output:$folder$
/// </code>
/// <c>--type</c> is <c>text</c> (default), <c>password</c>, <c>number</c>, <c>choice</c> ( <c>--options</c> ),
/// <c>file</c> or <c>folder</c>. Closing the dialog cancels the task. A password registers its value for log masking.
/// Runs only on the tray app: the Windows service has no session to show a dialog on, so it fails with a clear message.
/// </summary>
public sealed class PromptExecutor(IUserPrompt? prompt = null) : ICommandExecutor
{
    public string CommandType => "prompt";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        if (prompt is null)
        {
            throw new CommandNotSupportedException(
                "prompt needs the Melvedex Agent tray app; the Windows service has no desktop to show dialogs on");
        }

        // --output is read before the type so a prompt with nowhere to store its answer fails
        // first.
        var output = command.Required("output");
        var rawType = command.Text(context, "type", "text");
        // IsDefined is needed because Enum.TryParse also accepts numeric text such as "42", which
        // parses to an undefined value.
        if (!Enum.TryParse<PromptKind>(rawType, ignoreCase: true, out var kind) || !Enum.IsDefined(kind))
        {
            throw new DslRuntimeException(
                $"Unknown --type '{rawType}'. Use text, password, number, choice, file or folder");
        }

        var options = Options(command, context);
        // Other kinds ignore --options, so only choice needs a non-empty list.
        if (kind == PromptKind.Choice && options.Count == 0)
        {
            throw new DslRuntimeException("--type:choice needs --options");
        }

        var title = command.Text(context, "title", string.Empty).Trim();

        var request = new PromptRequest(
            title.Length > 0 ? title : "Melvedex",
            command.Text(context, "message"),
            kind,
            command.Param("default") is null ? null : command.Text(context, "default"),
            options);

        var value = await prompt.AskAsync(request, cancellationToken)
            ?? throw new DslRuntimeException("The prompt was cancelled by the user");

        // An empty password is not registered, since masking the empty string would match
        // everywhere in the log.
        if (kind == PromptKind.Password && value.Length > 0)
        {
            context.Secrets.Add(value);
        }

        // A number prompt stores a decimal; text that does not parse fails here, after the dialog
        // has closed.
        context.SetVariable(output, kind == PromptKind.Number ? (object)value.ToNumber("the entered value") : value);
        // The password value never reaches the log, and it was already registered for masking
        // before this line.
        context.Log(ExecutionLogLevel.Info, kind == PromptKind.Password ? "Prompt answered" : $"Prompt answered: {value}");
    }

    /// <summary>The choices: an array, or a comma separated list such as <c>[Lima,Arequipa]</c>.</summary>
    private static List<string> Options(CommandNode command, TaskExecutionContext context)
    {
        if (command.Param("options") is null)
        {
            return [];
        }

        // A text value is split on commas and semicolons, e.g. "Lima; Arequipa," gives two
        // options; any other single value becomes one option.
        return command.Value(context, "options") switch
        {
            null => [],
            string text => Credentials.SplitList(text).ToList(),
            System.Collections.IEnumerable list => list.Cast<object?>().Select(ValueConverter.ToText).ToList(),
            var single => [ValueConverter.ToText(single)]
        };
    }
}

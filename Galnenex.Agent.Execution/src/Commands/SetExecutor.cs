using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>set</c> assigns a typed variable, converting the value when the variable has already been declared
/// (so <c>set --name:$count$  --value:abc</c> fails if <c>$count$</c> is a number).
/// <code>
/// set --name:$count$  --value:5
/// set --name:$invoice$  --value:"/api/invoices/$pendientes$"
/// set --name:$server$  --value:"https://api.company.com"
/// set --name:$window$  --type:window  --title:"System Login"
/// set --name:$login$   --type:credential  --vault:"Bot-Client-Bot-VM"  --credential:"SAP"
/// </code>
/// <c>--type:credential</c> materialises a record with <c>Vault</c> and <c>Credential</c>; when the agent is connected
/// to a server it also reads <c>Username</c> and <c>Password</c> from the vault and registers the password for log masking.
/// </summary>
public sealed class SetExecutor(ICredentialProvider? credentials = null) : ICommandExecutor
{
    public string CommandType => "set";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var name = command.Required("name");
        // Without --type, the value keeps the type already held by the variable, or its own type
        // for a new variable.
        var type = command.Param("type")?.ToLowerInvariant();

        object? result = type switch
        {
            "window" => Window(command, context),
            "credential" => await CredentialAsync(command, context, cancellationToken),
            null => context.HasVariable(name)
                ? ConvertLike(context.GetVariable(name), command.Value(context, "value"))
                : command.Value(context, "value"),
            _ => ValueConverter.ToType(command.Value(context, "value"), type)
        };

        context.SetVariable(name, result);
    }

    /// <summary>A window record with its path and title.</summary>
    private static Dictionary<string, object?> Window(CommandNode command, TaskExecutionContext context)
    {
        var window = ValueConverter.NewRecord();
        window["Kind"] = "window";
        window["Path"] = command.Text(context, "path", string.Empty);
        window["Title"] = command.Text(context, "title", string.Empty);
        return window;
    }

    /// <summary>
    /// A credential record naming the vault and the credential in it; with a server connection the user and
    /// password are read from the vault as well.
    /// </summary>
    private async Task<Dictionary<string, object?>> CredentialAsync(
        CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var vault = command.Text(context, "vault");
        var name = command.Text(context, "credential");

        var credential = ValueConverter.NewRecord();
        credential["Kind"] = "credential";
        credential["Vault"] = vault;
        credential["Credential"] = name;

        if (credentials is not null)
        {
            // A vault read failure propagates and fails the command, leaving the variable
            // unchanged.
            var secret = await credentials.GetAsync(vault, name, cancellationToken);
            // The password is registered before it is stored, so it is masked in any log line
            // written afterwards.
            context.Secrets.Add(secret.Password);
            credential["Username"] = secret.Username;
            credential["Password"] = secret.Password;
            // Only the names are logged, never the user or password.
            context.Log(ExecutionLogLevel.Debug, $"Credential '{name}' read from vault '{vault}'");
        }

        // Without a provider the record carries no Password key, which makes
        // Credentials.ResolveAsync fetch it later from the vault.
        return credential;
    }

    /// <summary>Converts the value to the type of the existing value of the variable.</summary>
    private static object? ConvertLike(object? existing, object? value) => existing switch
    {
        decimal => value.ToNumber("value"),
        bool => value.ToBoolean("value"),
        DateTime => value.ToDateTime(null, "value"),
        string => value.ToText(),
        _ => value
    };
}

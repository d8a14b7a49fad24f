using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>Reads passwords from vault credentials so scripts never carry them.</summary>
internal static class Credentials
{
    /// <summary>
    /// Resolves a credential given as a <c>$...$</c> variable: a vault credential record without a password
    /// goes to <paramref name="provider"/>, anything else must already carry its <c>Password</c>.
    /// </summary>
    public static async Task<CredentialSecret> ResolveAsync(
        object? value, ICredentialProvider? provider, CancellationToken cancellationToken)
    {
        // Plain text is rejected; only a record such as the ones set --type:credential builds is
        // accepted.
        if (value is not IDictionary<string, object?> record)
        {
            throw new DslRuntimeException("--credential must be a credential variable");
        }

        // Missing fields read as empty text, so a record without Username yields an empty user
        // name.
        string Field(string key) => record.TryGetValue(key, out var found) ? found.ToText() : string.Empty;

        // A record already holding a Password key is used as is, even if that password is empty,
        // and the vault is not asked again.
        if (Field("Kind").Equals("credential", StringComparison.OrdinalIgnoreCase) && !record.ContainsKey("Password"))
        {
            if (provider is null)
            {
                throw new CommandNotSupportedException(
                    "Vault credentials need a server connection, which this agent does not have");
            }

            return await provider.GetAsync(Field("Vault"), Field("Credential"), cancellationToken);
        }

        return new CredentialSecret(Field("Username"), Field("Password"));
    }

    /// <summary>
    /// The two ways of telling a robot which user and password to use:
    /// <list type="number">
    /// <item><description>a vault credential, by its name: <c>--vault:$server$  --credential:"SAP"</c>;</description></item>
    /// <item><description>a credential variable: <c>--credential:$login$</c>.</description></item>
    /// </list>
    /// The password is registered with the context, so logs mask it everywhere.
    /// </summary>
    public static async Task<CredentialSecret?> FromCommandAsync(
        CommandNode command, TaskExecutionContext context, ICredentialProvider? provider,
        CancellationToken cancellationToken)
    {
        if (command.Param("credential") is null)
        {
            // --vault alone is an error rather than being ignored, so a forgotten --credential is
            // not silently treated as no login.
            if (command.Param("vault") is not null)
            {
                throw new DslRuntimeException(
                    "--vault needs --credential: the name of the credential in that vault");
            }

            // Null means the command runs without credentials, e.g. an SMTP send without
            // authentication.
            return null;
        }

        var credential = command.Value(context, "credential");
        CredentialSecret secret;
        // A record takes precedence: --vault is ignored when --credential holds a credential
        // variable.
        if (credential is IDictionary<string, object?>)
        {
            secret = await ResolveAsync(credential, provider, cancellationToken);
        }
        else
        {
            var name = credential.ToText().Trim();
            // A non-record value is taken as a credential name, which only makes sense together
            // with --vault.
            if (command.Param("vault") is null || name.Length == 0)
            {
                throw new DslRuntimeException(
                    "--credential must be a credential variable ($cred$) or, with --vault, the name of a credential in that vault (Vaults page)");
            }

            var vault = command.Text(context, "vault").Trim();
            if (vault.Length == 0)
            {
                throw new DslRuntimeException("--vault is empty: choose the vault that holds the credential");
            }

            if (provider is null)
            {
                throw new CommandNotSupportedException(
                    "Vault credentials need a connection to the Melvedex server, which this agent does not have");
            }

            secret = await provider.GetAsync(vault, name, cancellationToken);
            context.Log(ExecutionLogLevel.Debug, $"Credential '{name}' read from vault '{vault}'");
        }

        // Registration happens here for every path, including records that carried their own
        // password; an empty password is skipped so masking never matches empty text.
        if (secret.Password.Length > 0)
        {
            context.Secrets.Add(secret.Password);
        }

        return secret;
    }

    /// <summary>Splits <c>a, b;c</c>.</summary>
    public static IEnumerable<string> SplitList(string text) =>
        text.Split(',', ';').Select(item => item.Trim()).Where(item => item.Length > 0);
}

using System.Net.Sockets;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using MailKit;
using MailKit.Security;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>How a mail command logs in to its server.</summary>
public enum MailAuthType
{
    /// <summary>No login: an internal relay that accepts mail from the network it serves.</summary>
    None,

    /// <summary>User name and password, sent only over TLS unless the protocol allows plain connections.</summary>
    Password,
}

/// <summary>
/// Where and how a mail command connects, read once from its parameters: the host (<c>--smtp</c> or
/// <c>--server</c>), <c>--port</c>, <c>--security</c> (auto, ssl, starttls, none), <c>--auth</c> (none,
/// password) and the account, from <c>--credential</c>/<c>--vault</c> or <c>--username</c>/<c>--password</c>.
/// MailKit's errors come back as one-line script errors that name the server.
/// </summary>
internal sealed class MailConnection(
    string host, int port, SecureSocketOptions security, MailAuthType auth, string? user, string? password, TimeSpan timeout)
{
    /// <summary>The server as the log names it: <c>host:port</c>.</summary>
    public string Server => $"{host}:{port}";

    /// <param name="remoteParameter">The parameter naming the host: <c>smtp</c> or <c>server</c>.</param>
    /// <param name="defaultPort">The port without <c>--port</c>; null takes <paramref name="defaultTlsPort"/>.</param>
    /// <param name="defaultTlsPort">The port on which TLS starts with the connection (465, 993); any other port upgrades with STARTTLS.</param>
    /// <param name="defaultAuth">The login without <c>--auth</c>, given the account found (null when none was given).</param>
    /// <param name="allowPlain">Whether the protocol may run without TLS (an SMTP relay); an IMAP login never does.</param>
    /// <param name="defaultUser">The user name when the account carries none (the sender address for SMTP).</param>
    public static async Task<MailConnection> FromCommandAsync(
        CommandNode command,
        TaskExecutionContext context,
        ICredentialProvider? credentials,
        string remoteParameter,
        int? defaultPort,
        int defaultTlsPort,
        Func<CredentialSecret?, MailAuthType> defaultAuth,
        bool allowPlain,
        string? defaultUser = null,
        CancellationToken cancellationToken = default)
    {
        var host = command.Text(context, remoteParameter).Trim();
        if (host.Length == 0)
        {
            throw new DslRuntimeException($"--{remoteParameter} is empty: give the mail server's host name");
        }

        var portNumber = command.Number(context, "port", defaultPort ?? defaultTlsPort);
        if (portNumber is < 1 or > 65535 || portNumber != decimal.Truncate(portNumber))
        {
            throw new DslRuntimeException($"--port must be a whole number from 1 to 65535 (got {portNumber})");
        }
        var port = (int)portNumber;

        var security = (command.Param("security") is null ? "auto" : command.Text(context, "security").Trim().ToLowerInvariant()) switch
        {
            // The well-known TLS port starts encrypted; elsewhere the connection is upgraded, and only
            // a protocol that may run plain goes on when the server cannot upgrade.
            "auto" => port == defaultTlsPort ? SecureSocketOptions.SslOnConnect
                : allowPlain ? SecureSocketOptions.StartTlsWhenAvailable : SecureSocketOptions.StartTls,
            "ssl" or "tls" => SecureSocketOptions.SslOnConnect,
            "starttls" => SecureSocketOptions.StartTls,
            "none" when allowPlain => SecureSocketOptions.None,
            "none" => throw new DslRuntimeException("--security:none is not allowed here: the password would cross the network unencrypted"),
            var other => throw new DslRuntimeException($"Unknown --security '{other}'. Use auto, ssl, starttls or none")
        };

        var secret = await Credentials.FromCommandAsync(command, context, credentials, cancellationToken);
        if (secret is null && (command.Param("username") is not null || command.Param("password") is not null))
        {
            secret = new CredentialSecret(
                command.Text(context, "username", string.Empty).Trim(),
                command.Text(context, "password", string.Empty));
            context.Secrets.Add(secret.Password);
        }

        var auth = command.Param("auth") is null
            ? defaultAuth(secret)
            : command.Text(context, "auth").Trim().ToLowerInvariant() switch
            {
                "none" => MailAuthType.None,
                "password" => MailAuthType.Password,
                var other => throw new DslRuntimeException($"Unknown --auth '{other}'. Use none or password")
            };

        string? user = null;
        if (auth == MailAuthType.Password)
        {
            if (secret is null)
            {
                throw new DslRuntimeException("The mail server needs a login: give --vault and --credential, a credential variable, or --username and --password");
            }
            user = secret.Username.Length > 0 ? secret.Username : defaultUser;
            if (string.IsNullOrWhiteSpace(user))
            {
                throw new DslRuntimeException("The mail account has no user name");
            }
        }

        return new MailConnection(host, port, security, auth, user, secret?.Password, Web.Timeout(command, context));
    }

    /// <summary>Connects and logs in; a failure is a script error naming the server.</summary>
    public async Task OpenAsync(MailService client, CancellationToken cancellationToken)
    {
        client.Timeout = (int)Math.Min(int.MaxValue, timeout.TotalMilliseconds);
        try
        {
            await client.ConnectAsync(host, port, security, cancellationToken);
            if (auth == MailAuthType.Password)
            {
                await client.AuthenticateAsync(user!, password!, cancellationToken);
            }
        }
        catch (Exception exception) when (ShouldDescribe(exception, cancellationToken))
        {
            throw Describe(exception);
        }
    }

    /// <summary>
    /// Whether an exception still needs to become a script error: one already is, and a cancellation of
    /// the run is not an error.
    /// </summary>
    public static bool ShouldDescribe(Exception exception, CancellationToken cancellationToken) =>
        exception is not DslRuntimeException
        && !(exception is OperationCanceledException && cancellationToken.IsCancellationRequested);

    /// <summary>The exception as one line that says what went wrong with which server. A refused login or TLS setup is not retried.</summary>
    public DslRuntimeException Describe(Exception exception)
    {
        var detail = exception.Message.Split('\n')[0].Trim();
        return exception switch
        {
            MailKit.Security.AuthenticationException => new DslRuntimeException(
                $"The mail server {Server} refused the login of '{user}': {detail}", exception) { Retryable = false },
            SslHandshakeException or System.Security.Authentication.AuthenticationException => new DslRuntimeException(
                $"Could not set up TLS with the mail server {Server} (check --port and --security): {detail}", exception) { Retryable = false },
            SocketException => new DslRuntimeException($"Could not reach the mail server {Server}: {detail}", exception),
            CommandException => new DslRuntimeException($"The mail server {Server} refused the request: {detail}", exception),
            ProtocolException or IOException => new DslRuntimeException($"The connection to the mail server {Server} failed: {detail}", exception),
            OperationCanceledException or TimeoutException => new DslRuntimeException($"The mail server {Server} did not answer in time", exception),
            _ => new DslRuntimeException($"Mail error with {Server}: {detail}", exception)
        };
    }

    /// <summary>Says goodbye to the server when connected; a failure to do so changes nothing for the task.</summary>
    public static async Task CloseAsync(MailService client)
    {
        if (!client.IsConnected)
        {
            return;
        }
        try
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.DisconnectAsync(true, limit.Token);
        }
        catch (Exception)
        {
            // The connection is dropped with the client anyway.
        }
    }
}

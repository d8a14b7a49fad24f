using System.ComponentModel;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.Sessions;

/// <summary>
/// Hands the machine's agent identity to the agents inside the sessions. The identity file is
/// DPAPI-protected for the machine and readable only by SYSTEM and administrators, while the tray
/// runs with its user's rights; it asks here (IdentityPipeClient) instead. Only the programs of
/// this installation are answered, whichever user runs them.
/// </summary>
/// <remarks>
/// One request per connection, one line of UTF-8 JSON each way:
/// <c>{"request":"load"}</c> is answered with <c>{"machineKey","registrationToken","agentSecret"}</c>,
/// <c>{"request":"secret","secret":"…"}</c> with <c>{"ok":true}</c>, and a refusal or failure
/// with <c>{"error":"…"}</c>.
/// </remarks>
public sealed class IdentityPipeServer(ProtectedIdentityFile identity, SupervisorOptions options,
    ILogger<IdentityPipeServer> logger) : BackgroundService
{
    public const string PipeName = "Melvedex.Agent.Identity";

    /// <summary>A client that connects and says nothing must not hold up the next one for long.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>A request is a few dozen bytes; a secret is well within this.</summary>
    private const int MaxRequestBytes = 16 * 1024;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await using var pipe = CreatePipe();
                    await pipe.WaitForConnectionAsync(stoppingToken);
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    timeout.CancelAfter(RequestTimeout);
                    await ServeAsync(pipe, timeout.Token);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested && ex is IOException
                    or UnauthorizedAccessException or Win32Exception or OperationCanceledException)
                {
                    // Also when another process holds the pipe name (FirstPipeInstance): that pipe
                    // is never served from here, and the name is tried again shortly.
                    logger.LogWarning("Identity request failed: {Error}", ex.Message);
                    await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        var client = Identify(pipe);
        if (!IsAgent(client))
        {
            logger.LogWarning("Refused the agent identity to {Image} (process {Process}, session {Session}, {User})",
                client.Image, client.ProcessId, client.SessionId, client.UserName);
            await AnswerAsync(pipe, new { error = "Only the Melvedex agent may ask for its identity" }, cancellationToken);
            return;
        }

        IdentityRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<IdentityRequest>(await ReadLineAsync(pipe, cancellationToken), Json);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            await AnswerAsync(pipe, new { error = "Not an identity request" }, cancellationToken);
            return;
        }

        object answer;
        try
        {
            switch (request?.Request)
            {
                case "load":
                    answer = identity.Load();
                    logger.LogDebug("Gave the agent identity to {Image} (process {Process}, session {Session}, {User})",
                        client.Image, client.ProcessId, client.SessionId, client.UserName);
                    break;
                case "secret":
                    identity.StoreSecret(request.Secret ?? string.Empty);
                    answer = new { ok = true };
                    logger.LogInformation("Stored the agent secret from {Image} (process {Process}, session {Session}, {User})",
                        client.Image, client.ProcessId, client.SessionId, client.UserName);
                    break;
                default:
                    answer = new { error = "Unknown request " + request?.Request };
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            logger.LogWarning("Could not serve the agent identity to {Image}: {Error}", client.Image, ex.Message);
            answer = new { error = ex.Message };
        }

        await AnswerAsync(pipe, answer, cancellationToken);
    }

    /// <summary>
    /// The programs of this installation (admin-only Program Files) and the configured tray: a
    /// copy of the agent elsewhere could be changed by its user and then hand the secret on.
    /// </summary>
    private bool IsAgent(IdentityClient client) =>
        client.Image.Length > 0
        && (client.Image.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase)
            || string.Equals(client.Image, options.TrayPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>Who is at the other end: the process, its program, its session and its user.</summary>
    private static IdentityClient Identify(NamedPipeServerStream pipe)
    {
        if (!NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId))
        {
            throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        }

        int? sessionId = NativeMethods.ProcessIdToSessionId(processId, out var session) ? session : null;
        string? userName;
        try
        {
            userName = pipe.GetImpersonationUserName();
        }
        // A client that does not allow identification is still served if its program is trusted.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            userName = null;
        }

        return new IdentityClient(processId, ImageOf(processId) ?? string.Empty, sessionId, userName);
    }

    /// <summary>The full path of the process's program, or null when it ended or cannot be opened.</summary>
    private static string? ImageOf(int processId)
    {
        var process = NativeMethods.OpenProcess(NativeMethods.ProcessQueryLimitedInformation, false, processId);
        if (process == nint.Zero)
        {
            return null;
        }

        try
        {
            var size = 32768;
            var name = new StringBuilder(size);
            return NativeMethods.QueryFullProcessImageNameW(process, 0, name, ref size) ? name.ToString(0, size) : null;
        }
        finally
        {
            NativeMethods.CloseHandle(process);
        }
    }

    /// <summary>
    /// SYSTEM serves it; users of this machine may connect but not create instances of their own,
    /// and nobody may over the network.
    /// </summary>
    private static NamedPipeServerStream CreatePipe()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        // FirstPipeInstance: a pipe of the same name that someone else created first is not joined.
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
    }

    private static async Task<string> ReadLineAsync(Stream pipe, CancellationToken cancellationToken)
    {
        var buffer = new byte[MaxRequestBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await pipe.ReadAsync(buffer.AsMemory(length), cancellationToken);
            if (read == 0)
            {
                break;
            }

            var newline = Array.IndexOf(buffer, (byte)'\n', length, read);
            if (newline >= 0)
            {
                return Encoding.UTF8.GetString(buffer, 0, newline);
            }
            length += read;
        }

        // A client that ends its request by closing its side is read to the end.
        return length < buffer.Length
            ? Encoding.UTF8.GetString(buffer, 0, length)
            : throw new InvalidDataException("The request is too long");
    }

    private static async Task AnswerAsync(Stream pipe, object answer, CancellationToken cancellationToken)
    {
        var line = JsonSerializer.SerializeToUtf8Bytes(answer, answer.GetType(), Json);
        await pipe.WriteAsync(line, cancellationToken);
        await pipe.WriteAsync("\n"u8.ToArray(), cancellationToken);
        await pipe.FlushAsync(cancellationToken);
        // The client reads to the line's end; waiting for it keeps the answer from being cut off
        // when the pipe is closed.
        if (pipe is NamedPipeServerStream server)
        {
            server.WaitForPipeDrain();
        }
    }

    private sealed record IdentityRequest(string? Request, string? Secret);
}

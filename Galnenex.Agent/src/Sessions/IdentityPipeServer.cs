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
/// runs with its user's rights; it asks here (<see cref="IdentityPipeClient"/>) instead. Only the
/// programs of this installation are answered, whichever user runs them.
/// </summary>
/// <remarks>
/// The client's protocol: one request per connection, one <see cref="IdentityPipeMessage"/> line
/// each way; "load" is answered with the identity, "storeSecret" keeps the secret, and a refusal
/// or failure comes back as the message's error.
/// </remarks>
public sealed class IdentityPipeServer(ProtectedIdentityFile identity, SupervisorOptions options,
    ILogger<IdentityPipeServer> logger) : BackgroundService
{
    /// <summary>A client that connects and says nothing must not hold up the next one for long.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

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
                    // The message is read and written synchronously: closing the pipe is what
                    // ends a request that takes too long.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    timeout.CancelAfter(RequestTimeout);
                    using var closeOnTimeout = timeout.Token.Register(pipe.Dispose);
                    Serve(pipe);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested && ex is IOException
                    or UnauthorizedAccessException or Win32Exception or ObjectDisposedException or InvalidDataException)
                {
                    // Also when another process holds the pipe name (FirstPipeInstance): that pipe
                    // is never served from here, and the name is tried again shortly.
                    logger.LogWarning("Identity request failed: {Error}", ex.Message);
                    await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                }
            }
        }
        catch (Exception ex) when (stoppingToken.IsCancellationRequested
            && ex is OperationCanceledException or ObjectDisposedException or IOException)
        {
        }
    }

    private void Serve(NamedPipeServerStream pipe)
    {
        IdentityPipeMessage? request;
        try
        {
            request = IdentityPipeMessage.Read(pipe);
        }
        catch (JsonException)
        {
            Answer(pipe, new IdentityPipeMessage { Error = "Not an identity request" });
            return;
        }

        // Asked once the client has written: only then does the pipe know its user.
        var client = Identify(pipe);
        if (!IsAgent(client))
        {
            logger.LogWarning("Refused the agent identity to {Image} (process {Process}, session {Session}, {User})",
                client.Image, client.ProcessId, client.SessionId, client.UserName);
            Answer(pipe, new IdentityPipeMessage { Error = "Only the Melvedex agent may ask for its identity" });
            return;
        }

        IdentityPipeMessage answer;
        try
        {
            switch (request?.Action)
            {
                case IdentityPipeMessage.LoadAction:
                    var loaded = identity.Load();
                    answer = new IdentityPipeMessage
                    {
                        MachineKey = loaded.MachineKey,
                        RegistrationToken = loaded.RegistrationToken,
                        AgentSecret = loaded.AgentSecret,
                    };
                    logger.LogDebug("Gave the agent identity to {Image} (process {Process}, session {Session}, {User})",
                        client.Image, client.ProcessId, client.SessionId, client.UserName);
                    break;
                case IdentityPipeMessage.StoreSecretAction:
                    identity.StoreSecret(request.AgentSecret ?? string.Empty);
                    answer = new IdentityPipeMessage();
                    logger.LogInformation("Stored the agent secret from {Image} (process {Process}, session {Session}, {User})",
                        client.Image, client.ProcessId, client.SessionId, client.UserName);
                    break;
                default:
                    answer = new IdentityPipeMessage { Error = "Unknown identity request " + request?.Action };
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            logger.LogWarning("Could not serve the agent identity to {Image}: {Error}", client.Image, ex.Message);
            answer = new IdentityPipeMessage { Error = ex.Message };
        }

        Answer(pipe, answer);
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
        return NamedPipeServerStreamAcl.Create(IdentityPipeClient.DefaultPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
    }

    /// <summary>
    /// The client reads to the line's end; waiting for it keeps the answer from being cut off when
    /// the pipe is closed.
    /// </summary>
    private static void Answer(NamedPipeServerStream pipe, IdentityPipeMessage answer)
    {
        IdentityPipeMessage.Write(pipe, answer);
        pipe.WaitForPipeDrain();
    }
}

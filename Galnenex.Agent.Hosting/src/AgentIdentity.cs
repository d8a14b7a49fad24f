using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galnenex.Agent.Hosting;

/// <summary>Who this machine is to the server: its key, the registration token and the secret the server gave it.</summary>
public sealed record AgentIdentity(string MachineKey, string RegistrationToken, string AgentSecret);

/// <summary>
/// The machine's identity in one file that only SYSTEM and administrators can open, encrypted
/// with DPAPI for the machine, so the service and an elevated editor share it and the users of
/// the machine never see the token or the secret.
/// </summary>
public sealed class ProtectedIdentityFile(string path) : IAgentIdentityStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Galnenex.Agent.Identity");
    private readonly object _gate = new();

    /// <summary>The identity file, in its private folder of the machine data folder.</summary>
    public static ProtectedIdentityFile ForMachine() =>
        new(System.IO.Path.Combine(MachineDataFolder.Path, "identity", "agent-identity.dat"));

    /// <summary>
    /// The stored identity; a machine without one gets a fresh machine key, kept at once so it
    /// stays the same from start to start.
    /// </summary>
    public AgentIdentity Load()
    {
        lock (_gate)
        {
            if (File.Exists(path))
            {
                var stored = JsonSerializer.Deserialize<AgentIdentity>(
                    ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.LocalMachine));
                if (stored is { MachineKey.Length: > 0 })
                    return stored with { RegistrationToken = stored.RegistrationToken ?? string.Empty, AgentSecret = stored.AgentSecret ?? string.Empty };
            }
            var fresh = new AgentIdentity(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), string.Empty, string.Empty);
            Write(fresh);
            return fresh;
        }
    }

    public void Save(AgentIdentity identity)
    {
        lock (_gate) Write(identity);
    }

    public void StoreSecret(string secret)
    {
        lock (_gate) Write(Load() with { AgentSecret = secret });
    }

    private void Write(AgentIdentity identity)
    {
        var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!;
        MachineDataFolder.CreateProtected(folder);
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(identity), Entropy, DataProtectionScope.LocalMachine);
        // Written beside and moved over, so a crash leaves the old identity or the new one.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>
/// The identity for an agent that runs without administrator rights inside a session: it asks
/// the service (IdentityPipeServer), which holds the identity file, over a local named pipe.
/// One request per connection, one JSON line each way (<see cref="IdentityPipeMessage"/>).
/// </summary>
public sealed class IdentityPipeClient(string pipeName) : IAgentIdentityStore
{
    /// <summary>The pipe the service listens on.</summary>
    public const string DefaultPipeName = "Melvedex.Agent.Identity";

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    public AgentIdentity Load()
    {
        var reply = Send(new IdentityPipeMessage { Action = IdentityPipeMessage.LoadAction });
        return new AgentIdentity(reply.MachineKey ?? string.Empty, reply.RegistrationToken ?? string.Empty, reply.AgentSecret ?? string.Empty);
    }

    public void StoreSecret(string secret) =>
        Send(new IdentityPipeMessage { Action = IdentityPipeMessage.StoreSecretAction, AgentSecret = secret });

    private IdentityPipeMessage Send(IdentityPipeMessage request)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None);
        try { pipe.Connect((int)ConnectTimeout.TotalMilliseconds); }
        catch (TimeoutException) { throw new InvalidOperationException("The Melvedex Agent service does not answer (is it running?)"); }
        IdentityPipeMessage.Write(pipe, request);
        var reply = IdentityPipeMessage.Read(pipe)
            ?? throw new InvalidOperationException("The Melvedex Agent service closed the identity request without an answer");
        if (reply.Error is { } error) throw new InvalidOperationException(error);
        return reply;
    }
}

/// <summary>
/// One line of the identity pipe, both ways: the request names an action (and the secret to
/// keep); the answer holds the identity, or an error.
/// </summary>
public sealed class IdentityPipeMessage
{
    public const string LoadAction = "load";
    public const string StoreSecretAction = "storeSecret";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public string? Action { get; set; }
    public string? MachineKey { get; set; }
    public string? RegistrationToken { get; set; }
    public string? AgentSecret { get; set; }
    public string? Error { get; set; }

    public static void Write(Stream stream, IdentityPipeMessage message)
    {
        var line = JsonSerializer.SerializeToUtf8Bytes(message, Options);
        stream.Write(line);
        stream.WriteByte((byte)'\n');
        stream.Flush();
    }

    /// <summary>The next line as a message; null when the other side closed first.</summary>
    public static IdentityPipeMessage? Read(Stream stream)
    {
        var line = new MemoryStream();
        int next;
        while ((next = stream.ReadByte()) is not (-1 or '\n'))
        {
            // An identity fits in far less; anything longer is not a message of this pipe.
            if (line.Length > 64 * 1024) throw new InvalidDataException("The identity message is too long");
            line.WriteByte((byte)next);
        }
        return line.Length == 0 ? null : JsonSerializer.Deserialize<IdentityPipeMessage>(line.ToArray(), Options);
    }
}

/*
 * Runs the agent host against StandInServer, a node process, to check the connection handshake. A
 * wrong token is refused and retried only after the long refusal pause, and the right token
 * connects, sends its handshake and beats. The remaining tests check ReconnectPolicy's delays and
 * refusal rule, Wake-on-LAN packet and broadcast arithmetic, and the fields that HandshakeAuth
 * builds.
 */
using System.Net;
using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.Tests.Hosting;

public sealed class ConnectionTests
{
    [Fact]
    public async Task Agent_connects_with_its_handshake_is_approved_and_beats_while_a_refused_token_backs_off()
    {
        // The server accepts only "right-token", so the first agent is refused.
        await using var server = await StandInServer.StartAsync("--token", "right-token");

        // The refused agent is disposed before the second one starts, so the two never share the
        // server.
        await using (var refused = await AgentUnderTest.StartAsync(server.Url, "wrong-token"))
        {
            await AgentUnderTest.WaitUntilAsync(() => refused.Connection.State == ConnectionState.Refused, what: "the refusal");
            Assert.Contains("Invalid registration token", refused.Connection.LastError);
            // A refusal counts as permanent, which is what selects the longer RefusedDelay.
            Assert.True(ReconnectPolicy.IsPermanentRefusal(refused.Connection.LastError));
            // A refused agent asks again only after the refusal pause, not at the quick pace.
            Assert.True(refused.Connection.NextRetryAt > DateTimeOffset.Now + ReconnectPolicy.RefusedDelay - TimeSpan.FromSeconds(30));
        }

        await using var agent = await AgentUnderTest.StartAsync(server.Url, "right-token");
        await AgentUnderTest.WaitUntilAsync(() => agent.Connection.State == ConnectionState.Connected, what: "the approval");
        Assert.Null(agent.Connection.LastError);
        // The stand-in's notes come on standard error, which may be read after the approval arrived.
        await AgentUnderTest.WaitUntilAsync(() => server.Notes.Any(note => note.Contains("agent connected: test-agent")
            && note.Contains("machineKey TESTright-token") && note.Contains("\"enclosed-variables\"")), seconds: 5, what: "the handshake's note");
        // The first heartbeat comes after 30 s, and says whether a task runs.
        var beat = await server.WaitForAsync("agent:heartbeat", seconds: 45);
        // No task has been started, so the heartbeat reports 0 running.
        Assert.Equal(0, beat.GetProperty("running").GetInt32());
    }

    [Fact]
    public void Reconnecting_backs_off_from_one_second_to_a_minute_and_only_refusals_wait_longer()
    {
        // The delay doubles from 1 s per attempt, and attempt 7, which would be 64 s, is capped at
        // 60.
        Assert.Equal([1, 2, 4, 8, 16, 32, 60, 60], Enumerable.Range(1, 8).Select(n => ReconnectPolicy.DelayFor(n).TotalSeconds));
        // An unreachable server is not a refusal, so it keeps the quick back-off; null is not one
        // either.
        Assert.False(ReconnectPolicy.IsPermanentRefusal("The server at http://127.0.0.1:1 is not reachable"));
        Assert.False(ReconnectPolicy.IsPermanentRefusal(null));
        Assert.Contains("registration token", ReconnectPolicy.AdviceFor("Invalid registration token"));
    }

    [Fact]
    public void Wake_on_lan_packets_and_the_handshake_targets_come_from_the_local_networks()
    {
        // Never sent here: SendAsync also broadcasts to 255.255.255.255.
        var packet = WakeOnLan.MagicPacket("01-23-45-67-89-AB");
        // Six 0xFF bytes plus 16 copies of the 6-byte MAC make 6 + 96 = 102 bytes.
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        // The last six bytes are the final copy of the MAC.
        Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB }, packet[96..]);
        // Only five groups, so the address is rejected.
        Assert.Throws<FormatException>(() => WakeOnLan.MagicPacket("01:23:45:67:89"));
        Assert.Equal(IPAddress.Parse("10.1.255.255"), WakeOnLan.BroadcastAddress(IPAddress.Parse("10.1.2.3"), IPAddress.Parse("255.255.0.0")));
        // The test expects a zero mask to give the /24 broadcast, 10.1.2.255.
        Assert.Equal(IPAddress.Parse("10.1.2.255"), WakeOnLan.BroadcastAddress(IPAddress.Parse("10.1.2.3"), IPAddress.Parse("0.0.0.0")));

        var auth = AgentConnection.HandshakeAuth(new AgentSettings { ServerUrl = "http://127.0.0.1:1", AgentName = "a", MachineKey = "K", RegistrationToken = "T" }, canExplore: false);
        var wake = System.Text.Json.JsonSerializer.Serialize(auth["wake"]);
        // The handshake's wake list must equal the local targets serialized with the property
        // names mac and broadcast, in the same order.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(WakeOnLan.LocalTargets().Select(t => new { mac = t.Mac, broadcast = t.Broadcast })), wake);
        Assert.Equal("T", auth["token"]);
        // These settings carry no secret, and the auth has no agentSecret key.
        Assert.False(auth.ContainsKey("agentSecret"));
    }
}

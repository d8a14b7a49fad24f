using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Wake-on-LAN magic-packet sender. A WOL packet is six 0xFF bytes followed by the MAC address
/// repeated sixteen times, delivered as one UDP frame to port 9. UDP has no delivery guarantee,
/// so the sender reports how many targets were written, not how many machines woke.
/// </summary>
public static partial class WakeOnLan
{
    public const int Port = 9;
    private static readonly NetworkInterfaceType[] Wired =
    {
        NetworkInterfaceType.Ethernet,
        NetworkInterfaceType.GigabitEthernet,
        NetworkInterfaceType.FastEthernetT,
        NetworkInterfaceType.FastEthernetFx,
        NetworkInterfaceType.Ethernet3Megabit,
    };

    // A wired NIC that is not the real network can still answer to those OS types — a Hyper-V or
    // WSL bridge, a network filter under a VPN client, or the loopback adapter itself. Matching
    // the interface name and description skips them.
    private static readonly string[] VirtualMarkers =
    {
        "virtual", "hyper-v", "vmware", "virtualbox", "vpn", "tap-", "wan miniport", "loopback", "bluetooth",
    };

    public static IReadOnlyList<WakeTarget> LocalTargets()
    {
        var targets = new List<WakeTarget>();
        try
        {
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (network.OperationalStatus != OperationalStatus.Up || !Wired.Contains(network.NetworkInterfaceType))
                {
                    continue;
                }

                // Name and description are lowered together so one case-insensitive pass checks
                // both for the markers.
                var identity = (network.Name + ' ' + network.Description).ToLowerInvariant();
                if (VirtualMarkers.Any(identity.Contains))
                {
                    continue;
                }

                var mac = FormatMac(network.GetPhysicalAddress().GetAddressBytes());
                if (mac is null)
                {
                    continue;
                }

                foreach (var unicast in network.GetIPProperties().UnicastAddresses)
                {
                    // Magic packets go out over IPv4 broadcast only; IPv6 and loopback addresses
                    // give no usable target.
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address))
                    {
                        continue;
                    }

                    targets.Add(new WakeTarget(mac, BroadcastAddress(unicast.Address, unicast.IPv4Mask).ToString()));
                }
            }
        }
        catch (NetworkInformationException)
        {
            // Interfaces could not be listed; the targets found so far are returned.
        }

        // One target per MAC, capped at sixteen; an adapter with several IPv4 addresses keeps only
        // its first subnet.
        return targets.DistinctBy(target => target.Mac).Take(16).ToList();
    }

    public static string? FormatMac(byte[] bytes)
    {
        // Only a six-byte address is usable; all-zero and all-FF addresses are rejected, as
        // neither names a real adapter.
        if (bytes.Length != 6 || !bytes.Any(value => value != 0) || bytes.All(value => value == 0xFF))
        {
            return null;
        }

        return string.Join(':', bytes.Select(value => value.ToString("X2")));
    }

    /// <summary>
    /// The subnet's directed broadcast. A missing, all-zero or non-IPv4 mask falls back to the /24 directed broadcast.
    /// </summary>
    public static IPAddress BroadcastAddress(IPAddress address, IPAddress? mask)
    {
        var bytes = address.GetAddressBytes();
        var maskBytes = mask?.GetAddressBytes();
        // A mask of the wrong length or all zeros would turn every host bit on, so those fall back
        // to /24.
        var bits = maskBytes is { Length: 4 } && maskBytes.Any(value => value != 0)
            ? maskBytes!
            : [255, 255, 255, 0];
        return new IPAddress(bytes.Select((value, index) => (byte)(value | ~bits[index])).ToArray());
    }

    /// <summary>The magic packet for one MAC: a 0xFF sync run followed by the 48-bit target sixteen times.</summary>
    public static byte[] MagicPacket(string mac)
    {
        if (!MacPattern().IsMatch(mac))
        {
            throw new FormatException($"Invalid MAC address: {mac}");
        }

        // The pattern has already guaranteed six two-digit hex groups, so the split yields exactly
        // six bytes.
        var target = mac.Split(':', '-').Select(part => Convert.ToByte(part, 16)).ToArray();
        // 102 bytes: a 6-byte sync run plus sixteen 6-byte copies of the address.
        var packet = new byte[6 + 16 * 6];
        Array.Fill(packet, (byte)0xFF, 0, 6);
        for (var repeat = 0; repeat < 16; repeat++)
        {
            target.CopyTo(packet, 6 + repeat * target.Length);
        }

        return packet;
    }

    /// <summary>
    /// Sends each target's magic packet to its subnet directed broadcast and to the limited broadcast address, returning
    /// how many targets produced at least one successful UDP send. A target whose subnet send fails still counts if the
    /// limited broadcast lands.
    /// </summary>
    public static async Task<int> SendAsync(IEnumerable<WakeTarget> targets, CancellationToken cancellation = default)
    {
        // Broadcast sends are refused by the socket unless EnableBroadcast is set.
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        var sent = 0;
        foreach (var target in targets)
        {
            byte[] packet;
            try
            {
                // A malformed MAC skips only this target rather than aborting the whole send.
                packet = MagicPacket(target.Mac);
            }
            catch (FormatException)
            {
                continue;
            }

            var delivered = false;
            foreach (var broadcast in new[] { target.Broadcast, IPAddress.Broadcast.ToString() }.Distinct())
            {
                if (!IPAddress.TryParse(broadcast, out var address))
                {
                    continue;
                }

                try
                {
                    // Cancellation propagates out of the loop; only socket errors are swallowed
                    // per address.
                    await udp.SendAsync(packet, new IPEndPoint(address, Port), cancellation);
                    delivered = true;
                }
                catch (SocketException)
                {
                    // No route to this broadcast address from here — the other one may still land.
                }
            }

            if (delivered)
            {
                sent++;
            }
        }

        return sent;
    }

    /// <summary>
    /// Accepts colon or dash separators, and may mix them within one address.
    /// </summary>
    [GeneratedRegex("^([0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}$")]
    private static partial Regex MacPattern();
}

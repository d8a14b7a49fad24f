namespace Galnenex.Agent.Hosting;

/// <summary>
/// A Wake-on-LAN target: the machine's MAC address and the broadcast address to send the magic packet to.
/// </summary>
/// <param name="Mac">Six hex octets — dashes, colons or nothing as separator (eg. "aa:bb:cc:dd:ee:ff").</param>
/// <param name="Broadcast">The target's subnet broadcast address (eg. "192.168.1.255").</param>
public sealed record WakeTarget(string Mac, string Broadcast);

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Admits to the browser bridge only a browser of this computer and this sign-in: the peer must
/// come from the loopback address, and on Windows the process at the other end of the
/// connection must be a known browser in this user's session.
/// </summary>
public sealed class BrowserPeers : IBridgePeers
{
    public string? Refusal(IPEndPoint remote, IPEndPoint local)
    {
        if (!IPAddress.IsLoopback(remote.Address))
            return "Only a browser on this computer may connect";
        if (!OperatingSystem.IsWindows())
            return null;
        var processId = OwnerOf(remote, local);
        if (processId is null)
            return "The connection belongs to no process that can be told";
        try
        {
            using var process = Process.GetProcessById(processId.Value);
            if (process.SessionId != Process.GetCurrentProcess().SessionId)
                return "The browser runs in another sign-in on this computer";
            return BrowserUiRules.IsBrowserProcess(process.ProcessName, BrowserUiRules.BrowserProcesses)
                ? null
                : $"'{process.ProcessName}' is not a browser";
        }
        catch (ArgumentException)
        {
            return "The connecting process has already ended";
        }
    }

    // The process whose socket is the peer's end of this connection: its local end is our remote
    // one and the other way round (IPv4 table of GetExtendedTcpTable with owning process ids).
    private static int? OwnerOf(IPEndPoint remote, IPEndPoint local)
    {
        if (remote.AddressFamily != AddressFamily.InterNetwork) return null;
        var size = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidConnections, 0);
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(buffer, ref size, false, AfInet, TcpTableOwnerPidConnections, 0) != 0) return null;
            var count = Marshal.ReadInt32(buffer);
            var rowSize = Marshal.SizeOf<TcpRowOwnerPid>();
            for (var index = 0; index < count; index++)
            {
                var row = Marshal.PtrToStructure<TcpRowOwnerPid>(buffer + 4 + index * rowSize);
                if (row.LocalAddress == ToUInt32(remote.Address) && Port(row.LocalPort) == remote.Port
                    && row.RemoteAddress == ToUInt32(local.Address) && Port(row.RemotePort) == local.Port)
                    return (int)row.OwningPid;
            }
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static uint ToUInt32(IPAddress address) => BitConverter.ToUInt32(address.GetAddressBytes(), 0);

    // Ports are kept in network byte order in the low 16 bits.
    private static int Port(uint raw) => (int)(((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF));

    private const int AfInet = 2;
    private const int TcpTableOwnerPidConnections = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct TcpRowOwnerPid
    {
        public uint State;
        public uint LocalAddress;
        public uint LocalPort;
        public uint RemoteAddress;
        public uint RemotePort;
        public uint OwningPid;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int addressFamily, int tableClass, uint reserved);
}

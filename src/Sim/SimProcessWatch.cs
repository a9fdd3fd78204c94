using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace ValdaTec.Sim;

/// <summary>
/// Is the simulator that owns a UDP flight-data stream still running? On Windows the
/// owning process is found from the IPv4 UDP socket table; elsewhere the answer is null.
/// </summary>
public sealed class SimProcessWatch : ISimProcessWatch
{
    /// <summary>
    /// Returns the PID only for a local X-Plane owner; any other case, including a failure, returns
    /// null.
    /// </summary>
    public int? OwnerPid(IPEndPoint sim)
    {
        // Only an endpoint on this machine can be owned by a local process: loopback, or
        // one of this machine's own addresses, since X-Plane can stream to a LAN address.
        if (!OperatingSystem.IsWindows()
            || (!IPAddress.IsLoopback(sim.Address) && !XPlaneSimConnector.IsOwnAddress(sim.Address)))
            return null;
        try
        {
            // A PID of zero or below is never looked up; the owner must also be named like
            // X-Plane, or null is returned.
            if (UdpPortOwnerWindows(sim.Port) is { } pid && pid > 0)
                using (var p = Process.GetProcessById(pid))
                {
                    var name = p.ProcessName;
                    return name.Contains("x-plane", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("xplane", StringComparison.OrdinalIgnoreCase)
                            ? (int?)pid
                            : null;
                }
            return null;
        }
        catch
        {
            return null; // nothing owns it / endpoint gone / no privilege
        }
    }

    /// <summary>
    /// Returns true while running, false once the PID no longer exists, and null when the state
    /// cannot be read.
    /// </summary>
    public bool? Alive(int pid)
    {
        try
        {
            // Process.GetProcessById throws ArgumentException when no process has that PID, which
            // is caught below as a definite "gone".
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (ArgumentException)
        {
            return false; // the process is gone
        }
        catch
        {
            return null; // unknown rather than absent — keep the timeout as the backstop
        }
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(
        nint table, ref int size, bool order, int family, int tableClass, uint reserved);

    private const int AfInet = 2;
    private const int UdpTableOwnerPid = 1;

    /// <summary>
    /// PID owning IPv4 UDP <paramref name="port"/>: snapshot the extended UDP table (fixed
    /// 12-byte rows: localAddr, localPort in network order, then the PID). The local
    /// address is not compared, so wildcard binds count as well.
    /// </summary>
    private static int? UdpPortOwnerWindows(int port)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        var size = 0;
        // The first call passes no buffer only to learn the required size, which it writes into
        // size.
        GetExtendedUdpTable(IntPtr.Zero, ref size, false, AfInet, UdpTableOwnerPid, 0);
        if (size <= 0)
            return null;
        var table = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedUdpTable(table, ref size, false, AfInet, UdpTableOwnerPid, 0) != 0)
                return null;
            // The table starts with a 4-byte row count, and the rows follow directly after it.
            var count = Marshal.ReadInt32(table);
            var row = table + 4;
            for (var i = 0; i < count; i++, row += 12)
            {
                var p = (uint)Marshal.ReadInt32(row + 4);
                // The port is stored in network byte order in the low 16 bits, so the two low
                // bytes are swapped; bytes 0x1F 0x90 read as 0x901F become port 0x1F90, which is
                // 8080.
                var local = (int)(((p & 0xFF) << 8) | ((p >> 8) & 0xFF));
                if (local == port)
                    return Marshal.ReadInt32(row + 8);
            }
            return null;
        }
        finally
        {
            // The buffer is released on every path, including the early return when the second
            // call fails.
            Marshal.FreeHGlobal(table);
        }
    }

    /// <summary>
    /// Shared stateless instance; the class holds no fields, so one instance serves every caller.
    /// </summary>
    public static readonly ISimProcessWatch Default = new SimProcessWatch();
}

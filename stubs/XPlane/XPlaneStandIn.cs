// Stand-in for X-Plane (a host program that can't be had here): its UDP data interface on this
// machine — RREF subscriptions answered with the values of StandInFlight, and the BECN beacon.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace XPlaneStub;

/// <summary>
/// Listens on 127.0.0.1:<see cref="Port"/> like X-Plane's data port: "RREF\0" + int freq + int
/// index + char[400] dataref subscribes (freq 0 stops it), and every subscription is answered
/// freq times a second with "RREF," + (int index, float value) pairs. Start/Stop may be repeated.
/// </summary>
public sealed class XPlaneStandIn : IDisposable
{
    private sealed class Sub { public required string Path; public int Freq; public long DueTicks; }

    private readonly object _gate = new();
    private readonly Dictionary<IPEndPoint, Dictionary<int, Sub>> _subs = new();
    private UdpClient? _udp;
    private Thread? _rx, _tick;
    private volatile bool _stop;

    public XPlaneStandIn(Airport from, Airport to) => Flight = new StandInFlight(from, to);

    public StandInFlight Flight { get; }
    public int Port { get; private set; }
    public bool Running => _udp is not null;
    /// <summary>Simulated seconds per wall second.</summary>
    public double TimeScale { get; set; } = 1;
    /// <summary>Still owns its port but sends nothing, as X-Plane does while it loads or hangs.</summary>
    public bool Silent { get; set; }
    /// <summary>Where the beacon goes; null sends none.</summary>
    public IPEndPoint? BeaconTo { get; set; }
    public event Action<string>? Log;

    /// <summary>Whether some client holds a subscription under <paramref name="index"/>.</summary>
    public bool Subscribed(int index) { lock (_gate) return _subs.Values.Any(d => d.ContainsKey(index)); }

    public void Start(int port = 49000)
    {
        if (_udp is not null) return;
        _stop = false;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        if (OperatingSystem.IsWindows()) _udp.Client.IOControl(-1744830452, [0], null);   // SIO_UDP_CONNRESET off
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _rx = new Thread(ReceiveLoop) { IsBackground = true, Name = "XPlaneStandIn rx" };
        _tick = new Thread(TickLoop) { IsBackground = true, Name = "XPlaneStandIn tick" };
        _rx.Start(); _tick.Start();
        Log?.Invoke($"X-Plane stand-in on 127.0.0.1:{Port}, {Flight.From.Icao} → {Flight.To.Icao} ({Flight.DistanceNm:0} nm)");
    }

    /// <summary>Closes the port and forgets every subscription, as a closed simulator does.</summary>
    public void Stop()
    {
        if (_udp is not { } udp) return;
        _stop = true;
        udp.Dispose();
        _rx?.Join(); _tick?.Join();
        _udp = null;
        lock (_gate) _subs.Clear();
    }

    public void Dispose() => Stop();

    private void ReceiveLoop()
    {
        var remote = new IPEndPoint(IPAddress.Any, 0);
        while (!_stop)
        {
            byte[] data;
            try { data = _udp!.Receive(ref remote); }
            catch (SocketException) when (!_stop) { continue; }
            catch { break; }
            if (data.Length < 13 || Encoding.ASCII.GetString(data, 0, 4) != "RREF") continue;
            int freq = BitConverter.ToInt32(data, 5), index = BitConverter.ToInt32(data, 9);
            var path = Encoding.ASCII.GetString(data, 13, data.Length - 13).Split('\0')[0];
            lock (_gate)
            {
                if (!_subs.TryGetValue(remote, out var mine)) _subs[remote] = mine = new();
                if (freq <= 0) mine.Remove(index);
                else mine[index] = new Sub { Path = path, Freq = freq, DueTicks = Environment.TickCount64 };
            }
        }
    }

    private void TickLoop()
    {
        long last = Environment.TickCount64, beaconDue = 0;
        var phase = Flight.Phase;
        while (!_stop)
        {
            Thread.Sleep(4);
            long now = Environment.TickCount64;
            // Parked waits for a client, then lasts some wall seconds at any scale, so a program
            // that connects late still finds the aircraft at the gate.
            bool watched; lock (_gate) watched = _subs.Values.Any(d => d.Count > 0);
            Flight.Advance((now - last) / 1000.0 * (Flight.Phase != FlightPhase.Parked ? TimeScale : watched ? Math.Min(TimeScale, 4) : 0));
            last = now;
            if (Flight.Phase != phase) Log?.Invoke($"t={Flight.T:0}s {phase = Flight.Phase}");
            if (Silent) continue;
            if (BeaconTo is { } beacon && now >= beaconDue) { beaconDue = now + 1000; SendBeacon(beacon); }
            List<(IPEndPoint To, List<(int, float)> Values)> outgoing = new();
            lock (_gate)
                foreach (var (to, subs) in _subs)
                {
                    var values = new List<(int, float)>();
                    foreach (var (index, sub) in subs)
                    {
                        if (now < sub.DueTicks) continue;
                        var period = Math.Max(1, 1000 / sub.Freq);
                        sub.DueTicks = (now / period + 1) * period;
                        if (Flight.Read(sub.Path, TimeScale) is { } v) values.Add((index, (float)v));
                    }
                    if (values.Count > 0) outgoing.Add((to, values));
                }
            foreach (var (to, values) in outgoing)
                foreach (var chunk in values.Chunk(100))
                {
                    var packet = new byte[5 + 8 * chunk.Length];
                    Encoding.ASCII.GetBytes("RREF,").CopyTo(packet, 0);
                    for (int i = 0; i < chunk.Length; i++)
                    {
                        BitConverter.TryWriteBytes(packet.AsSpan(5 + 8 * i), chunk[i].Item1);
                        BitConverter.TryWriteBytes(packet.AsSpan(9 + 8 * i), chunk[i].Item2);
                    }
                    try { _udp?.Send(packet, packet.Length, to); } catch (Exception) { }   // a client gone, or Stop under way
                }
        }
    }

    /// <summary>
    /// "BECN\0" + major 1, minor 2 (bytes), host id 1 = X-Plane, version, role 1 = master (ints),
    /// data port (ushort), computer name (NUL-terminated), RakNet port (ushort).
    /// </summary>
    private void SendBeacon(IPEndPoint to)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("BECN\0")); w.Write((byte)1); w.Write((byte)2);
        w.Write(1); w.Write(120100); w.Write(1u); w.Write((ushort)Port);
        w.Write(Encoding.ASCII.GetBytes(Environment.MachineName + "\0")); w.Write((ushort)0);
        try
        {
            using var s = new UdpClient(AddressFamily.InterNetwork);
            if (IsMulticast(to.Address))
            {
                s.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                    BitConverter.ToInt32(IPAddress.Loopback.GetAddressBytes()));
                s.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
                s.MulticastLoopback = true;
            }
            s.Send(ms.ToArray(), (int)ms.Length, to);
        }
        catch (SocketException e) { Log?.Invoke($"beacon: {e.Message}"); BeaconTo = null; }
    }

    private static bool IsMulticast(IPAddress a) => a.GetAddressBytes()[0] is >= 224 and <= 239;
}

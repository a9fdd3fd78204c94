// Stand-in for the X-Plane traffic plugin (a plug-in inside X-Plane, not in this repository): the
// plugin's side of the tracker's loopback UDP link — aircraft records in, status JSON out.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace XPlaneStub;

/// <summary>
/// Listens on 127.0.0.1:<see cref="Port"/> (49810 unless told) for the tracker's aircraft
/// records — one JSON object per datagram: <c>id</c>, <c>ident</c> {airline, reg, call},
/// <c>type</c> {icao}, <c>position</c> {lat, lon, alt_geo, gnd, agl}, <c>attitude</c>,
/// <c>config</c> {…, visible} and <c>light</c> — keeps every visible plane by its number, answers
/// each record with its status ({"cybedexTraffic":1, "planes":N, "tcas":"own", "sound":1,
/// "shownIds":[…]}) and prints the planes it starts and stops showing.
/// </summary>
public sealed class TrafficPluginStandIn : IDisposable
{
    public const int DefaultPort = 49810;

    /// <summary>One plane as last drawn.</summary>
    public sealed record Plane(uint Id, string? Call, string? Type, string? Airline,
        double Lat, double Lon, double AltFt, bool OnGround);

    private readonly object _gate = new();
    private readonly Dictionary<uint, Plane> _planes = new();
    private UdpClient? _udp;
    private Thread? _rx;

    public int Port { get; private set; }
    public event Action<string>? Log;

    /// <summary>The planes shown now.</summary>
    public IReadOnlyList<Plane> Planes { get { lock (_gate) return _planes.Values.ToList(); } }

    public void Start(int port = DefaultPort)
    {
        if (_udp is not null) return;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        if (OperatingSystem.IsWindows()) _udp.Client.IOControl(-1744830452, [0], null);   // SIO_UDP_CONNRESET off
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _rx = new Thread(() => ReceiveLoop(_udp)) { IsBackground = true, Name = "TrafficPluginStandIn rx" };
        _rx.Start();
        Log?.Invoke($"Traffic plugin stand-in on 127.0.0.1:{Port}");
    }

    private void ReceiveLoop(UdpClient udp)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            byte[] data;
            try { data = udp.Receive(ref from); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) when (_udp is not null) { continue; }
            catch (SocketException) { return; }
            string? said = null;
            lock (_gate)
            {
                try { said = Take(JsonNode.Parse(data)); }
                catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException) { continue; }
                var status = new JsonObject
                {
                    ["cybedexTraffic"] = 1, ["planes"] = _planes.Count, ["tcas"] = "own", ["sound"] = 1,
                    ["shownIds"] = new JsonArray(_planes.Keys.Select(k => (JsonNode)k).ToArray()),
                };
                var bytes = Encoding.UTF8.GetBytes(status.ToJsonString());
                try { udp.Send(bytes, bytes.Length, from); } catch (SocketException) { }
            }
            if (said is not null) Log?.Invoke(said);
        }
    }

    /// <summary>Applies one record; the line to print when a plane appears or goes.</summary>
    private string? Take(JsonNode? r)
    {
        if (r?["id"]?.GetValue<uint>() is not { } id || r["position"] is not JsonObject pos) return null;
        if (r["config"]?["visible"]?.GetValue<bool>() == false)
            return _planes.Remove(id, out var gone) ? $"traffic: {gone.Call} ({id}) removed" : null;
        var plane = new Plane(id, (string?)r["ident"]?["call"], (string?)r["type"]?["icao"], (string?)r["ident"]?["airline"],
            (double?)pos["lat"] ?? 0, (double?)pos["lon"] ?? 0, (double?)pos["alt_geo"] ?? 0, (bool?)pos["gnd"] ?? false);
        bool added = _planes.TryAdd(id, plane);
        _planes[id] = plane;
        return added ? $"traffic: {plane.Call} ({id}) {plane.Type} {plane.Airline} at {plane.Lat:0.0000} {plane.Lon:0.0000}, {plane.AltFt:0} ft" : null;
    }

    public void Dispose()
    {
        var udp = _udp;
        _udp = null;
        udp?.Dispose();
        _rx?.Join();
    }
}

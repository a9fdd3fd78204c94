using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.Sim.Traffic.Taxi;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// A sink driving X-Plane's other aircraft through the traffic plugin. It owns
/// no sim connection; it only puts one JSON record per plane on a loopback UDP
/// socket and listens for the plugin's status replies:
///
///  - <see cref="Create"/> sends the plane's airline, registration, callsign and type.
///  - <see cref="Move"/> re-sends the pose at most once per <see cref="SendEvery"/>,
///    with lights and a thrust proxy: idle 0.1, taxi 0.2, takeoff roll 0.95,
///    cruise 0.6, descent 0.15, approach 0.4.
///  - <see cref="Remove"/> sends visible=false.
/// </summary>
public sealed class XPlaneTrafficSink : ITrafficSink, IDisposable
{
    public const int PluginPort = 49810;

    /// Largest plane number; numbers run 1..MaxNum and are never 0.
    private const uint MaxNum = 16777215;

    /// A shown-ids list longer than this is not trusted.
    private const int MaxShownIds = 64;

    /// The plugin's playback buffer in seconds, taken off the lead in each record's timestamp.
    public const double PluginBufferSec = 5;

    /// How often geometry and the lights are re-sent for each plane.
    public static readonly TimeSpan SendEvery = TimeSpan.FromSeconds(1);
    /// How long a plugin status block stays credible.
    private static readonly TimeSpan StatusFresh = TimeSpan.FromSeconds(5);
    /// After this long of sending without any status back, "plugin not heard
    /// from" is worth saying.
    public static readonly TimeSpan SilentAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Added to the data time when the position is written.
    /// </summary>
    public static readonly TimeSpan PoseLead = TimeSpan.FromSeconds(1);

    /// <summary>One aircraft: the plugin's number and the pose it was last sent.</summary>
    private sealed class Entry
    {
        public required uint Num;
        public TrafficPose Pose;          // the latest pose given for the plane
        public DateTime SentAt;
        /// Ground speed that went out last time; NaN before the first send.
        public double SentGsKt = double.NaN;
        public required TrafficItemDto Item { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _planes = new();           // plane id -> entry
    /// TCAS states the plugin reports; anything else (and a missing field, from
    /// plugins that predate the negotiation) is treated as not negotiated.
    private static readonly HashSet<string> TcasStates = ["own", "other", "xp", "off", "free"];

    private readonly IPEndPoint _plugin;
    private readonly Func<DateTime> _clock;
    private UdpClient _udp;
    private Thread _rx;
    private volatile bool _stop;
    private uint _nextNum = 1;
    private DateTime _firstSendAt = DateTime.MinValue;   // first plugin I/O: "plugin not running" timer
    /// Last usable status; guarded by _gate like everything else the caller reads.
    private int _statusPlanes;
    private IReadOnlySet<uint> _shownIds;                // plugin's "planes on screen", placement aside
    private DateTime _statusAt = DateTime.MinValue;
    private readonly Action<string> _log;
    /// Last TCAS state that was announced, so a plugin's periodic repeat only speaks once.
    private (string tcas, string by) _tcasSaid;

    public XPlaneTrafficSink(
        int pluginPort = PluginPort,
        Func<DateTime> clock = null,
        Action<string> log = null,
        IParkingSource parking = null)
    {
        _plugin = new IPEndPoint(IPAddress.Loopback, pluginPort);
        _clock = clock ?? (() => DateTime.UtcNow);
        _log = log;
        Parking = parking;
    }

    /// <inheritdoc/>
    public bool PicksOwnModels => true;   // the plugin picks the models

    // ---------------------------------------------------------------- connection

    /// <inheritdoc/>
    public TimeSpan Lead => PoseLead;
    public bool WantsFastMoves => false;   // one record per plane per second is enough

    /// <inheritdoc/>
    public bool IsReady => _udp is not null;
    public bool Busy => false;          // stateless protocol: commands back to back are fine

    /// <summary>Creating a plane cannot fail here, so this never fires.</summary>
    public event Action<string, string> CreateFailed { add { } remove { } }

    /// <inheritdoc/>
    public IParkingSource Parking { get; }

    /// <inheritdoc/>
    public ITaxiSource Taxi => Parking as ITaxiSource;

    /// <inheritdoc/>
    public IReadOnlyCollection<string> Ids
    {
        get { lock (_gate) return _planes.Keys.ToList(); }
    }

    /// <summary>
    /// Planes the plugin says it has on screen, capped at this sink's own count,
    /// or 0 while no fresh status is at hand.
    /// </summary>
    public int Shown
    {
        get
        {
            lock (_gate)
                return _clock() - _statusAt < StatusFresh ? Math.Min(_statusPlanes, _planes.Count) : 0;
        }
    }

    /// <summary>
    /// The plugin lists every plane it is displaying by its number. This is the
    /// only per-aircraft "on screen" confirmation the link has. Matched against
    /// the plane's own number rather than a count: X-Plane may show more planes
    /// than this app owns, so a count would be answered by somebody else's.
    /// </summary>
    public bool ConfirmsShown(string id)
    {
        lock (_gate)
            return _clock() - _statusAt < StatusFresh && _planes.TryGetValue(id, out var e)
                && _shownIds?.Contains(e.Num) == true;
    }

    /// <summary>
    /// "Plugin not heard from", once records have gone out for
    /// <see cref="SilentAfter"/> without any status coming back.
    /// </summary>
    public string Problem
    {
        get
        {
            lock (_gate)
                return _statusAt == DateTime.MinValue && _firstSendAt != DateTime.MinValue
                    && _clock() - _firstSendAt >= SilentAfter ? Loc.T("traffic.xpSilent") : null;
        }
    }

    /// <summary>
    /// Opens the outbound socket (ephemeral port; the plugin answers there) and
    /// starts listening. Nothing is sent here.
    /// </summary>
    public void Connect()
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Keeps an ICMP port-unreachable from a missing plugin from breaking later receives.
        XPlaneSimConnector.DisableUdpConnReset(udp.Client);
        _udp = udp;
        _rx = new Thread(ReceiveLoop) { IsBackground = true, Name = "XPlaneTraffic" };
        _rx.Start();
    }

    /// <summary>
    /// The plugin's status stream: plane count, shown planes and TCAS state.
    /// Anything else on the socket is ignored. TCAS news is logged here, as it
    /// arrives, rather than left to whoever caused the change.
    /// </summary>
    private void ReceiveLoop()
    {
        var remote = new IPEndPoint(IPAddress.Any, 0);
        while (!_stop)
        {
            try
            {
                if (_udp is not { } udp) break;
                // Receive blocks; Dispose closes the socket to wake it, which surfaces as
                // ObjectDisposedException or a SocketException with _stop set.
                var data = udp.Receive(ref remote);   // _udp is nulled by Dispose, which also aborts this
                // only the plugin counts as an answer
                if (remote.Port != _plugin.Port || !IPAddress.IsLoopback(remote.Address)) continue;
                if (ParseStatus(data) is { } st)
                {
                    string said;
                    // All status fields and the TCAS dedupe change together under the gate; the
                    // log call runs outside it so a slow logger does not hold up Move or Create.
                    lock (_gate) { _statusPlanes = st.Planes; _shownIds = st.ShownIds; _statusAt = _clock(); said = TcasNews(st); }
                    if (said != null) _log?.Invoke(said);
                }
            }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) when (!_stop) { /* a stale ICMP error against an earlier send; keep listening */ }
            catch (SocketException) { break; }
        }
    }

    /// <summary>Reads one status datagram, or null for anything that is not one.</summary>
    internal static PluginStatus? ParseStatus(ReadOnlySpan<byte> data)
    {
        try
        {
            var reader = new Utf8JsonReader(data);
            using var doc = JsonDocument.ParseValue(ref reader);
            if (doc.RootElement is not { ValueKind: JsonValueKind.Object } o
                || !o.TryGetProperty("cybedexTraffic", out var v) || v.ValueKind != JsonValueKind.Number
                || !o.TryGetProperty("planes", out var pp) || pp.ValueKind != JsonValueKind.Number
                || !pp.TryGetInt32(out var count) || count < 0)
                return null;
            // Every optional field is validated on its own, so a status whose
            // tail is unknown or garbled still gives what it can.
            var tcas = o.TryGetProperty("tcas", out var tc) && tc.ValueKind == JsonValueKind.String
                && TcasStates.Contains(tc.GetString()) ? tc.GetString() : null;
            // the negotiation partner is only meaningful while TCAS is hijacked ("other")
            var by = tcas == "other" && o.TryGetProperty("tcasBy", out var tb) && tb.ValueKind == JsonValueKind.String
                ? Clean(tb.GetString(), max: 40, keepSpaces: true) : null;
            // Any nonzero number means sound on; a missing or non-integer field gives null.
            bool? sound = o.TryGetProperty("sound", out var sd) && sd.ValueKind == JsonValueKind.Number
                && sd.TryGetInt32(out var sdv) ? sdv != 0 : null;
            return new PluginStatus(count, tcas, by, sound, ReadShownIds(o));
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// The plugin's per-plane confirmation list. Absent from plugins that predate
    /// it, or longer than <see cref="MaxShownIds"/>: in both cases the
    /// information is unusable, and a plugin that lists planes it does not have
    /// must not be trusted *into* confirmation either.
    /// </summary>
    private static IReadOnlySet<uint> ReadShownIds(JsonElement root)
    {
        // A missing list, a non-array or one longer than MaxShownIds all give null, which
        // ConfirmsShown treats as not confirmed for every plane.
        if (!root.TryGetProperty("shownIds", out var arr) || arr.ValueKind != JsonValueKind.Array
            || arr.GetArrayLength() > MaxShownIds) return null;
        var ids = new HashSet<uint>();
        foreach (var e in arr.EnumerateArray())
        {
            // One bad entry voids the whole list rather than dropping that entry, so a garbled
            // list can never confirm a plane by accident. Zero and numbers above MaxNum are never
            // handed out, so they mark the list as bad.
            if (e.ValueKind != JsonValueKind.Number || !e.TryGetUInt32(out var v)
                || v > MaxNum || v == 0) return null;   // a garbled tail is the whole answer gone
            ids.Add(v);
        }
        return ids;
    }

    /// <summary>What this TCAS change means for the user, or null when nothing changed.</summary>
    private string TcasNews(PluginStatus st)
    {
        // A missing or "free" state leaves _tcasSaid untouched, so returning to the same state
        // later is not announced again.
        if (st.Tcas is null or "free") return null;
        var key = (st.Tcas, st.TcasBy);
        // The plugin repeats its state in every status; only a change of state or holder is
        // announced.
        if (key == _tcasSaid) return null;
        _tcasSaid = key;
        return st.Tcas switch
        {
            "own" => Loc.T("traffic.xpTcasOwn"),
            "other" => Loc.T("traffic.xpTcasOther", ("plugin", st.TcasBy ?? "?")),
            "xp" => Loc.T("traffic.xpTcasXpAi"),
            _ => Loc.T("traffic.xpTcasOff"),
        };
    }

    // ----------------------------------------------------------------- commands

    /// <inheritdoc/>
    public void Create(TrafficItemDto item, string title, string tail, TrafficPose pose)
    {
        lock (_gate)
        {
            // Duplicate ids are ignored and nothing is created before Connect, so a plane number
            // is only taken when a record can go out.
            if (_udp is null || _planes.ContainsKey(item.Id)) return;
            var e = new Entry { Num = NextNum(), Item = item, Pose = pose };
            _planes[item.Id] = e;
            SendLocked(e, visible: true);
        }
    }

    /// <inheritdoc/>
    public void Move(TrafficItemDto item, TrafficPose pose)
    {
        lock (_gate)
        {
            if (!_planes.TryGetValue(item.Id, out var e)) return;
            e.Item = item;
            e.Pose = pose;
            // Pose and item are always stored, but at most one record per SendEvery goes out; the
            // stored pose is what the next send uses.
            if (_clock() - e.SentAt >= SendEvery) SendLocked(e, visible: true);
        }
    }

    /// <inheritdoc/>
    public void Remove(string id)
    {
        lock (_gate)
        {
            // The entry is dropped before the hide record goes out; the record still carries its
            // last pose and number.
            if (!_planes.Remove(id, out var e)) return;
            SendLocked(e, visible: false);   // hidden on the plugin side
        }
    }

    public void RemoveAll()
    {
        lock (_gate)
        {
            foreach (var e in _planes.Values)
                SendLocked(e, visible: false);
            // Cleared after the loop because the loop enumerates the dictionary.
            _planes.Clear();
        }
    }

    /// <summary>
    /// Next plane number, 1..<see cref="MaxNum"/>, wrapping back to 1 so it is never 0.
    /// </summary>
    private uint NextNum()
    {
        var n = _nextNum;
        // Wraps from MaxNum to 1, skipping 0; after a wrap a number still held by a long-lived
        // plane could be handed out again.
        _nextNum = _nextNum >= MaxNum ? 1u : _nextNum + 1;
        return n;
    }

    /// <summary>
    /// Sends one record and notes when. A socket error here must never escape:
    /// the caller keeps going whether or not the plugin is there.
    /// </summary>
    private void SendLocked(Entry e, bool visible)
    {
        // A missing socket after Dispose makes this a no-op, leaving SentAt and SentGsKt
        // unchanged.
        if (_udp is not { } udp) return;
        var now = _clock();
        e.SentAt = now;
        // Starts the silence timer on the first send, not at Connect, so an idle sink never
        // reports the plugin silent.
        if (_firstSendAt == DateTime.MinValue) _firstSendAt = now;   // first time X-Plane heard us
        // Acceleration is taken over SendEvery rather than the real gap since the last send. Move
        // only sends after at least a second, so a longer gap makes the figure larger than the
        // true rate; e.g. 10 kt lost over 2 s still reads -10 kt/s.
        double? accelKtS = double.IsNaN(e.SentGsKt)
            ? null : (e.Pose.GsKt - e.SentGsKt) / SendEvery.TotalSeconds;
        // Stored after the acceleration is worked out so the next send compares against this one;
        // NaN until the first send, so the first record carries no acceleration.
        e.SentGsKt = e.Pose.GsKt;
        var buf = Record(e.Num, e.Item, e.Pose, visible, accelKtS);
        // Send errors are swallowed so a missing plugin never breaks the caller; SentAt has
        // already moved, so the next try waits a full SendEvery.
        try { udp.Send(buf, buf.Length, _plugin); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// One position record as JSON: the plane's airline, registration and
    /// callsign as identity, its type, its position with MSL altitude and
    /// height above ground, its attitude, the configuration with a thrust proxy
    /// and the visible flag, and its lights.
    ///
    /// <paramref name="accelKtS"/> is the ground-speed change per second since
    /// the last send (null before the second send).
    /// </summary>
    internal static byte[] Record(
        uint num, TrafficItemDto item, TrafficPose pose, bool visible, double? accelKtS = null)
    {
        var buf = new ArrayBufferWriter<byte>(512);
        using (var w = new Utf8JsonWriter(buf))
        {
            w.WriteStartObject();
            w.WriteNumber("id", num);

            w.WriteStartObject("ident");   // airline, registration, callsign
            var airline = Clean(item.AirlineIcao, 4);
            if (airline != null) w.WriteString("airline", airline);
            var reg = Clean(item.Registration, 10);
            if (reg != null) w.WriteString("reg", reg);
            w.WriteString("call", TrafficFeed.Tail(item));
            w.WriteEndObject();

            var type = Clean(item.TypeCode, 4);   // ICAO type code
            if (type != null) { w.WriteStartObject("type"); w.WriteString("icao", type); w.WriteEndObject(); }

            w.WriteStartObject("position");
            w.WriteNumber("lat", Math.Round(pose.Lat, 6));
            w.WriteNumber("lon", Math.Round(pose.Lon, 6));
            w.WriteNumber("alt_geo", Math.Round(pose.AltFt, 1));   // MSL
            w.WriteBoolean("gnd", pose.OnGround);
            if (Agl(pose) is { } agl) w.WriteNumber("agl", agl);
            // the lead minus the plugin's playback buffer
            w.WriteNumber("timestamp", PoseLead.TotalSeconds - PluginBufferSec);
            w.WriteEndObject();

            w.WriteStartObject("attitude");
            w.WriteNumber("roll", Math.Round(pose.BankDeg, 2));
            w.WriteNumber("heading", Math.Round(pose.HeadingDeg, 2));
            w.WriteNumber("pitch", Math.Round(pose.PitchDeg, 2));
            w.WriteEndObject();

            var cfg = TrafficConfig.From(item, pose);
            w.WriteStartObject("config");
            w.WriteNumber("gear", cfg.GearDown ? 1 : 0);
            w.WriteNumber("flaps", Math.Round(cfg.Flaps, 2));
            w.WriteNumber("spoiler", Math.Round(cfg.Spoilers, 2));
            w.WriteNumber("thrust", Thrust(cfg, pose, item.VsFpm, accelKtS));
            w.WriteBoolean("visible", visible);
            w.WriteEndObject();

            w.WriteStartObject("light");   // taxi, landing, beacon, strobe, nav
            w.WriteBoolean("taxi", cfg.Taxi);
            w.WriteBoolean("landing", cfg.Landing);
            w.WriteBoolean("beacon", cfg.Beacon);
            w.WriteBoolean("strobe", cfg.Strobe);
            w.WriteBoolean("nav", cfg.Nav);
            w.WriteEndObject();

            w.WriteEndObject();
        }
        return buf.WrittenSpan.ToArray();
    }

    /// Height above ground: 0 on the ground, otherwise the pose's AGL clamped
    /// at 0, or null when it is not known.
    internal static double? Agl(TrafficPose pose)
    {
        if (pose.OnGround) return 0;
        // Negative AGL is clamped to 0 and rounded to a tenth of a foot; an unknown value leaves
        // the field out of the record.
        return pose.AglFt is { } a ? Math.Round(Math.Max(0, a), 1) : null;
    }

    /// <summary>
    /// Thrust proxy, 0..1. Engines off is zero thrust. On the ground: idle when
    /// standing, taxi below <see cref="RollKt"/>, idle while the rollout
    /// decelerates or the spoilers are out, takeoff otherwise. In the air:
    /// takeoff in a climb, approach (gear down) or descent in a descent,
    /// cruise in between.
    /// </summary>
    internal static double Thrust(TrafficConfig c, TrafficPose pose, double vsFpm, double? accelKtS)
    {
        if (!c.Engines) return 0;
        if (pose.OnGround)
        {
            if (pose.GsKt < StandKt) return ThrustIdle;
            if (pose.GsKt < RollKt) return ThrustTaxi;
            // A single send's speed change over one SendEvery second counts as deceleration; e.g.
            // 120 kt then 117 kt gives -3 kt/s, below -1.5, so idle. A null accel (the first send)
            // never matches the pattern, so the first record at speed reads as takeoff unless the
            // spoilers are out.
            if (accelKtS is < RolloutDecelKtS || c.Spoilers >= 0.3)
                return ThrustIdle;
            return ThrustTakeoff;
        }
        if (vsFpm >= ClimbFpm) return ThrustTakeoff;
        if (vsFpm <= -ClimbFpm) return c.GearDown ? ThrustApproach : ThrustDescent;
        return ThrustCruise;
    }

    public const double ThrustIdle = 0.1, ThrustTaxi = 0.2, ThrustTakeoff = 0.95,
        ThrustCruise = 0.6, ThrustDescent = 0.15, ThrustApproach = 0.4;
    /// Ground speed where taxi ends, standing speed, and the climb/descent vertical speed.
    public const double RollKt = 40, StandKt = 3, ClimbFpm = 500;
    /// Ground-speed change (kt/s) below which a rollout counts as decelerating.
    public const double RolloutDecelKtS = -1.5;

    /// <summary>Whether the gear should be drawn down for this plane and pose.</summary>
    internal static bool GearDown(TrafficItemDto item, TrafficPose pose)
        => TrafficConfig.GuessGearDown(item, pose);

    /// <summary>
    /// Trimmed and cut to <paramref name="max"/> characters. Without
    /// <paramref name="keepSpaces"/> the text is uppercased and only A-Z, 0-9
    /// and '-' are kept; with it the case stays and lowercase letters, spaces,
    /// '.' and '_' are kept as well. Null when nothing is left.
    /// </summary>
    internal static string Clean(string s, int max, bool keepSpaces = false)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var sb = new StringBuilder(max);
        foreach (var raw in s.Trim())
        {
            // The cap counts characters kept, not read, so dropped characters do not use up the
            // length.
            if (sb.Length == max) break;
            var c = keepSpaces ? raw : char.ToUpperInvariant(raw);
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-'
                || keepSpaces && c is >= 'a' and <= 'z' or ' ' or '.' or '_')
                sb.Append(c);
        }
        // Trimmed again because dropped characters can leave edge spaces when keepSpaces is set.
        var r = sb.ToString().Trim();
        return r.Length > 0 ? r : null;
    }

    public void Dispose()
    {
        _stop = true;
        // The field is nulled before disposing so the receive loop and SendLocked see no socket;
        // the join waits at most a second.
        var udp = _udp;
        _udp = null;
        try { udp?.Dispose(); } catch { }
        try { _rx?.Join(TimeSpan.FromSeconds(1)); } catch { }
    }

    /// <summary>One plugin status: plane count, TCAS state and holder, sound flag, planes shown.</summary>
    internal readonly record struct PluginStatus(
        int Planes, string Tcas, string TcasBy, bool? Sound, IReadOnlySet<uint> ShownIds);
}

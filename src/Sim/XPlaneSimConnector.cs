/*
 * Finds X-Plane, subscribes to its datarefs by index over UDP, and turns the streamed values into
 * run, burst, controls and sim frames that it raises as events. ConnectAsync must come first: it
 * locates the sim, opens the socket, subscribes, starts the receive thread and returns once the
 * first matching packet arrives. The thread then alternates Receive, which stores each value in
 * the shared _v and _seen arrays and builds frames from them, with Housekeep, which resubscribes
 * while waiting and watches for silence. A closed sim clears that state and marks the stream
 * stale, so the next answer starts a new segment. Aircraft strings are fetched through
 * XPlaneAcfStrings, whose RREF commands go out through the same Send.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using ValdaTec.Config;
using ValdaTec.Localization;

namespace ValdaTec.Sim;

/// <summary>
/// X-Plane over its UDP data interface. The simulator is found by its BECN beacon, or taken
/// from the settings (XPlaneHost/XPlanePort). Datarefs are subscribed with RREF ("RREF\0" + int
/// freq + int index + char[400] path; freq 0 unsubscribes) and arrive as "RREF" + one byte +
/// (int index, float value) pairs. The touchdown group streams at <see cref="BurstHz"/>: it
/// gives the run frames, and the burst frames inside the landing window; regular frames go out
/// at <see cref="FrameHz"/>. A silent sim whose process still owns the port is waited for; one
/// that is gone is treated as closed and looked for again.
/// </summary>
public sealed class XPlaneSimConnector : ISimConnector
{
    /// <summary>
    /// DefaultPort is used when the configured port is not positive; BeaconPort is the port
    /// ListenBeacon binds to.
    /// </summary>
    public const int DefaultPort = 49000, BeaconPort = 49707;
    private static readonly IPAddress BeaconGroup = IPAddress.Parse("239.255.1.1");
    /// <summary>
    /// SlowHz also covers the eight ICAO character datarefs.
    /// </summary>
    public const int BurstHz = 60, FrameHz = 5, SlowHz = 1;
    /// <summary>Bursts go out airborne below this height, and on the ground for a while after flying.</summary>
    private const double BurstAglFt = 2500, BurstAfterLandingSec = 20;
    /// <summary>
    /// The ICAO characters use indexes 1400 to 1407, above every D member, so ValueCount (1408)
    /// sizes _v and _seen for both; Receive drops any index outside 0 to 1407.
    /// </summary>
    private const int IcaoBase = 1400, IcaoLen = 8, ValueCount = IcaoBase + IcaoLen;
    /// <summary>
    /// FtPerM is about 3.2808; KtPerMs turns m/s into knots, e.g. 10 m/s gives about 19.44 kt.
    /// </summary>
    private const double FtPerM = 1 / 0.3048, KtPerMs = 1.943844;

    /// <summary>
    /// Poll is the receive timeout, so Loop wakes at least every 250 ms to run Housekeep and see
    /// _stop even when nothing arrives.
    /// </summary>
    private static readonly TimeSpan BeaconWait = TimeSpan.FromSeconds(5), NotReadyAfter = TimeSpan.FromSeconds(3),
        ResubscribeEvery = TimeSpan.FromSeconds(3), Poll = TimeSpan.FromMilliseconds(250);
    /// <summary>Silence this long asks the process watch whether the sim is still there.</summary>
    internal TimeSpan SilentAfter { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>Silence this long closes the connection when the watch can't tell.</summary>
    internal TimeSpan StaleAfter { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A member's numeric value is both its RREF index and its position in Paths, so D and Paths
    /// must stay aligned entry for entry. Hz splits the groups at Fuel and Empty, so a new member
    /// must go inside its group. The four-engine members are consecutive, so first + i addresses
    /// engine i.
    /// </summary>
    private enum D
    {
        // touchdown group, BurstHz
        Lat, Lon, ElevM, AglM, OnGround, Ias, GsMs, Vs, VyMs, MagPsi, Psi, Theta, Phi, G, GAxil, GSide,
        SimTime, Paused, WindDir, WindKt, YokePitch, YokeRoll, YokeHdg, Trim,
        Thr1, Thr2, Thr3, Thr4, N1a, N1b, N1c, N1d, Rev1, Rev2, Rev3, Rev4, BrakeL, BrakeR, Speedbrake,
        // regular group, FrameHz
        Fuel, Total, Payload, Mach, AltInd, Baro, GearDown, Flaps, Nav, Beacon, Taxi, Landing, Strobe,
        XpdrMode, XpdrCode, Ap, ParkBrake, OverVne, Stall, Eng1, Eng2, Eng3, Eng4, SimSpeed, FramePeriod, Crashed,
        // aircraft constants, SlowHz
        Empty, GearRetract, NumEng, EnType, Version, Count,
    }

    /// <summary>
    /// Each spread line expands to four engine entries, matching the four consecutive D members at
    /// that place.
    /// </summary>
    private static readonly string[] Paths =
    [
        "sim/flightmodel/position/latitude", "sim/flightmodel/position/longitude",
        "sim/flightmodel/position/elevation", "sim/flightmodel/position/y_agl",
        "sim/flightmodel/failures/onground_any", "sim/flightmodel/position/indicated_airspeed",
        "sim/flightmodel/position/groundspeed", "sim/flightmodel/position/vh_ind_fpm",
        "sim/flightmodel/position/local_vy", "sim/flightmodel/position/mag_psi", "sim/flightmodel/position/psi",
        "sim/flightmodel/position/theta", "sim/flightmodel/position/phi", "sim/flightmodel/forces/g_nrml",
        "sim/flightmodel/forces/g_axil", "sim/flightmodel/forces/g_side", "sim/time/total_running_time_sec",
        "sim/time/paused", "sim/weather/wind_direction_degt", "sim/weather/wind_speed_kt",
        "sim/cockpit2/controls/yoke_pitch_ratio", "sim/cockpit2/controls/yoke_roll_ratio",
        "sim/cockpit2/controls/yoke_heading_ratio", "sim/cockpit2/controls/elevator_trim",
        .. Enumerable.Range(0, 4).Select(i => $"sim/cockpit2/engine/actuators/throttle_ratio[{i}]"),
        .. Enumerable.Range(0, 4).Select(i => $"sim/flightmodel/engine/ENGN_N1_[{i}]"),
        .. Enumerable.Range(0, 4).Select(i => $"sim/flightmodel2/engines/thrust_reverser_deploy_ratio[{i}]"),
        "sim/cockpit2/controls/left_brake_ratio", "sim/cockpit2/controls/right_brake_ratio",
        "sim/cockpit2/controls/speedbrake_ratio",
        "sim/flightmodel/weight/m_fuel_total", "sim/flightmodel/weight/m_total", "sim/flightmodel/weight/m_fixed",
        "sim/flightmodel/misc/machno", "sim/cockpit2/gauges/indicators/altitude_ft_pilot",
        "sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot", "sim/cockpit2/controls/gear_handle_down",
        "sim/flightmodel2/controls/flap_handle_deploy_ratio", "sim/cockpit/electrical/nav_lights_on",
        "sim/cockpit/electrical/beacon_lights_on", "sim/cockpit/electrical/taxi_light_on",
        "sim/cockpit/electrical/landing_lights_on", "sim/cockpit/electrical/strobe_lights_on",
        "sim/cockpit/radios/transponder_mode", "sim/cockpit/radios/transponder_code",
        "sim/cockpit2/autopilot/servos_on", "sim/cockpit2/controls/parking_brake_ratio",
        "sim/flightmodel/failures/over_vne", "sim/flightmodel/failures/stallwarning",
        .. Enumerable.Range(0, 4).Select(i => $"sim/flightmodel/engine/ENGN_running[{i}]"),
        "sim/time/sim_speed_actual", "sim/operation/misc/frame_rate_period", "sim/flightmodel2/misc/has_crashed",
        "sim/aircraft/weight/acf_m_empty", "sim/aircraft/gear/acf_gear_retract", "sim/aircraft/engine/acf_num_engines",
        "sim/aircraft/prop/acf_en_type[0]", "sim/version/xplane_internal_version",
    ];

    /// <summary>
    /// E.g. Lat gets 60 Hz, Fuel 5 Hz, Empty 1 Hz.
    /// </summary>
    private static int Hz(int index) => index < (int)D.Fuel ? BurstHz : index < (int)D.Empty ? FrameHz : SlowHz;

    private readonly AppConfig _config;
    private readonly ISimProcessWatch _watch;
    private readonly XPlaneAcfStrings _acf = new();
    /// <summary>
    /// _v keeps the last value per index and reads zero before any arrives; _seen records whether
    /// one ever did, for N and Icao, and is cleared on disconnect and on staleness.
    /// </summary>
    private readonly float[] _v = new float[ValueCount];
    private readonly bool[] _seen = new bool[ValueCount];
    /// <summary>
    /// Send runs both on ConnectAsync's caller (Subscribe) and on the loop thread, so SendTo calls
    /// are serialised here.
    /// </summary>
    private readonly object _sendGate = new();
    private Socket? _socket;
    private Thread? _loop;
    /// <summary>
    /// Written by Disconnect from another thread and read by Loop.
    /// </summary>
    private volatile bool _stop;
    private IPEndPoint? _sim;
    /// <summary>
    /// A configured endpoint is kept after the stream goes stale; only a beacon-found one is
    /// searched for again.
    /// </summary>
    private bool _fromConfig;
    /// <summary>
    /// Completed by the first answer to finish ConnectAsync; cancelled by Disconnect.
    /// </summary>
    private TaskCompletionSource? _firstData;
    /// <summary>
    /// _lastAirborne starts at MinValue, so a sim first seen on the ground sends no burst frames
    /// until it has flown.
    /// </summary>
    private DateTime _waitingSince, _subscribedAt, _lastData, _lastFrame, _lastAirborne = DateTime.MinValue;
    private bool _notReadyTold, _silentTold, _crashed, _stale;
    private int? _pid;
    /// <summary>
    /// _segment counts breaks in the stream; _segmentReason rides on the next burst frame only.
    /// </summary>
    private int _segment;
    private string? _segmentReason;
    private string? _icao;
    private SimAircraftIdent? _ident;

    public XPlaneSimConnector(AppConfig config, ISimProcessWatch? watch = null)
    {
        _config = config;
        _watch = watch ?? SimProcessWatch.Default;
    }

    public string Name => "X-Plane";
    public string SimKey => "XPLANE";
    public bool IsConnected { get; private set; }
    public event Action<SimFrame>? FrameReceived;
    public event Action<BurstFrame>? BurstFrameReceived;
    public event Action? CrashDetected;
    public event Action<string>? Status;
    public event Action<ControlsSample>? ControlsReceived;
    public event Action<RunFrame>? RunFrameReceived;

    /// <summary>The address the data comes from; null before the sim is found.</summary>
    public IPEndPoint? Endpoint => _sim;

    public async Task ConnectAsync(CancellationToken ct)
    {
        Disconnect();
        _stop = false;
        // Locate can block on DNS or on the beacon for up to BeaconWait, so it runs on the thread
        // pool.
        _sim = await Task.Run(() => Locate(ct), ct);
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Done before the first send, so a sim not yet listening cannot break later receives.
        DisableUdpConnReset(socket);
        // A free local port; the sim's answers come back to the port the requests were sent from.
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        socket.ReceiveTimeout = (int)Poll.TotalMilliseconds;
        _socket = socket;
        // Created before subscribing and starting the loop so the first answer cannot be missed;
        // continuations run asynchronously so awaiting code does not run on the receive thread
        // inside Receive.
        var first = _firstData = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Subscribe(DateTime.UtcNow);
        _loop = new Thread(Loop) { IsBackground = true, Name = "XPlaneSimConnector" };
        _loop.Start();
        try
        {
            // No timeout besides cancellation; Housekeep keeps resubscribing and reporting while
            // this waits.
            await first.Task.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancelling stops the loop and unsubscribes before the exception goes on.
            Disconnect();
            throw;
        }
    }

    /// <summary>The endpoint from the settings, else the first X-Plane beacon heard.</summary>
    private IPEndPoint Locate(CancellationToken ct)
    {
        _fromConfig = !string.IsNullOrWhiteSpace(_config.XPlaneHost);
        if (_fromConfig)
        {
            var host = _config.XPlaneHost!.Trim();
            // A host name resolves to its first IPv4 address; First throws when there is none.
            var address = IPAddress.TryParse(host, out var ip) ? ip
                : Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            var ep = new IPEndPoint(address, _config.XPlanePort > 0 ? _config.XPlanePort : DefaultPort);
            Status?.Invoke(Loc.T("xplane.hostFromConfig", ("endpoint", ep)));
            return ep;
        }
        Status?.Invoke(Loc.T("xplane.searching"));
        if (ListenBeacon(BeaconWait, ct) is { } found)
        {
            Status?.Invoke(Loc.T("xplane.found", ("endpoint", found)));
            return found;
        }
        Status?.Invoke(Loc.T("xplane.notFound"));
        // No beacon within BeaconWait ends the connect attempt with this exception.
        throw new SimNotRunningException("X-Plane", new TimeoutException("no X-Plane beacon"));
    }

    /// <summary>
    /// Waits for a BECN packet: "BECN\0", major and minor version (bytes), host id (int, 1 =
    /// X-Plane), version (int), role (uint), data port (ushort at offset 19), computer name.
    /// </summary>
    private static IPEndPoint? ListenBeacon(TimeSpan wait, CancellationToken ct)
    {
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Reuse lets the beacon port be bound while another program on this machine listens on it
        // too.
        udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Bind(new IPEndPoint(IPAddress.Any, BeaconPort));
        // Joined on every IPv4 address of the machine, loopback included, so a sim on this
        // computer is heard whichever adapter carries its beacon.
        foreach (var local in LocalAddresses().Append(IPAddress.Loopback).Distinct())
            try { udp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(BeaconGroup, local)); }
            catch (SocketException) { }
        udp.ReceiveTimeout = (int)Poll.TotalMilliseconds;
        var until = DateTime.UtcNow + wait;
        var buffer = new byte[1024];
        while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = udp.ReceiveFrom(buffer, ref from); }
            catch (SocketException) { continue; }
            // Twenty-one bytes is the least that holds the port's two bytes at offset 19; the host
            // id at offset 7 must be 1. The endpoint is the sender's address with the advertised
            // port.
            if (n >= 21 && Encoding.ASCII.GetString(buffer, 0, 4) == "BECN" && BitConverter.ToInt32(buffer, 7) == 1)
                return new IPEndPoint(((IPEndPoint)from).Address, BitConverter.ToUInt16(buffer, 19));
        }
        return null;
    }

    private static IEnumerable<IPAddress> LocalAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
        }
        catch (NetworkInformationException)
        {
            // With no adapter list, only loopback is joined and only loopback counts as own.
            return [];
        }
    }

    /// <summary>True for loopback and for any address of this machine's own adapters.</summary>
    public static bool IsOwnAddress(IPAddress address) =>
        IPAddress.IsLoopback(address) || LocalAddresses().Contains(address);

    /// <summary>
    /// Windows reports an ICMP port-unreachable for an earlier send as an error on the next
    /// receive (SIO_UDP_CONNRESET); switched off so a peer that isn't there yet doesn't break the socket.
    /// </summary>
    public static void DisableUdpConnReset(Socket socket)
    {
        if (!OperatingSystem.IsWindows()) return;
        const int SioUdpConnReset = unchecked((int)0x9800000C);
        try { socket.IOControl(SioUdpConnReset, [0, 0, 0, 0], null); }
        catch (SocketException) { }
    }

    /// <summary>
    /// 413 bytes is "RREF", a zero byte, freq at 5, index at 9 and 400 path bytes from 13; the path
    /// is cut at 399 characters so a zero byte always ends it. Integers are written in the
    /// machine's byte order.
    /// </summary>
    private void Send(int freq, int index, string path)
    {
        // Does nothing before ConnectAsync has set both, or after Disconnect.
        if (_socket is not { } socket || _sim is not { } sim) return;
        var packet = new byte[413];
        Encoding.ASCII.GetBytes("RREF").CopyTo(packet, 0);
        BitConverter.TryWriteBytes(packet.AsSpan(5), freq);
        BitConverter.TryWriteBytes(packet.AsSpan(9), index);
        Encoding.ASCII.GetBytes(path, 0, Math.Min(path.Length, 399), packet, 13);
        lock (_sendGate)
            try { socket.SendTo(packet, sim); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Runs the aircraft-string fetcher's subscribe and unsubscribe commands.
    /// </summary>
    private void Execute(IEnumerable<XPlaneAcfStrings.Rref> commands)
    {
        foreach (var c in commands) Send(c.FreqHz, c.Index, c.Dref);
    }

    private void Subscribe(DateTime now)
    {
        // The whole set is sent again on every resubscribe; _subscribedAt times the next one.
        for (int i = 0; i < (int)D.Count; i++) Send(Hz(i), i, Paths[i]);
        for (int i = 0; i < IcaoLen; i++) Send(SlowHz, IcaoBase + i, $"sim/aircraft/view/acf_ICAO[{i}]");
        _subscribedAt = now;
    }

    private void Unsubscribe()
    {
        // Frequency 0 ends each subscription made by Subscribe.
        for (int i = 0; i < (int)D.Count; i++) Send(0, i, Paths[i]);
        for (int i = 0; i < IcaoLen; i++) Send(0, IcaoBase + i, $"sim/aircraft/view/acf_ICAO[{i}]");
        // The aircraft-string fetcher's own subscriptions end too.
        Execute(_acf.Stop());
    }

    private void Loop()
    {
        var buffer = new byte[4096];
        _waitingSince = DateTime.UtcNow;
        while (!_stop)
        {
            int n = 0;
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            // A receive timeout raises SocketException, leaving n at 0 so only Housekeep runs; a
            // disposed socket means Disconnect ran and the loop ends.
            try { n = _socket!.ReceiveFrom(buffer, ref from); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { break; }
            if (_stop) break;
            var now = DateTime.UtcNow;
            try
            {
                // Only RREF packets from the sim's port are taken. The address must match, except
                // that when both the sender and the sim's address belong to this machine, any
                // local address is accepted.
                if (n > 5 && from is IPEndPoint ep && ep.Port == _sim!.Port && Encoding.ASCII.GetString(buffer, 0, 4) == "RREF"
                    && (ep.Address.Equals(_sim.Address) || IsOwnAddress(ep.Address) && IsOwnAddress(_sim.Address)))
                    Receive(buffer, n, now);
                Housekeep(now);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // A faulty handler must not end the stream; the next packet is read as usual.
                System.Diagnostics.Debug.WriteLine(e);
            }
        }
    }

    /// <summary>
    /// Pairs start at offset 5, eight bytes each; a trailing partial pair is ignored, e.g. n = 21
    /// gives pairs at 5 and 13.
    /// </summary>
    private void Receive(byte[] packet, int n, DateTime now)
    {
        bool touchdownGroup = false, acf = false;
        for (int o = 5; o + 8 <= n; o += 8)
        {
            int index = BitConverter.ToInt32(packet, o);
            if (index < 0 || index >= ValueCount) continue;
            _v[index] = BitConverter.ToSingle(packet, o + 4);
            _seen[index] = true;
            // SimTime marks a packet as carrying the touchdown group, which drives the run and
            // burst frames below.
            touchdownGroup |= index == (int)D.SimTime;
            acf |= index >= XPlaneAcfStrings.Base && index < XPlaneAcfStrings.End;
        }

        if (!IsConnected)
        {
            // First answer after (re)subscribing: the sim is there.
            IsConnected = true;
            _lastData = now;
            // The owner process is recorded so Housekeep can still ask whether it is alive if the
            // port owner can no longer be found.
            _pid = _watch.OwnerPid(_sim!);
            // The first answer after staleness opens a new segment.
            if (_stale) { _segment++; _segmentReason = "xplane reconnected"; _stale = false; }
            _notReadyTold = false;
            Status?.Invoke(Loc.T("xplane.connected"));
            Execute(_acf.Start(_v, _seen, now));
            _firstData?.TrySetResult();
        }
        // Data after a reported silence also opens a new segment, and the gap is reported in
        // seconds.
        if (_silentTold)
        {
            _silentTold = false;
            _segment++; _segmentReason = "xplane silent";
            Status?.Invoke(Loc.T("xplane.back", ("seconds", (int)(now - _lastData).TotalSeconds)));
        }
        _lastData = now;

        if (acf) Execute(_acf.Tick(_v, _seen, now));
        // Reference comparison: only a new identity object replaces _ident.
        if (_acf.Value is { } ident && !ReferenceEquals(ident, _ident)) _ident = ident;
        var icao = Icao();
        // A changed ICAO type restarts the string fetch, unless a fetch is already running.
        if (icao is not null && _icao is not null && icao != _icao && !_acf.Busy)
            Execute(_acf.Start(_v, _seen, now));   // another aircraft was loaded
        if (icao is not null) _icao = icao;

        // Latched: CrashDetected fires once per crash and is re-armed only when the value drops
        // below 0.5.
        if (V(D.Crashed) >= 0.5f && !_crashed)
        {
            _crashed = true;
            Status?.Invoke(Loc.T("xplane.crash"));
            CrashDetected?.Invoke();
        }
        else if (V(D.Crashed) < 0.5f) _crashed = false;

        if (touchdownGroup)
        {
            if (!On(D.OnGround)) _lastAirborne = now;
            RunFrameReceived?.Invoke(Run());
            var agl = V(D.AglM) * FtPerM;
            // Airborne, bursts go out below 2500 ft AGL; on the ground, within 20 s of the last
            // airborne packet, e.g. 12 s after touchdown yes, 25 s no.
            if (!On(D.OnGround) ? agl < BurstAglFt : (now - _lastAirborne).TotalSeconds < BurstAfterLandingSec)
                BurstFrameReceived?.Invoke(Burst());
        }
        // 0.9 / FrameHz is 0.18 s, just under the 0.2 s period, so slight jitter does not skip a 5
        // Hz packet; nothing goes out until Fuel, the first regular value, has arrived.
        if ((now - _lastFrame).TotalSeconds >= 0.9 / FrameHz && _seen[(int)D.Fuel])
        {
            _lastFrame = now;
            ControlsReceived?.Invoke(new ControlsSample(Controls(), V(D.Theta), V(D.Phi), On(D.OnGround)));
            FrameReceived?.Invoke(Frame());
        }
    }

    /// <summary>Waiting for a first answer, silence, and the aircraft-string fetch's timeouts.</summary>
    private void Housekeep(DateTime now)
    {
        // Timeouts in a running string fetch advance even when no packet arrived.
        if (_acf.Busy) Execute(_acf.Tick(_v, _seen, now));
        if (!IsConnected)
        {
            if (now - _subscribedAt >= ResubscribeEvery)
            {
                // After staleness a beacon-found sim is listened for again, blocking this thread
                // for up to ResubscribeEvery; _stop is checked so a Disconnect meanwhile keeps its
                // state.
                if (_stale && !_fromConfig && ListenBeacon(ResubscribeEvery, default) is { } found && !_stop)
                    _sim = found;
                Subscribe(now);
            }
            // Reported once per wait, and not while waiting after staleness.
            if (!_notReadyTold && !_stale && now - _waitingSince >= NotReadyAfter)
            {
                _notReadyTold = true;
                Status?.Invoke(Loc.T("xplane.notReady"));
            }
            return;
        }
        var silence = now - _lastData;
        if (silence < SilentAfter) return;
        // The current port owner is asked first, else the process recorded at connect.
        var pid = _watch.OwnerPid(_sim!) ?? _pid;
        var alive = pid is int p ? _watch.Alive(p) : null;
        // Closed when the process is known gone, or when it cannot be told and silence reaches
        // StaleAfter; e.g. unknown owner after 10 s is only silent, after 30 s stale.
        if (alive == false || alive is null && silence >= StaleAfter)
        {
            // Closed: forget the stream and look for the sim again.
            Status?.Invoke(Loc.T("xplane.stale", ("seconds", (int)silence.TotalSeconds)));
            IsConnected = false;
            _stale = true;
            _silentTold = false;
            Unsubscribe();
            Array.Clear(_seen);
            // MinValue makes the waiting branch resubscribe on the next Housekeep.
            _subscribedAt = DateTime.MinValue;
            return;
        }
        if (!_silentTold)
        {
            _silentTold = true;
            Status?.Invoke(Loc.T("xplane.silent", ("seconds", (int)silence.TotalSeconds)));
        }
        // While silent but alive, subscriptions are renewed every ResubscribeEvery.
        if (now - _subscribedAt >= ResubscribeEvery) Subscribe(now);
    }

    public void Disconnect()
    {
        _stop = true;
        if (_socket is { } socket)
        {
            Unsubscribe();
            _socket = null;
            socket.Dispose();
        }
        // A thread joining itself would never return, so the join is skipped on the loop thread.
        if (_loop is { } loop && loop != Thread.CurrentThread) loop.Join();
        _loop = null;
        IsConnected = false;
        _stale = _silentTold = false;
        // Ends a ConnectAsync still waiting for the first answer.
        _firstData?.TrySetCanceled();
        Array.Clear(_seen);
    }

    public void Dispose() => Disconnect();

    public Task<SimRunwaysDto?> RequestRunwaysAsync(string icao, CancellationToken ct) => Task.Run(() =>
    {
        // The configured root is used, else one found from a running X-Plane; null when neither
        // exists.
        var root = Scenery.SceneryTargets.NormalizeXPlaneRoot(_config.XPlaneRootPath) ?? XPlaneRunways.FindRunningRoot();
        return root is null ? null : XPlaneRunways.Find(root, icao, ct);
    }, ct);

    // ── values to frames ─────────────────────────────────────────────────

    private float V(D d) => _v[(int)d];
    /// <summary>
    /// Boolean datarefs count as set from 0.5 up.
    /// </summary>
    private bool On(D d) => _v[(int)d] >= 0.5f;
    /// <summary>
    /// Null for a value never received or not finite.
    /// </summary>
    private double? N(D d) => _seen[(int)d] && float.IsFinite(_v[(int)d]) ? _v[(int)d] : null;
    /// <summary>
    /// Clamped to 0..MaxEngines, so PerEngine and Running never pass the four engine members.
    /// </summary>
    private int Engines => Math.Clamp((int)Math.Round(V(D.NumEng)), 0, RunFrame.MaxEngines);

    /// <summary>
    /// Null until all eight characters have arrived; reading stops at the first zero and
    /// non-printable codes are skipped, e.g. 66, 55, 51, 56, 0 gives "B738".
    /// </summary>
    private string? Icao()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < IcaoLen; i++)
        {
            if (!_seen[IcaoBase + i]) return null;
            int c = (int)Math.Round(_v[IcaoBase + i]);
            if (c <= 0) break;
            if (c is >= 32 and < 127) sb.Append((char)c);
        }
        return sb.ToString().Trim();
    }

    private ControlInputs Controls() => new()
    {
        StickPitch = N(D.YokePitch), StickRoll = N(D.YokeRoll), Pedals = N(D.YokeHdg), PitchTrim = N(D.Trim),
    };

    /// <summary>X-Plane's acf_en_type: 0/1 piston, 2/8 turboprop, 4/5 jet; others are not mapped.</summary>
    private RunEngineKind? EngineKind() => _seen[(int)D.EnType] ? (int)Math.Round(V(D.EnType)) switch
    {
        0 or 1 => RunEngineKind.Piston,
        2 or 8 => RunEngineKind.Turboprop,
        4 or 5 => RunEngineKind.Jet,
        _ => null,
    } : null;

    /// <summary>
    /// Engines beyond the aircraft's count are null even if the sim sends values.
    /// </summary>
    private double?[] PerEngine(D first) =>
        Enumerable.Range(0, RunFrame.MaxEngines).Select(i => i < Engines ? N(first + i) : null).ToArray();

    private RunFrame Run() => new()
    {
        SimTimeSec = V(D.SimTime),
        GroundSpeedKt = N(D.GsMs) * KtPerMs,
        AglFt = N(D.AglM) * FtPerM,
        OnGround = On(D.OnGround),
        Suspended = On(D.Paused),
        EngineCount = Engines,
        EngineKind = EngineKind(),
        Throttle = PerEngine(D.Thr1),
        N1 = PerEngine(D.N1a),
        Reverse = PerEngine(D.Rev1),
        BrakeLeft = N(D.BrakeL),
        BrakeRight = N(D.BrakeR),
        Spoilers = N(D.Speedbrake) is { } sb ? Math.Max(0, sb) : null,
        // g_axil reads positive while speeding up along the aircraft's axis.
        DecelG = -N(D.GAxil),
        LateralG = N(D.GSide),
    };

    /// <summary>
    /// The segment reason is taken and cleared, so only the first burst after a break carries it.
    /// </summary>
    private BurstFrame Burst()
    {
        var reason = _segmentReason;
        _segmentReason = null;
        return new BurstFrame
        {
            AltitudeAglFt = V(D.AglM) * FtPerM,
            VerticalSpeedFpm = V(D.Vs),
            GForce = V(D.G),
            PitchDeg = V(D.Theta),
            BankDeg = Math.Abs(V(D.Phi)),
            IasKt = V(D.Ias),
            SimTimeSec = V(D.SimTime),
            OnGround = On(D.OnGround),
            VsWorldFpm = N(D.VyMs) * FtPerM * 60,
            WindFromDeg = N(D.WindDir),
            WindSpeedKt = N(D.WindKt),
            LatDeg = N(D.Lat),
            LonDeg = N(D.Lon),
            HeadingTrueDeg = N(D.Psi),
            BankSignedDeg = N(D.Phi),
            Controls = Controls(),
            Suspended = On(D.Paused),
            PauseFlags = (uint)Math.Max(0, Math.Round(V(D.Paused))),
            Segment = _segment,
            SegmentReason = reason,
        };
    }

    /// <summary>
    /// SopLightMaskKnownBits 31 covers the five light bits set below: nav 1, beacon 2, landing 4,
    /// taxi 8, strobe 16. SimFps inverts the frame period, e.g. 0.025 s gives 40; SimRate falls
    /// back to 1 when unknown or not positive.
    /// </summary>
    private SimFrame Frame()
    {
        // The transponder mode is a rounded number mapped by XpdrModes; an unmapped one leaves the
        // transponder off.
        int engines = Engines, xpdr = (int)Math.Round(V(D.XpdrMode));
        bool nav = On(D.Nav), beacon = On(D.Beacon), taxi = On(D.Taxi), landing = On(D.Landing), strobe = On(D.Strobe);
        bool Running(int i) => i < engines && On(D.Eng1 + i);
        var mode = XpdrModes.FromXPlane(xpdr);
        var speedbrake = V(D.Speedbrake);
        return new SimFrame
        {
            SopSignals = SopSignals.All,
            SopLightMaskKnownBits = 31,
            Lat = V(D.Lat), Lon = V(D.Lon),
            AltitudeMslFt = V(D.ElevM) * FtPerM,
            AltitudeAglFt = V(D.AglM) * FtPerM,
            OnGround = On(D.OnGround),
            WindFromDeg = N(D.WindDir), WindSpeedKt = N(D.WindKt),
            AltitudeIndicatedFt = N(D.AltInd), AltimeterSettingInHg = N(D.Baro),
            FuelKg = V(D.Fuel),
            TotalWeightKg = N(D.Total) is > 0 and var total ? total : null,
            EmptyWeightKg = N(D.Empty) is > 0 and var empty ? empty : null,
            PayloadKg = N(D.Payload),
            IasKt = V(D.Ias), Mach = N(D.Mach),
            GroundSpeedKt = V(D.GsMs) * KtPerMs,
            VerticalSpeedFpm = V(D.Vs),
            HeadingDeg = V(D.MagPsi), HeadingTrueDeg = N(D.Psi),
            PitchDeg = V(D.Theta), BankDeg = Math.Abs(V(D.Phi)), BankSignedDeg = N(D.Phi),
            GForce = V(D.G),
            GearDown = On(D.GearDown),
            GearRetractable = _seen[(int)D.GearRetract] ? On(D.GearRetract) : null,
            FlapsPercent = V(D.Flaps) * 100,
            // speedbrake_ratio: -0.5 armed, 0..1 extended.
            SpoilersArmed = speedbrake < -0.25f,
            SpoilersPercent = Math.Max(0, speedbrake) * 100,
            NavLight = nav, BeaconLight = beacon, TaxiLight = taxi, LandingLight = landing, StrobeLight = strobe,
            LightMask = (nav ? 1 : 0) | (beacon ? 2 : 0) | (landing ? 4 : 0) | (taxi ? 8 : 0) | (strobe ? 16 : 0),
            TransponderOn = mode is not (null or XpdrModeKind.Off or XpdrModeKind.Standby),
            XpdrState = xpdr, XpdrMode = mode,
            XpdrCode = XpdrCode.Decode(V(D.XpdrCode)),
            ApMaster = On(D.Ap),
            ParkingBrake = On(D.ParkBrake),
            Overspeed = On(D.OverVne),
            Stall = On(D.Stall),
            EngineCount = engines,
            Engine1Running = Running(0), Engine2Running = Running(1), Engine3Running = Running(2), Engine4Running = Running(3),
            EngineRunning = Running(0) || Running(1) || Running(2) || Running(3),
            Paused = On(D.Paused),
            SimVersionBuild = _seen[(int)D.Version] ? (int)V(D.Version) : null,
            AircraftTitle = _ident?.UiName ?? _ident?.Path ?? "",
            AircraftIcaoType = _icao ?? "",
            AircraftIdent = _ident,
            SimFps = N(D.FramePeriod) is > 0 and var period ? 1 / period : null,
            SimRate = N(D.SimSpeed) is > 0 and var rate ? rate : 1,
        };
    }
}

/*
 * Plays back a scripted 84-second flight as simulator frames. Every 500 ms the timer calls Tick
 * with the seconds elapsed since ConnectAsync. Tests can instead set ManualClock and call Tick
 * themselves. Each Tick first sends any 60 Hz burst frames that are now due, then one full
 * SimFrame from FrameAt, and after 84 s it disconnects and raises Status and Finished. FrameAt and
 * BurstAt depend only on t; the only changing state is the start time and the burst cursor.
 */
using System.Timers;
using ValdaTec.Localization;

namespace ValdaTec.Sim;

/// <summary>
/// Synthetic flight: taxi → takeoff → climb → cruise → descent → landing, driven by a timer,
/// with a 60 Hz burst of frames around the touchdown.
/// </summary>
public sealed class TestSimConnector : ISimConnector, IDisposable
{
    private readonly System.Timers.Timer _timer = new(500);
    private DateTime _start;
    /// <summary>
    /// Simulated time of the next burst frame to send; it only moves forward.
    /// </summary>
    private double _burstT;
    // The burst covers the approach and the touchdown, so the recorder has something to bundle.
    private const double BurstHz = 60, BurstFrom = 66, BurstTo = 80;

    public TestSimConnector() => _timer.Elapsed += OnTick;

    public string Name => Loc.T("test.name");
    /// <summary>
    /// Stays fixed while Name follows the UI language, so anything keyed by SimKey is the same in
    /// every language.
    /// </summary>
    public string SimKey => "TEST";                                          // independent of the displayed name (i18n)
    public bool IsConnected { get; private set; }
    public event Action<SimFrame>? FrameReceived;
    public event Action<BurstFrame>? BurstFrameReceived;
    public event Action? CrashDetected;
    public event Action<string>? Status;

    /// <summary>Tests drive the flight with <see cref="Tick"/> instead of the timer.</summary>
    internal bool ManualClock { get; init; }

    public Task ConnectAsync(CancellationToken ct)
    {
        _start = DateTime.UtcNow; IsConnected = true;
        // With ManualClock the timer never starts, and time comes only from the t passed to Tick.
        if (!ManualClock) _timer.Start();
        Status?.Invoke(Loc.T("test.started"));
        return Task.CompletedTask;
    }

    public void Disconnect() { _timer.Stop(); IsConnected = false; }

    private static double Lerp(double a, double b, double t) => a + (b - a) * Math.Clamp(t, 0, 1);

    public event Action? Finished;

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so every event handler runs
    /// there.
    /// </summary>
    private void OnTick(object? sender, ElapsedEventArgs e) =>
        Tick((DateTime.UtcNow - _start).TotalSeconds);

    /// <summary>The demo's whole schedule off a plain timer — exposed so the tests can run a flight in
    /// milliseconds of wall time instead of 84 s.</summary>
    internal void Tick(double t)
    {
        EmitBursts(t);
        FrameReceived?.Invoke(FrameAt(t));
        // With ManualClock, every call with t above 84 repeats the disconnect and raises Status
        // and Finished again.
        if (t > 84) { Disconnect(); Status?.Invoke(Loc.T("test.finished")); Finished?.Invoke(); }
    }

    // A burst frame every 1/60 simulated second over the burst window.
    private void EmitBursts(double now)
    {
        // With no subscriber the cursor does not move, so a handler added at t = 75 gets every
        // frame from 66 to 75 on its next tick.
        if (BurstFrameReceived is null) return;
        if (_burstT < BurstFrom) _burstT = BurstFrom;               // first pass
        // Catches up on the wall clock, starting at BurstFrom.
        while (_burstT <= Math.Min(now, BurstTo))
        {
            // A 500 ms tick sends about 30 frames; the first tick at now = 66.3 sends about 19
            // (66.000 to 66.300).
            BurstFrameReceived(BurstAt(_burstT));
            _burstT += 1.0 / BurstHz;
        }
    }

    // The demo's VS and height above ground over the burst window: -700 fpm on approach, easing to -150
    // before the touchdown at 71 s, then rolling out on the ground.
    public static BurstFrame BurstAt(double t)
    {
        // Vertical speed in ft/min. For example, at t = 69.5 it is -700 + 550 × 0.5 = -425.
        double vs = t < 69 ? -700 : t < 70 ? Lerp(-700, -150, t - 69) :
                    t < 71 ? -150 : t < 71.8 ? Lerp(-150, 0, (t - 71) / 0.8) : 0;
        // Dividing by BurstHz (60) turns ft/min into ft/s, so height is seconds left times descent
        // rate. At t = 70.5 that is 0.5 × 2.5 = 1.25 ft, and both branches give about 9.58 ft at t
        // = 69, so the profile has no jump.
        double alt = t >= 71 ? 0 : t >= 70 ? (71 - t) * 150.0 / BurstHz :
                     t >= 69 ? 2.5 + (70 - t) * ((Lerp(-700, -150, t - 69) + -150) / -2.0) / BurstHz :
                     2.5 + (-700 + -150) / -2.0 / BurstHz + (69 - t) * 700.0 / BurstHz;
        return new BurstFrame
        {
            AltitudeAglFt = alt, VerticalSpeedFpm = vs,
            GForce = t is >= 71 and < 71.3 ? 1.12 : 1, PitchDeg = t < 71 ? 3.4 : Lerp(3.4, 0.5, (t - 71) / 4),
            BankDeg = 0.6, IasKt = t < 71 ? 141 : Lerp(141, 60, (t - 71) / 9),
            OnGround = t >= 71, SimTimeSec = t,
        };
    }

    public SimFrame FrameAt(double t)
    {
        // Fraction of the route flown: 0.004 by the end of taxi, 0.99 at t = 64, then 1 at t = 84.
        // At t = 38.5, f = 0.004 + 0.986 × 0.5 = 0.497.
        double f = t < 13 ? 0.004 * (t / 13.0) : t < 64 ? 0.004 + 0.986 * ((t - 13.0) / 51.0) : 0.99 + 0.01 * Math.Clamp((t - 64.0) / 20.0, 0, 1);
        double lat = Lerp(55.97, 59.8, f), lon = Lerp(37.41, 30.26, f);
        // Fuel falls linearly, for example 4800 kg at t = 42.
        double fuel = Lerp(5000, 4600, t / 84.0);

        double alt, agl, ias, gs, vs, pitch, bank, g = 1.0;
        bool onGround; bool gear; double flaps = 0; double spoil = 0; bool spoilArmed = false;
        bool nav = true, beacon = true, taxi = false, landing = false, strobe = false;

        // Every branch must set each unassigned local for C# definite assignment. Departure ground
        // altitude is 600 ft, arrival is 200 ft. The takeoff pitch ramp clamps to 0 until t = 11.
        if (t < 8) { onGround = true; agl = 0; alt = 600; ias = 0; gs = Lerp(0, 15, t / 8); vs = 0; pitch = 0; bank = 0; gear = true; flaps = 30; taxi = true; }
        else if (t < 13) { onGround = true; agl = 0; alt = 600; ias = Lerp(0, 150, (t - 8) / 5.0); gs = ias; vs = 0; pitch = Lerp(0, 8, (t - 11) / 2.0); bank = 0; gear = true; flaps = 15; landing = true; strobe = true; taxi = true; }
        else if (t < 25) { onGround = false; agl = Lerp(0, 3000, (t - 13) / 12.0); alt = 600 + agl; ias = 180; gs = 200; vs = 2200; pitch = 12; bank = 0; gear = t <= 16; flaps = t > 20 ? 0 : 15; landing = true; strobe = true; }
        else if (t < 40) { onGround = false; alt = Lerp(3600, 24000, (t - 25) / 15.0); agl = alt - 600; ias = 290; gs = 340; vs = 1800; pitch = 8; bank = 0; gear = false; flaps = 0; landing = alt < 10000; strobe = true; }
        else if (t < 52) { onGround = false; alt = 35000; agl = 34400; ias = 280; gs = 460; vs = 0; pitch = 2.5; bank = 0; gear = false; flaps = 0; strobe = true; }   // cruise
        else if (t < 64) { onGround = false; alt = Lerp(35000, 9000, (t - 52) / 12.0); agl = alt - 600; ias = 250; gs = 300; vs = -1800; pitch = -3; bank = 0; gear = false; flaps = 0; landing = alt < 10000; strobe = true; }
        else if (t < 71) { onGround = false; agl = Lerp(3000, 50, (t - 64) / 7.0); alt = agl + 200; ias = Lerp(180, 140, (t - 64) / 7.0); gs = ias; vs = -700; pitch = 2; bank = 0; gear = true; flaps = 100; spoilArmed = true; landing = true; strobe = true; }
        else if (t < 73) { onGround = true; agl = 0; alt = 200; ias = Lerp(140, 110, (t - 71) / 2.0); gs = ias; vs = t < 71.6 ? -150 : 0; pitch = 1; bank = 0; g = t < 71.6 ? 1.38 : 1; gear = true; flaps = 100; spoil = 100; landing = true; strobe = true; }
        else { onGround = true; agl = 0; alt = 200; ias = 0; gs = Lerp(25, 0, (t - 73) / 11.0); vs = 0; pitch = 0; bank = 0; gear = true; flaps = 0; taxi = true; nav = true; }

        // XpdrState follows OnGround, so it changes once at takeoff and once at touchdown.
        int xpdr = onGround ? 5 : 4;

        // TouchdownFpm reads 150 only on the ground from t = 71 on (rollout and taxi-in); before
        // touchdown it is 0.
        return new SimFrame
        {
            Lat = lat, Lon = lon, AltitudeMslFt = alt, AltitudeAglFt = agl, OnGround = onGround,
            FuelKg = fuel, IasKt = ias, GroundSpeedKt = gs, VerticalSpeedFpm = vs,
            HeadingDeg = onGround ? 110 : 293, PitchDeg = pitch, BankDeg = bank, GForce = g,
            GearDown = gear, FlapsPercent = flaps, SpoilersArmed = spoilArmed, SpoilersPercent = spoil,
            GearRetractable = true, NavLight = nav, BeaconLight = beacon, TaxiLight = taxi, LandingLight = landing,
            StrobeLight = strobe, TransponderOn = true, Overspeed = false, Stall = false, EngineRunning = true,
            Paused = false, XpdrState = xpdr, XpdrCode = 2000, AircraftTitle = "Test A320 demo", SimRate = 1,
            EngineCount = 2, Engine1Running = true, Engine2Running = true,
            TouchdownFpm = onGround && alt < 300 && t >= 71 ? 150 : 0,
            TouchdownPitchDeg = t >= 71 ? 1 : 0, TouchdownBankDeg = 0,
        };
    }

    /// <summary>
    /// Stops timer ticks by disposing the timer; no event is raised.
    /// </summary>
    public void Dispose() { _ = CrashDetected; _timer.Dispose(); }
}

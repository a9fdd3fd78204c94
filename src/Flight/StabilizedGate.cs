/*
 * Judges whether an approach is stabilized at two height gates while descending. Feed runs each
 * frame and keeps a window of recent vertical speed, ground speed and absolute bank. It also
 * remembers the previous height so it can spot a downward crossing of 1000 ft, and of 500 ft only
 * after an unstable 1000 ft call. Judge turns the window averages into readings and misses. A
 * go-around phase or Rearm clears the flags, the height and the window, so the next approach is
 * judged afresh.
 */
namespace ValdaTec.Flight;

/// <summary>The readings behind a gate call.</summary>
public sealed record GateReadings(double? SinkFpm, double? BankDeg,
                                  bool GearDown, bool GearFixed, double FlapsPercent,
                                  bool? SpoilersArmed, double? SinkLimitFpm = null);

/// <summary>One stabilization judgment at a gate. <see cref="Final"/> is set
/// at the 500 ft gate, or whenever the approach was stabilized.</summary>
public sealed record GateCall(
    int Seq, int GateFt, IReadOnlyList<GateMiss> Misses, GateReadings Readings)
{
    public bool Stabilized => Misses.Count == 0;
    /// <summary>
    /// An unstable 1000 ft call is not final, because a 500 ft judgment may still follow.
    /// </summary>
    public bool Final => GateFt <= StabilizedGate.VmcGateFt || Stabilized;
}

/// <summary>Stabilized-approach gates at 1000 and 500 ft. 3° path sink limit:
/// VS < 101.27·tan3°·GS, floored at 1000 fpm.</summary>
public sealed class StabilizedGate
{
    public const int ImcGateFt         = 1000;
    public const int VmcGateFt         = 500;
    public const double WindowSec      = 5.0;
    public const double MinWindowSec   = 3.0;
    public const double SinkMaxFpm     = 1000.0;
    public const double BankMaxDeg     = 7.0;
    /// <summary>
    /// tan 3° ≈ 0.0524, giving about 5.31 fpm per knot: 140 kt yields about 743 fpm, so the 1000
    /// fpm floor applies, while 200 kt yields about 1062 fpm.
    /// </summary>
    public static readonly double Glide3DegFpmPerKt =
        101.27 * Math.Tan(Math.PI / 180.0 * 3.0);

    readonly Queue<(double T, double Vs, double Gs, double Bank)> _window = new();
    double? _prevHeight;
    bool _done1000, _unstableAt1000, _done500;
    int _seq;
    public GateCall Last { get; private set; }

    public static double SinkLimitFpm(double gsKt)
        => Math.Max(SinkMaxFpm, Glide3DegFpmPerKt * gsKt);

    public GateCall Feed(double t, Phase phase, double? gateHeightFt,
                         ValdaTec.Sim.SimFrame f, bool? spoilersArmed)
    {
        // Each landing arms once; a go-around re-arms the gates.
        if (phase == Phase.GoAround)
        {
            Rearm();
            return null;
        }

        double h = gateHeightFt ?? double.NaN;
        // Clearing the previous height means a crossing needs two consecutive airborne frames with
        // a height, and the averages restart.
        if (gateHeightFt is null || f.IsRotorcraft || f.OnGround)
        {
            _prevHeight = null;
            _window.Clear();
            return null;
        }

        _window.Enqueue((t, f.VerticalSpeedFpm, f.GroundSpeedKt, Math.Abs(f.BankDeg)));
        // Entries more than 5 s older than the newest are dropped: at t=10, an entry at 4.9 goes
        // and one at 5.0 stays.
        while (_window.Count > 0 && t - _window.Peek().T > WindowSec)
            _window.Dequeue();

        double? prev = _prevHeight;
        _prevHeight = h;
        // The window and height update before this check, so frames outside Approach still feed
        // the averages and can supply prev.
        if (phase != Phase.Approach || prev is null) return null;

        GateCall call = null;
        // A crossing needs prev at or above the gate and h below it: 1003 then 998 fires, but a
        // first airborne frame at 990 never does.
        if (!_done1000 && prev.Value >= ImcGateFt && h < ImcGateFt)
        {
            _done1000 = true;
            call = Judge(ImcGateFt, f, spoilersArmed);
            _unstableAt1000 = !call.Stabilized;
        }
        else if (_unstableAt1000 && !_done500 && prev.Value >= VmcGateFt && h < VmcGateFt)
        {
            // The 500 ft gate judges once, and only after an unstable 1000 ft
            // call.
            _done500 = true;
            call = Judge(VmcGateFt, f, spoilersArmed);
        }

        if (call is not null) Last = call;
        return call;
    }

    /// <summary>A go-around opens the next approach's window: the gate flags,
    /// the previous height and the averaging window all rewind.</summary>
    public void Rearm()
    {
        _done1000 = _unstableAt1000 = _done500 = false;
        _prevHeight = null;
        _window.Clear();
    }

    GateCall Judge(int gateFt, ValdaTec.Sim.SimFrame f, bool? spoilersArmed)
    {
        double? sink = null, bank = null, gsAvg = null;
        // Averages need at least 3 s between the oldest and newest entries; otherwise sink and
        // bank stay null and cannot raise misses.
        if (_window.Count > 0 && _window.Last().T - _window.Peek().T >= MinWindowSec)
        {
            sink = _window.Average(x => x.Vs);
            gsAvg = _window.Average(x => x.Gs);
            bank = _window.Average(x => x.Bank);
        }
        // Fixed gear counts as down; a null GearRetractable leaves the reported gear state.
        var gear    = f.GearDown || f.GearRetractable == false;
        var readings = new GateReadings(sink, bank, gear,
            GearFixed: f.GearRetractable == false, f.FlapsPercent, spoilersArmed,
            SinkLimitFpm: gsAvg is { } g ? SinkLimitFpm(g) : null);
        var misses  = new List<GateMiss>(5);
        if (!readings.GearDown)                misses.Add(GateMiss.Gear);
        if (f.FlapsPercent <= 0)               misses.Add(GateMiss.Flaps);
        if (spoilersArmed == false)            misses.Add(GateMiss.Spoilers);
        // Descent gives negative vertical speed, so -v is the sink rate and a climb never misses.
        if (sink is { } v && readings.SinkLimitFpm is { } limit && -v > limit)
                                               misses.Add(GateMiss.SinkRate);
        if (bank is { } b && b > BankMaxDeg)   misses.Add(GateMiss.Bank);
        return new(++_seq, gateFt, misses, readings);
    }
}

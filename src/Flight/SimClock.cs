/*
 * Accumulates simulated flight time from frame timestamps, scaled by sim rate (capped at 128)
 * while skipping pauses, slew and gaps over 10 s. For example, a 0.5 s step at rate 4 adds 2 s.
 */
using ValdaTec.Sim;
namespace ValdaTec.Flight;
public sealed class SimClock
{
    private const double MaxGapSec = 10.0;
    private const double MaxRate = 128.0;
    private double _seconds;
    private double? _lastT;
    public double Seconds => _seconds;
    /// <summary>
    /// Rounded to whole minutes with a floor of 1, so zero seconds reads as 1.
    /// </summary>
    public int Minutes => Math.Max(1, (int)Math.Round(_seconds / 60.0));
    public void Reset() { _seconds = 0.0; _lastT = null; }
    public void Seed(double seconds) { _seconds = Math.Max(0, seconds); _lastT = null; }
    public void Feed(double tSec, SimFrame f)
    {
        var last = _lastT; _lastT = tSec;
        if (last is not double t0) return;
        double dt = tSec - t0;
        if (dt <= 0 || dt > MaxGapSec) return;
        if (f.Paused || f.Slew) return;
        double rate = f.SimRate > 0 ? Math.Min(f.SimRate, MaxRate) : 1.0;
        _seconds += dt * rate;
    }
}

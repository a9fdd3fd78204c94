/*
 * Estimates the terrain slope along the first seconds of a landing roll. Frames are wrapped in
 * RollSample and fed to a meter created with the touchdown time. For each usable ground sample in
 * a 14 s window, the meter records distance from the first such sample and terrain elevation.
 * Resolve then fits a least-squares line and either publishes a RunwaySlope or leaves a Reason.
 * Resolution happens once: at window end, 20 s after touchdown, when the aircraft slows below 5
 * kt, or through an outside call to Resolve.
 */
namespace ValdaTec.Flight;

public readonly record struct RollSample(
    double T, double Lat, double Lon, double AltMslFt, double AglFt, double GsKt, bool OnGround)
{
    public static RollSample From(double t, Sim.SimFrame f) =>
        new(t, f.Lat, f.Lon, f.AltitudeMslFt, f.AltitudeAglFt, f.GroundSpeedKt, f.OnGround);
}

/// <summary>
/// Slope is metres of rise per metre of roll, measured away from the first sample.
/// </summary>
public sealed record RunwaySlope(double Slope, double RollM, int Samples, double SpanSec)
{
    private const double KtToFtPerMin = 101.2686;
    /// <summary>
    /// E.g. slope 0.01 at 100 kt gives about 101 fpm of terrain change.
    /// </summary>
    public double TerrainFpm(double gsKt) => Slope * gsKt * KtToFtPerMin;
}

/// Угловой коэффициент рельефа под почвой по первым секундам пробега.
public sealed class RunwaySlopeMeter
{
    public const double WindowSec = 14.0;
    public const double TimeoutSec = 20.0;
    public const double MinRollM = 150.0;
    public const int MinSamples = 8;
    public const double MaxSlope = 0.04;
    public const double StoppedKt = 5.0;

    private readonly double _touchdownT;
    private double? _t0;
    private double _lastT;
    private double _lat0, _lon0;
    private readonly List<(double s, double z)> _pts = new();

    public RunwaySlopeMeter(double touchdownT) => _touchdownT = touchdownT;

    public bool Resolved { get; private set; }
    public RunwaySlope? Result { get; private set; }
    public string? Reason { get; private set; }
    public double FirstGsKt { get; private set; }

    public void Feed(RollSample s)
    {
        if (Resolved) return;

        if (s.OnGround && s.T >= _touchdownT && IsFinite(s))
        {
            if (_t0 is null) { _t0 = s.T; _lat0 = s.Lat; _lon0 = s.Lon; FirstGsKt = s.GsKt; }
            if (s.T <= _t0 + WindowSec)
            {
                // Distance is great-circle from the first sample, so it grows along the roll.
                // Terrain height is MSL minus AGL, in feet.
                _pts.Add((Geo.DistanceKm(_lat0, _lon0, s.Lat, s.Lon) * 1000.0, s.AltMslFt - s.AglFt));
                _lastT = s.T;
            }
        }

        // Stopping needs a sample later than the first, so a slow first frame cannot end the
        // measurement.
        bool stopped = _t0 is double t0 && s.T > t0 && s.OnGround && s.GsKt < StoppedKt;
        if (_t0 is double left && s.T >= left + WindowSec || s.T >= _touchdownT + TimeoutSec || stopped)
            Resolve();
    }

    public void Resolve()
    {
        if (Resolved) return;
        Resolved = true;

        // Fewer than 8 points, or under 150 m of roll, leave only a Reason and no Result.
        if (_pts.Count < MinSamples)
        { Reason = $"на колёсах всего {_pts.Count} кадров (нужно {MinSamples})"; return; }

        double runS = 0;
        foreach (var p in _pts) runS = Math.Max(runS, p.s);
        if (runS < MinRollM)
        { Reason = $"пробег {Math.Round(runS)} м (нужно {MinRollM})"; return; }

        double meanS = 0, meanZ = 0;
        foreach (var p in _pts) { meanS += p.s; meanZ += p.z; }
        meanS /= _pts.Count; meanZ /= _pts.Count;

        double num = 0, den = 0;
        foreach (var p in _pts) { num += (p.s - meanS) * (p.z - meanZ); den += (p.s - meanS) * (p.s - meanS); }
        // The regression slope is in feet per metre, and multiplying by 0.3048 gives a ratio. For
        // example, 10 ft over 100 m gives 0.1 × 0.3048 ≈ 0.030, inside the 0.04 cap. den is 0 when
        // every distance is equal, which gives NaN.
        double slope = den > 0 ? (num / den) * 0.3048 : double.NaN;

        if (!double.IsFinite(slope) || Math.Abs(slope) > MaxSlope)
        { Reason = $"уклон {(double.IsFinite(slope) ? $"{slope * 100:0.0} %" : "не считается")} — " +
                   $"неправдоподобно для полосы (потолок {MaxSlope * 100:0} %)"; return; }

        // SpanSec runs from the first to the last sample kept in the window.
        Result = new RunwaySlope(slope, runS, _pts.Count, _lastT - (_t0 ?? _lastT));
    }

    private static bool IsFinite(RollSample s) =>
        double.IsFinite(s.Lat) && double.IsFinite(s.Lon) && double.IsFinite(s.AltMslFt) && double.IsFinite(s.AglFt);
}

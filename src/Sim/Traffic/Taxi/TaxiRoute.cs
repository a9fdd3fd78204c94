namespace ValdaTec.Sim.Traffic.Taxi;

public readonly record struct TaxiAircraft(double? WingspanM, bool Light);

/// <summary>
/// A pathfound taxi route as a timeline: cumulative seconds, geodetic position, heading and
/// ground speed per point, with stops as segments at zero speed.
/// </summary>
public sealed class TaxiRoute
{
    private readonly double[] _t, _lat, _lon, _hdg, _kt;
    private readonly double _altFt;

    internal TaxiRoute(double[] t, double[] lat, double[] lon, double[] hdg, double[] kt, double lengthM, double altFt,
                       double? holdShortSec = null)
    {
        _t = t;
        _lat = lat;
        _lon = lon;
        _hdg = hdg;
        _kt = kt;
        _altFt = altFt;
        LengthM = lengthM;
        DurationSec = t.Length == 0 ? 0 : t[^1];
        HoldShortSec = holdShortSec;
    }

    /// <summary>Total traversal time in seconds.</summary>
    public double DurationSec { get; }

    /// <summary>Route length in metres.</summary>
    public double LengthM { get; }

    /// <summary>Traversal time (s) at which the final hold-short stop begins.</summary>
    internal double? HoldShortSec { get; }

    /// <summary>Interpolated pose at <paramref name="sec"/>; within a segment the speed changes uniformly between its end points.</summary>
    public TrafficPose PoseAt(double sec)
    {
        var n = _t.Length;
        if (n == 0) return default;
        // The negated test also sends NaN and negative times to the start pose.
        if (!(sec > 0)) return Pose(0, 0, 0);
        if (sec >= _t[n - 1]) return Pose(n - 1, n - 1, 0);
        var i = Array.BinarySearch(_t, sec);
        if (i >= 0) return Pose(i, i, 0);
        i = ~i;
        var j = i - 1;
        var dt = _t[i] - _t[j];
        var within = sec - _t[j];
        var ktA = _kt[j];
        var ktB = _kt[i];
        // If both end speeds are zero (a stop segment), the position stays at point j. Arc and
        // along are 0 there.
        var f = ktA + ktB > 1e-9
            ? (Accel: (ktB - ktA) / dt, V0: ktA, Arc: (ktA + ktB) / 2 * dt) // uniform acceleration across the timestamp segment
            : (Accel: 0.0, V0: 0.0, Arc: 0.0);
        // Fraction of distance covered, from s = v0·t + a·t²/2 over the segment arc. For example,
        // 0→10 kt over 4 s reaches 25 % of the distance at 2 s.
        var along = f.Arc > 1e-12 ? (f.V0 * within + f.Accel * within * within / 2) / f.Arc : within / dt;
        return Lerp(j, i, Math.Clamp(along, 0.0, 1.0), ktA + (ktB - ktA) * within / dt);
    }

    private TrafficPose Pose(int a, int b, double f) => Lerp(a, b, f, _kt[a]);

    private TrafficPose Lerp(int a, int b, double f, double kt)
    {
        var lat = _lat[a] + (_lat[b] - _lat[a]) * f;
        var lon = _lon[a] + (_lon[b] - _lon[a]) * f;
        // The shortest signed heading change, in the range [-180, 180). For example, 350→10 gives
        // +20, not −340.
        var d = ((_hdg[b] - _hdg[a]) % 360 + 540) % 360 - 180;
        var h = ((_hdg[a] + d * f) % 360 + 360) % 360;
        return new TrafficPose(lat, lon, _altFt, h, 0, 0, Math.Max(0, kt), true, 0);
    }
}

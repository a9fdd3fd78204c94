/*
 * Flags a frame-to-frame position change larger than the ground speed and sim rate allow. Feed
 * measures each frame against the previous one on a flat-earth approximation. Only the first jump
 * sets Detected, DetectedAt and Reason, while both events fire on every jump. Reset drops the
 * previous frame, so the next frame only becomes the new reference.
 */
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>Detects position jumps too large for the ground speed and sim rate.</summary>
public sealed class TeleportWatch
{
    /// <summary>
    /// A jump must exceed five times the expected travel.
    /// </summary>
    private const double SpeedFactor = 5d;
    private const double MinJumpM = 3000;
    private const double MaxGapSec = 30;
    /// <summary>
    /// A gap over MaxGapSec needs a jump above 50 km instead of 3 km.
    /// </summary>
    private const double MinGapJumpM = 50000;
    private const double MetersPerDegLat = 111132.0;

    private double? _prevT, _prevLat, _prevLon;
    private double _prevRate = 1, _prevGs;


    public bool Detected { get; private set; }
    public double? DetectedAt { get; private set; }
    public string? Reason { get; private set; }

    /// <summary>Raised on every jump with its time and distance.</summary>
    public event Action<double, double>? Jumped;  // (tSec, jumpKm)

    /// <summary>Raised on every jump with the previous frame's time and a reason.</summary>
    public event Action<double, string>? Moved;  // (tSec, reason)

    public void Reset() { _prevT = _prevLat = _prevLon = null; _prevRate = 1; _prevGs = 0; }

    public void Feed(double tSec, SimFrame f)
    {
        var lat = f.Lat;
        var lon = f.Lon;
        // A frame at exactly 0,0 is skipped and never stored as the reference.
        if (lat == 0 && lon == 0) return;  // no fix yet

        if (_prevT is double pt && _prevLat is double plat && _prevLon is double plon)
        {
            var dt = tSec - pt;
            if (dt > 0)
            {
                var northM = (lat - plat) * MetersPerDegLat;
                var eastM = GeoMath.DeltaLonDeg(lon, plon) * MetersPerDegLat * Math.Cos(lat * Math.PI / 180.0);
                var distM = Math.Sqrt(northM * northM + eastM * eastM);
                // The higher speed and rate of the two frames are used, so speeding up between
                // frames is not read as a jump. At 250 kt over 1 s at rate 1, about 129 m is
                // expected, so 643 m would pass the speed test but 3000 m still governs.
                var gs = Math.Max(Math.Max(f.GroundSpeedKt, _prevGs), 0);
                var rate = Math.Max(1.0, Math.Max(f.SimRate, _prevRate));
                var expectedM = Math.Max(gs * 0.514444 * dt * rate, 1);
                if (distM > expectedM * SpeedFactor
                    && distM > (dt <= MaxGapSec ? MinJumpM : MinGapJumpM))
                {
                    Moved?.Invoke(pt, $"скачок {Math.Round(distM / 1000, 1)} км за {Math.Round(dt, 1)} с "
                        + $"при путевой {Math.Round(gs)} узлов");
                    if (!Detected)
                    {
                        Detected = true;
                        DetectedAt = tSec;
                        Reason = $"скачок {Math.Round(distM / 1000, 1)} км за {Math.Round(dt, 1)} с "
                            + $"при путевой {Math.Round(gs)} узлов";
                    }
                    Jumped?.Invoke(tSec, distM / 1000);
                }
            }
        }
        // A frame with dt ≤ 0 still becomes the reference.
        _prevT = tSec;
        _prevRate = f.SimRate;
        _prevGs = f.GroundSpeedKt;
        _prevLat = lat;
        _prevLon = lon;
    }
}

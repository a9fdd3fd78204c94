using System;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>
/// Коридор вдоль полосы вылета: ось — от точки разбега к точке отрыва, по 45 м от оси, длина — от 600 м
/// за началом разбега до 4,5 км вперёд от точки отрыва. Коридор зажигается в кадре отрыва и не гаснет.
/// </summary>
public sealed class DepartureRunwayCorridor
{
    internal const double HalfWidthM = 45;
    internal const double BehindRollM = 600;
    internal const double AheadLiftoffM = 4500;
    internal const double MinAxisM = 300;
    private const double MetersPerDegLat = 111_132;
    private double? _rollLat, _rollLon;
    private double _offLat, _offLon, _axisE, _axisN, _rollAlong;
    public bool Known { get; private set; }
    public string? Note { get; private set; }

    /// <summary>Пока коридор не зажжён, запоминается точка разбега: первый наземный кадр, затем — кадры,
    /// где путевая скорость не выше этого порога (кт).</summary>
    internal const double RollAnchorGsKt = 30;

    public void NoteRoll(SimFrame f)
    {
        // Only ground frames with a real position count, and once the corridor is known the anchor
        // is frozen.
        if (Known || !f.OnGround || !HasPosition(f)) return;
        // Выше порога точка разбега уже не сдвигается.
        if (_rollLat != null && f.GroundSpeedKt > RollAnchorGsKt) return;
        // The anchor keeps moving with slow ground frames (taxi, line-up) and stays on the last
        // one before the roll passes 30 kt.
        _rollLat = f.Lat; _rollLon = f.Lon;
    }

    /// <summary>Забывает точку разбега, пока коридор не зажжён.</summary>
    public void ForgetRoll()
    {
        if (!Known) { _rollLat = null; _rollLon = null; }
    }

    public bool Liftoff(SimFrame f)
    {
        if (Known) return true;
        // On failure Known stays false, so a later Liftoff call can still succeed with a new
        // anchor.
        if (_rollLat is not { } rl || _rollLon is not { } rn || !HasPosition(f)) { Note = "разбега с координатами не видел"; return false; }
        (_offLat, _offLon) = (f.Lat, f.Lon);
        var (east, north) = Offset(rl, rn);
        var len = Math.Sqrt(east * east + north * north);
        // A roll shorter than 300 m gives too unreliable a heading for the axis, so no corridor is
        // built.
        if (len < MinAxisM) { Note = $"разбег {len:F0} м, короче {MinAxisM:F0} м"; return false; }
        // The unit axis points from the roll anchor toward liftoff; the anchor sits at along =
        // −len. Example: a 1,500 m roll keeps points with along from −2,100 m to +4,500 m.
        _axisE = -east / len; _axisN = -north / len; _rollAlong = -len;
        Known = true;
        Note = $"ось по разбегу {len:F0} м";
        return true;
    }

    public bool Contains(double lat, double lon)
    {
        if (!Known || (lat == 0 && lon == 0)) return false;
        var (east, north) = Offset(lat, lon);
        var along = east * _axisE + north * _axisN;
        // The cross product gives the perpendicular distance from the axis, which must be within
        // 45 m on either side.
        return Math.Abs(east * _axisN - north * _axisE) <= HalfWidthM
            && along >= _rollAlong - BehindRollM && along <= AheadLiftoffM;
    }

    private (double east, double north) Offset(double lat, double lon)
    {
        // Flat local projection around the liftoff point: latitude degrees at about 111 km,
        // longitude shrunk by cos(lat); adequate over a few kilometres.
        var north = (lat - _offLat) * MetersPerDegLat;
        var east = GeoMath.DeltaLonDeg(lon, _offLon) * MetersPerDegLat * Math.Cos(_offLat * Math.PI / 180);
        return (east, north);
    }

    private static bool HasPosition(SimFrame f) => (f.Lat != 0 || f.Lon != 0) && double.IsFinite(f.Lat) && double.IsFinite(f.Lon);
}

/*
 * Decides when an aircraft has left the runway after a touchdown, from on-ground frames fed in
 * time order. Touchdown or Reset clears all state. Feed then turns each position into east/north
 * metres from the touchdown point, fixes a runway axis from the direction travelled, and keeps
 * refining it while the roll is fast and straight. It marks the runway vacated by lateral offset
 * from that axis, by a held off-axis track, or by a time cap. Once vacated, Feed ignores frames
 * until the next Touchdown or Reset.
 */
using ValdaTec.Sim;
namespace ValdaTec.Flight;
public sealed class RunwayExitTracker
{
    public bool Vacated { get; private set; }
    public double? VacatedAt { get; private set; }
    public string? VacatedReason { get; private set; }
    public string? VacatedKind { get; private set; }
    public double VacatedLateralM { get; private set; }
    /// <summary>A touchdown was noted and no liftoff has reset it since.</summary>
    public bool HasTouchdown => _tdT is not null;
    private const double LateralExitM = 60.0;
    private const double HeadingExitDeg = 40.0;
    private const double HeadingHoldSec = 5.0;
    private const double HeadingSegmentM = 20.0;
    private const double HeadingConfirmCrossM = 30.0;
    /// <summary>
    /// The axis is not fixed until the aircraft is 150 m from touchdown or 8 s have passed, so its
    /// direction does not come from the first few metres.
    /// </summary>
    private const double AxisFixM = 150;
    private const double AxisFixSec = 8.0;
    private const double AxisRefineM = 2000;
    private const double AxisRefineMinGsKt = 40.0;
    private const double AxisRefineMaxDevDeg = 20.0;
    private const double HardCapSec = 300.0;
    /// <summary>
    /// Null means no touchdown, and Feed does nothing then.
    /// </summary>
    private double? _tdT;
    private double _tdLat;
    private double _tdLon;
    private double? _axisEast;
    private double? _axisNorth;
    private bool _axisFrozen;
    private double? _offAxisSince;
    private double _segEast;
    private double _segNorth;
    /// <summary>
    /// Deviation in degrees, 0 to 90, of the last 20 m travel segment from the axis; it also gates
    /// axis refinement.
    /// </summary>
    private double _lastDeviation;
    private const double MetersPerDegLat = 111132.0;
    public void Touchdown(double tSec, double lat, double lon)
    {
        _tdT = tSec; _tdLat = lat; _tdLon = lon;
        _axisEast = null; _axisNorth = null; _axisFrozen = false; _offAxisSince = null; _lastDeviation = 0.0;
        Vacated = false; VacatedAt = null; VacatedReason = null; VacatedKind = null; VacatedLateralM = 0.0;
    }
    public void Reset()
    {
        _tdT = null; _axisEast = null; _axisNorth = null; _axisFrozen = false; _offAxisSince = null; _lastDeviation = 0.0;
        Vacated = false; VacatedAt = null; VacatedReason = null; VacatedKind = null; VacatedLateralM = 0.0;
    }
    public void Feed(double tSec, SimFrame f)
    {
        if (Vacated || _tdT is null || !f.OnGround) return;
        double cosLat = Math.Cos(_tdLat * Math.PI / 180.0);
        // Flat-earth projection scaled by cos(latitude). For example, at 60° latitude cosLat is
        // 0.5, so 0.001° of longitude is about 55.6 m east.
        double E = GeoMath.DeltaLonDeg(f.Lon, _tdLon) * MetersPerDegLat * cosLat;
        double N = (f.Lat - _tdLat) * MetersPerDegLat;
        double D = Math.Sqrt(E * E + N * N);
        // The cap fires 300 s after touchdown if no other test has; the reported offset is 0 when
        // no axis has been fixed yet.
        if (tSec - _tdT.Value >= HardCapSec) { MarkVacated(tSec, "истекли 5 минут на полосе", "cap", _axisEast is double ce && _axisNorth is double cn ? Math.Abs(E * cn - N * ce) : 0.0); return; }
        // Before an axis exists, the first frame past the 150 m / 8 s gate and at least 1 m out
        // sets the axis to the unit vector toward that position, and starts the first heading
        // segment there.
        if (_axisEast is null || _axisNorth is null) { if (D < AxisFixM && tSec - _tdT.Value < AxisFixSec) return; if (D < 1.0) return; _axisEast = E / D; _axisNorth = N / D; _segEast = E; _segNorth = N; _lastDeviation = 0.0; return; }
        bool axisMoved = false;
        if (!_axisFrozen)
        {
            // While refining, the axis is re-aimed at the current position. A frame beyond 2000 m,
            // below 40 kt or with deviation above 20° freezes it until the next Touchdown or
            // Reset.
            if (D >= 1.0 && D <= AxisRefineM && f.GroundSpeedKt >= AxisRefineMinGsKt && _lastDeviation <= AxisRefineMaxDevDeg) { _axisEast = E / D; _axisNorth = N / D; axisMoved = true; }
            else _axisFrozen = true;
        }
        double ae = _axisEast.Value, an = _axisNorth.Value;
        // The cross product with the unit axis is the perpendicular distance from the axis line
        // through touchdown. For example, E=100, N=0 with axis (0,1) gives 100 m, which is above
        // 60 m and so counts as a lateral exit.
        double lateralM = Math.Abs(E * an - N * ae);
        // A frame that just re-aimed the axis has zero offset by construction, so the lateral test
        // only runs when the axis stayed put.
        if (!axisMoved && lateralM > LateralExitM) { MarkVacated(tSec, $"смещение {lateralM:F0} м от оси", "lateral", lateralM); return; }
        if (f.GroundSpeedKt > 3.0)
        {
            double dE = E - _segEast, dN = N - _segNorth, segLen = Math.Sqrt(dE * dE + dN * dN);
            if (segLen >= HeadingSegmentM)
            {
                double dot = (dE * ae + dN * an) / segLen;
                double dev = Math.Acos(Math.Clamp(dot, -1.0, 1.0)) * 180.0 / Math.PI;
                // Folding angles past 90° makes travel back along the runway count as aligned.
                if (dev > 90.0) dev = 180.0 - dev;
                _lastDeviation = dev;
                _segEast = E; _segNorth = N;
            }
        }
        // The off-axis track must last 5 s with at least 30 m offset. Any processed frame failing
        // either condition restarts the timer.
        if (_lastDeviation > HeadingExitDeg && lateralM >= HeadingConfirmCrossM)
        {
            _offAxisSince ??= tSec;
            if (tSec - _offAxisSince.Value >= HeadingHoldSec) MarkVacated(tSec, $"курс движения {_lastDeviation:F0}° от оси, смещение {lateralM:F0} м", "heading", lateralM);
            return;
        }
        _offAxisSince = null;
    }
    private void MarkVacated(double tSec, string reason, string kind, double lateralM)
    {
        Vacated = true; VacatedAt = tSec; VacatedReason = reason; VacatedKind = kind; VacatedLateralM = lateralM;
    }
}

/*
 * Turns a go-around into a flyable trajectory: positions are worked out as nautical miles along
 * the runway course from the threshold and to the right of the centreline, then projected to
 * latitude and longitude. TryCreate rejects starts that are out of range. The constructor fixes
 * every leg length, leg duration and lookup table once. PoseAt then maps elapsed time onto
 * climb-out with centreline capture, a 180 degree turn, downwind, a second 180 degree turn and
 * final. Ground speed eases from the start speed up to pattern speed and back down to the start
 * speed on final. The static TurnOffsets table is shared by all instances.
 */
namespace ValdaTec.Sim.Traffic;

/// Go-around geometry. The aircraft climbs back onto the runway course up to pattern altitude, turns onto
/// downwind, turns again onto final and descends on a 3 degree path to 50 ft above the threshold.
public sealed class MissedApproachPath
{
    public const double ThresholdAglFt = 50.0;
    private const double Rad = Math.PI / 180.0;
    private const double EarthRadiusNm = 3440.065;
    private const double FeetPerNm = 6076.115;
    private const double KnotsToMps = 0.514444;
    private const double Gravity = 9.80665;
    private const double MaxBankDeg = 22.0;
    /// <summary>
    /// Fraction of each turn spent rolling in, and again rolling out; TurnAngle's 0.84 end point
    /// equals 1 - TurnRamp.
    /// </summary>
    private const double TurnRamp = 0.16;
    /// <summary>
    /// Along the first 0.55 nm of final the path blends from level pattern altitude into the glide
    /// path instead of pitching down at once.
    /// </summary>
    private const double FinalCaptureNm = 0.55;
    private const double CaptureFadeSec = 5.0;
    /// <summary>
    /// Resolution of both lookup tables, which hold Steps + 1 points.
    /// </summary>
    private const int Steps = 128;

    private readonly TrafficPose _start;
    private readonly double _thresholdLat, _thresholdLon, _runwayHeadingDeg, _runwayElevationFt,
        _startAlongNm, _startRightNm, _startSlope, _captureAlongNm, _alignmentNm, _captureSec,
        _climbSec, _patternSpeedKt, _patternAglFt, _turnSec, _turnDistanceNm, _downwindSec,
        _finalNm, _finalSec;
    /// <summary>
    /// Cumulative arc length in nm of the capture curve at Steps + 1 evenly spaced along fractions;
    /// entry 0 stays 0.
    /// </summary>
    private readonly double[] _captureDistances;
    /// <summary>
    /// +1 for right turns and -1 for left; multiplies lateral offsets, headings and bank.
    /// </summary>
    private readonly int _turnSign;

    /// <summary>
    /// About 318 ft of height per nm for a 3 degree path.
    /// </summary>
    private static readonly double GlideFtPerNm = Math.Tan(3.0 * Rad) * FeetPerNm;
    /// <summary>
    /// Ground track of a 180 degree turn flown at unit distance, with X forward along the entry
    /// heading and Y to the turn side.
    /// </summary>
    private static readonly (double X, double Y)[] TurnOffsets = BuildTurnOffsets();

    public double DurationSec => FinalStartSec + _finalSec;
    /// Seconds from the start of the path until the final leg begins.
    public double FinalStartSec => _captureSec + 2.0 * _turnSec + _downwindSec;

    public static MissedApproachPath? TryCreate(
        TrafficPose start, double thresholdLat, double thresholdLon,
        double runwayHeadingDeg, double runwayElevationFt, bool rightTurns = true)
    {
        // Non-finite inputs, latitudes at 88 degrees or beyond, ground contact, a negative AGL or
        // ground speeds outside 45 to 260 kt give null.
        if (!IsCoordinate(thresholdLat, thresholdLon) || !IsCoordinate(start.Lat, start.Lon)
            || !double.IsFinite(runwayHeadingDeg) || !double.IsFinite(runwayElevationFt)
            || !double.IsFinite(start.HeadingDeg) || !double.IsFinite(start.AltFt)
            || !double.IsFinite(start.BankDeg) || !double.IsFinite(start.PitchDeg)
            || !double.IsFinite(start.GsKt)
            || start.AglFt is double startAgl && (!double.IsFinite(startAgl) || startAgl < 0.0)
            || start.OnGround
            || start.GsKt is < 45.0 or > 260.0)
            return null;
        double aglFt = start.AltFt - runwayElevationFt;
        double heading = TrafficPlanner.AngleDiff(runwayHeadingDeg, start.HeadingDeg);
        var (along, right) = ToRunway(start.Lat, start.Lon, thresholdLat, thresholdLon, runwayHeadingDeg);
        // The start must be 0 to 3000 ft above the field, within 32 degrees of the runway course,
        // 9 nm before to 3 nm past the threshold, and within 0.65 nm of the centreline.
        if (aglFt is < 0.0 or > 3000.0 || Math.Abs(heading) > 32.0
            || along is < -9.0 or > 3.0 || Math.Abs(right) > 0.65) return null;
        return new MissedApproachPath(
            start, thresholdLat, thresholdLon, runwayHeadingDeg, runwayElevationFt,
            along, right, Math.Tan(heading * Rad), rightTurns ? 1 : -1);
    }

    private MissedApproachPath(
        TrafficPose start, double thresholdLat, double thresholdLon, double runwayHeadingDeg,
        double runwayElevationFt, double along, double right, double startSlope, int turnSign)
    {
        _start = start;
        _thresholdLat = thresholdLat;
        _thresholdLon = thresholdLon;
        _runwayHeadingDeg = runwayHeadingDeg;
        _runwayElevationFt = runwayElevationFt;
        _startAlongNm = along;
        _startRightNm = right;
        _startSlope = startSlope;
        _turnSign = turnSign;
        double aglFt = start.AltFt - runwayElevationFt;
        // At least 1500 ft, and always 300 ft above the start: 800 ft gives 1500 ft, while 1400 ft
        // gives 1700 ft.
        _patternAglFt = Math.Max(1500.0, aglFt + 300.0);
        // 90 s per 1500 ft gained, with a 25 s floor; climbing from 800 to 1500 ft takes 42 s.
        _climbSec = Math.Max(25.0, (_patternAglFt - aglFt) * 90.0 / 1500.0);
        _patternSpeedKt = Math.Clamp(start.GsKt + 15.0, 65.0, 245.0);
        double meanGroundSpeed = (start.GsKt + _patternSpeedKt) / 2.0;
        // The capture runs at least 1 nm, reaches at least 2.5 nm past the threshold and covers
        // the climb. Starting 2 nm short gives 4.5 nm, more than the 1.72 nm flown at 147.5 kt
        // over 42 s.
        _captureAlongNm = Math.Max(Math.Max(1.0, 2.5 - along),
            meanGroundSpeed * _climbSec / 3600.0);
        // Capped at the capture length, so the curve is on the centreline before the first turn.
        _alignmentNm = Math.Min(_captureAlongNm,
            Math.Max(0.9, Math.Abs(right) * 3.0 + Math.Abs(startSlope) * 1.3));
        _captureDistances = BuildCaptureDistances();
        // SpeedAndDistance at full duration covers exactly mean speed times duration, so climb-out
        // reaches the end of the arc just as this time runs out.
        _captureSec = _captureDistances[^1] * 3600.0 / meanGroundSpeed;
        // Rate of a coordinated turn, in radians per second, at maximum bank: g tan(bank) / v.
        double turnRate = Gravity * Math.Tan(MaxBankDeg * Rad) / (_patternSpeedKt * KnotsToMps);
        // Dividing by 0.84 makes the full-bank middle of TurnAngle turn at exactly turnRate; the
        // roll-in and roll-out are slower.
        _turnSec = Math.PI / (turnRate * 0.84);
        _turnDistanceNm = _patternSpeedKt * _turnSec / 3600.0;
        // The extra 0.275 nm makes up for the capture segment, which loses only half the height
        // that a 3 degree path would lose over 0.55 nm.
        _finalNm = (_patternAglFt - ThresholdAglFt) / GlideFtPerNm + 0.275;
        // Each turn ends at the along position where it began, so downwind runs from the upwind
        // turn point back to the start of final.
        _downwindSec = (UpwindAlongNm + _finalNm) * 3600.0 / _patternSpeedKt;
        // Final eases from pattern speed back to the start ground speed, so its mean speed sets
        // the time.
        _finalSec = _finalNm * 3600.0 / meanGroundSpeed;
    }

    private double UpwindAlongNm => _startAlongNm + _captureAlongNm;

    public TrafficPose PoseAt(double elapsedSec)
    {
        // NaN or non-positive times return the start pose unchanged.
        if (double.IsNaN(elapsedSec) || elapsedSec <= 0.0)
            return _start;
        if (elapsedSec >= DurationSec)
            return Final(_finalSec);
        if (elapsedSec < _captureSec)
            return ClimbOut(elapsedSec);
        double t = elapsedSec - _captureSec;
        if (t < _turnSec)
            return Turn(t, false);
        t -= _turnSec;
        if (t < _downwindSec)
        {
            double along = UpwindAlongNm - _patternSpeedKt * t / 3600.0;
            return Pose(along, _turnSign * TurnWidthNm, 180.0, _patternAglFt, _patternSpeedKt);
        }
        t -= _downwindSec;
        return t < _turnSec ? Turn(t, true) : Final(Math.Min(_finalSec, t - _turnSec));
    }

    private TrafficPose ClimbOut(double t)
    {
        var (speed, travelledNm) = SpeedAndDistance(t, _captureSec, _start.GsKt, _patternSpeedKt);
        // Inverts arc length to an along fraction. A miss gives the first larger entry, and the
        // clamp keeps an interpolation pair even when rounding pushes travelledNm past the last
        // entry.
        int index = Array.BinarySearch(_captureDistances, travelledNm);
        double f;
        if (index >= 0)
            f = index / (double)Steps;
        else
        {
            index = Math.Clamp(~index, 1, Steps);
            double r = (travelledNm - _captureDistances[index - 1])
                / (_captureDistances[index] - _captureDistances[index - 1]);
            f = (index - 1 + r) / (double)Steps;
        }
        var (right, dRight, curvature) = CaptureAt(f);
        double along = _startAlongNm + _captureAlongNm * f;
        // Altitude eases over _climbSec, which can be shorter than the capture; after that the
        // aircraft holds pattern altitude.
        double fraction = Math.Min(1.0, t / _climbSec);
        double startAgl = _start.AltFt - _runwayElevationFt;
        double altitudeAglFt = Lerp(startAgl, _patternAglFt, Ease(fraction));
        double verticalFeet = (_patternAglFt - startAgl) * EaseSlope(fraction) / _climbSec;
        double pitch = Math.Atan2(verticalFeet, speed * FeetPerNm / 3600.0) / Rad;
        // Coordinated-turn bank for the path's curvature: tan(bank) = v²κ/g, where κ per nm
        // becomes κ per metre after dividing by 1852.
        double bank = Math.Clamp(
            Math.Atan(speed * KnotsToMps * speed * KnotsToMps * curvature
                / (Gravity * 1852.0)) / Rad, -MaxBankDeg, MaxBankDeg);
        // Pitch and bank blend from the start attitude over the first 5 s. Bank fades to zero over
        // the last 5 s, matching the wings-level entry of the turn.
        double fromLevelOff = Ease(Math.Min(1.0, t / CaptureFadeSec));
        double toClimbOut = Ease(Math.Min(1.0, (_captureSec - t) / CaptureFadeSec));
        var pose = Pose(along, right, Math.Atan(dRight) / Rad, altitudeAglFt, speed,
            Lerp(_start.PitchDeg, pitch, fromLevelOff),
            Lerp(_start.BankDeg, bank, fromLevelOff) * toClimbOut);
        if (_start.AglFt is not double aglFt) return pose;
        // A reported AGL keeps its offset from runway-relative height at first, then blends to
        // runway-relative height over 5 s.
        return pose with { AglFt = Lerp(aglFt + altitudeAglFt - startAgl, altitudeAglFt, fromLevelOff) };
    }

    private double TurnWidthNm => TurnOffsets[^1].Y * _turnDistanceNm;

    private TrafficPose Turn(double t, bool returnToFinal)
    {
        double f = Math.Clamp(t / _turnSec, 0.0, 1.0);
        double angle = TurnAngle(f);
        // Capped so that i + 1 stays in the table at f = 1.
        int i = Math.Min(Steps - 1, (int)(f * Steps));
        var (ax, ay) = TurnOffsets[i];
        var (bx, by) = TurnOffsets[i + 1];
        double u = f * Steps - i;
        double along = Lerp(ax, bx, u) * _turnDistanceNm;
        double right = Lerp(ay, by, u) * _turnDistanceNm;
        double speedFraction = f < TurnRamp ? Ease(f / TurnRamp)
            : f > 0.84 ? Ease((1.0 - f) / TurnRamp) : 1.0;
        // In a coordinated turn, turn rate goes with tan(bank). Scaling tan by the rate fraction
        // keeps bank in step with the eased turn angle.
        double targetBank = Math.Atan(Math.Tan(MaxBankDeg * Rad) * speedFraction) / Rad * _turnSign;
        if (!returnToFinal)
            return Pose(UpwindAlongNm + along, _turnSign * right, _turnSign * angle / Rad,
                _patternAglFt, _patternSpeedKt, 0.0, targetBank);
        // Mirrored turn from downwind: it ends with zero lateral offset and a heading of 360 times
        // the turn sign, which wraps to the runway course.
        return Pose(-_finalNm - along, _turnSign * (TurnWidthNm - right),
            _turnSign * (180.0 + angle / Rad), _patternAglFt, _patternSpeedKt, 0.0, targetBank);
    }

    private TrafficPose Final(double t)
    {
        var (speed, distance) = SpeedAndDistance(t, _finalSec, _patternSpeedKt, _start.GsKt);
        double along = Math.Max(0.0, _finalNm - distance);
        if (distance >= FinalCaptureNm)
            return Pose(-along, 0.0, 0.0, ThresholdAglFt + along * GlideFtPerNm, speed, -3.0, 0.0);
        double f = distance / FinalCaptureNm;
        // Eased descent: level at distance 0, and it meets the 3 degree path at 0.55 nm with
        // matching height and pitch.
        double altitudeAglFt = _patternAglFt - GlideFtPerNm * FinalCaptureNm * EaseIntegral(f);
        double pitch = -Math.Atan(Math.Tan(3.0 * Rad) * Ease(f)) / Rad;
        return Pose(-along, 0.0, 0.0, altitudeAglFt, speed, pitch);
    }

    private TrafficPose Pose(double alongNm, double rightNm, double headingDelta,
        double altitudeAglFt, double speedKt, double pitch = 0.0, double bank = 0.0)
    {
        double heading = _runwayHeadingDeg * Rad;
        double east = alongNm * Math.Sin(heading) + rightNm * Math.Cos(heading);
        double north = alongNm * Math.Cos(heading) - rightNm * Math.Sin(heading);
        // Flat projection about the threshold, with longitude scaled by cos(latitude); adequate
        // over a few nm.
        double lat = _thresholdLat + north / EarthRadiusNm / Rad;
        double lon = _thresholdLon + east / (EarthRadiusNm * Math.Cos(_thresholdLat * Rad)) / Rad;
        // NormalizeLongitude wraps the heading to [-180, 180), and the next line shifts it into
        // [0, 360).
        double hdg = NormalizeLongitude(_runwayHeadingDeg + headingDelta);
        if (hdg < 0) hdg += 360.0;
        return new TrafficPose(lat, NormalizeLongitude(lon),
            _runwayElevationFt + altitudeAglFt, hdg, pitch, bank, speedKt, false, altitudeAglFt);
    }

    private (double Right, double Slope, double Curvature) CaptureAt(double f)
    {
        double u = f * _captureAlongNm / _alignmentNm;
        if (u >= 1.0) return (0.0, 0.0, 0.0);
        double u2 = u * u, u3 = u2 * u, l = 1.0 - u;
        double r0 = _startRightNm, s0 = _startSlope * _alignmentNm;
        // The smoothstep term removes the offset with zero slope and curvature at both ends. The
        // second term starts at the entry slope and ends flat and straight.
        double right = r0 * (1.0 - u3 * (10.0 - 15.0 * u + 6.0 * u2)) + s0 * u * l * l * l * (1.0 + 3.0 * u);
        double dRight = (-r0 * 30.0 * u2 * l * l + s0 * (1.0 - 18.0 * u2 + 32.0 * u3 - 15.0 * u3 * u))
            / _alignmentNm;
        double ddRight = (-r0 * 60.0 * u * l * (1.0 - 2.0 * u)
            + s0 * (-36.0 * u + 96.0 * u2 - 60.0 * u3)) / (_alignmentNm * _alignmentNm);
        // Curvature of a graph: y'' / (1 + y'²)^1.5, in 1/nm.
        return (right, dRight, ddRight / Math.Pow(1.0 + dRight * dRight, 1.5));
    }

    private double[] BuildCaptureDistances()
    {
        var distances = new double[Steps + 1];
        double previous = _startRightNm;
        for (int i = 1; i <= Steps; i++)
        {
            double right = CaptureAt(i / (double)Steps).Right;
            // Chord sum between samples, so the total is slightly shorter than the true arc.
            distances[i] = distances[i - 1] + Math.Sqrt(
                Math.Pow(_captureAlongNm / Steps, 2) + Math.Pow(right - previous, 2));
            previous = right;
        }
        return distances;
    }

    private static (double X, double Y)[] BuildTurnOffsets()
    {
        var points = new (double X, double Y)[Steps + 1];
        for (int i = 1; i <= Steps; i++)
        {
            // Midpoint heading of each step, a midpoint-rule integration of a unit-speed track.
            double angle = TurnAngle((i - 0.5) / Steps);
            points[i] = (points[i - 1].X + Math.Cos(angle) / Steps,
                points[i - 1].Y + Math.Sin(angle) / Steps);
        }
        // Forces the turn to end exactly abeam its start, so the downwind and second turn line up.
        points[^1] = (0.0, points[^1].Y);
        return points;
    }

    private static double TurnAngle(double f)
    {
        const double end = 0.84;
        double phase = f < TurnRamp ? TurnRamp * EaseIntegral(f / TurnRamp)
            : f > end ? end - TurnRamp * EaseIntegral((1.0 - f) / TurnRamp) : f - TurnRamp / 2.0;
        return Math.PI * phase / end;
    }

    private static (double SpeedKt, double DistanceNm) SpeedAndDistance(
        double t, double duration, double from, double to)
    {
        double fraction = Math.Clamp(t / duration, 0.0, 1.0);
        double speedKt = Lerp(from, to, Ease(fraction));
        // The integral of the eased speed: from·x + (to - from)·EaseIntegral(x), with EaseIntegral
        // being the integral of Ease, and hours converted from seconds.
        double distanceNm = duration * (from * fraction + (to - from) * EaseIntegral(fraction)) / 3600.0;
        return (speedKt, distanceNm);
    }

    private static (double Along, double Right) ToRunway(
        double lat, double lon, double thresholdLat, double thresholdLon, double runwayHeadingDeg)
    {
        // Wrapping keeps the east offset small across the antimeridian.
        double east = NormalizeLongitude(lon - thresholdLon) * Rad * EarthRadiusNm
            * Math.Cos(thresholdLat * Rad);
        double north = (lat - thresholdLat) * Rad * EarthRadiusNm;
        double heading = runwayHeadingDeg * Rad;
        return (east * Math.Sin(heading) + north * Math.Cos(heading),
                east * Math.Cos(heading) - north * Math.Sin(heading));
    }

    /// <summary>
    /// Staying below 88 degrees keeps cos(latitude) away from zero in the projections.
    /// </summary>
    private static bool IsCoordinate(double lat, double lon) =>
        Math.Abs(lat) < 88.0 && Math.Abs(lon) <= 180.0;

    private static double NormalizeLongitude(double value) => ((value + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
    private static double Lerp(double a, double b, double f) => a + (b - a) * f;
    private static double Ease(double f) => f * f * (3.0 - 2.0 * f);
    private static double EaseSlope(double f) => 6.0 * f * (1.0 - f);
    private static double EaseIntegral(double f) => f * f * f * (1.0 - f / 2.0);
}

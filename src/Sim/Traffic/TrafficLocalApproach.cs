using ValdaTec.Api;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// An arriving NPC's go-around, circuit, landing, taxi-in and parking, flown here rather than by the
/// server: the server plans a straight landing and knows neither the pilot on final nor what stands
/// on the runway in this sim. It starts at the go-around (<see cref="TryStart"/>), flies the
/// <see cref="MissedApproachPath"/> circuit back to the threshold, goes around again while the
/// conflict lasts, then flares, rolls out, taxis (on an offered taxi path, or off the runway's side)
/// and parks, until the server's own ground fix can take over (<see cref="CanHandOffTo"/>).
/// </summary>
internal sealed class TrafficLocalApproach
{
    /// <summary>An occupied runway sends the aircraft around only below this height.</summary>
    private const double ShortFinalAglFt = 400;
    /// <summary>Only a descending aircraft is an arrival.</summary>
    private const double ArrivalVsFpm = -300;
    private const double FlareM = 300;
    private const double FlareLossKt = 5;
    private const double RolloutDecelKtS = 3.5;
    /// <summary>Runway kept clear beyond the rollout's end, metres.</summary>
    private const double RolloutMarginM = 150;
    private const double VacateKt = 12;
    /// <summary>How far beyond the runway edge an aircraft without a taxi path parks, metres.</summary>
    private const double VacateSideM = 60;
    private const double TaxiBlendSec = 8;
    private const double MPerKt = 0.514444;

    private TrafficItemDto _item;
    private readonly TrafficRunwayStrip _strip;
    private readonly double _hdg, _elevFt, _widthM, _lengthM;
    private MissedApproachPath _path = null!;
    private DateTime _pathAt;
    /// <summary>Null while airborne in the circuit.</summary>
    private TrafficLocalLandingPhase? _phase;
    /// <summary>Threshold pose (50 ft) and when it was reached.</summary>
    private TrafficPose _overThreshold;
    private DateTime _landAt;
    private IGroundPath? _taxi;
    private TrafficPose? _taxiFrom;
    private double _taxiSec;
    private DateTime _taxiLast;
    private TrafficPose _last;

    private TrafficLocalApproach(TrafficItemDto item, TrafficRunwayStrip strip, double elevFt)
    {
        _item = item;
        _strip = strip;
        _elevFt = elevFt;
        _hdg = TrafficPlanner.Bearing(strip.Lat, strip.Lon, strip.EndLat, strip.EndLon);
        _widthM = strip.WidthM is >= 3 and <= 120 ? strip.WidthM.Value : 45;
        _lengthM = StandAssigner.DistanceM(strip.Lat, strip.Lon, strip.EndLat, strip.EndLon);
    }

    /// <summary>Go-arounds flown so far, the first included; a change is a new go-around.</summary>
    public int Circuit { get; private set; } = 1;
    /// <summary>How many of them the pilot on final caused.</summary>
    public int PlayerGoArounds { get; private set; }
    /// <summary>Stopped on the taxi path by a ground contact ahead.</summary>
    public bool HeldOnTaxi { get; private set; }
    public bool Parked => _phase == TrafficLocalLandingPhase.Stand;

    /// <summary>
    /// A local approach for an arriving NPC on final whose landing meets the pilot (on final within
    /// the spacing) or, on short final, an occupied runway; null when there is nothing to fly.
    /// </summary>
    public static TrafficLocalApproach? TryStart(TrafficItemDto item, TrafficPose pose, DateTime now,
        IReadOnlyList<GroundContact> contacts, PlayerAir? player)
    {
        if (!item.Npc || item.Ground is not null || pose.OnGround || item.VsFpm > ArrivalVsFpm
            || item.RunwayStrip is not { } strip || pose.AglFt is not { } agl || !double.IsFinite(agl))
            return null;
        bool byPlayer = TrafficGroundSeparation.PlayerConflicts(strip, player, pose);
        if (!byPlayer && !(agl <= ShortFinalAglFt && TrafficGroundSeparation.RunwayOccupied(strip, contacts)))
            return null;
        var approach = new TrafficLocalApproach(item, strip, pose.AltFt - agl);
        return approach.GoAround(pose, now, byPlayer) ? approach : null;
    }

    private bool GoAround(TrafficPose from, DateTime now, bool byPlayer)
    {
        if (MissedApproachPath.TryCreate(from, _strip.Lat, _strip.Lon, _hdg, _elevFt) is not { } path) return false;
        _path = path;
        _pathAt = now;
        if (byPlayer) PlayerGoArounds++;
        return true;
    }

    /// <summary>The aircraft and its pose at <paramref name="now"/>.</summary>
    public (TrafficItemDto, TrafficPose) At(DateTime now, IReadOnlyList<GroundContact> contacts, PlayerAir? player)
    {
        HeldOnTaxi = false;
        var drawn = Fly(now, contacts, player);
        _last = drawn.Item2;
        return drawn;
    }

    private (TrafficItemDto, TrafficPose) Fly(DateTime now, IReadOnlyList<GroundContact> contacts, PlayerAir? player)
    {
        if (_phase is null)
        {
            double t = (now - _pathAt).TotalSeconds;
            var pose = _path.PoseAt(t);
            // On the final leg the conflict is looked at again; one that lasts means another circuit.
            if (t >= _path.FinalStartSec && t < _path.DurationSec)
            {
                bool byPlayer = TrafficGroundSeparation.PlayerConflicts(_strip, player, pose);
                if ((byPlayer || pose.AglFt <= ShortFinalAglFt && TrafficGroundSeparation.RunwayOccupied(_strip, contacts))
                    && GoAround(pose, now, byPlayer))
                {
                    Circuit++;
                    t = 0;
                }
            }
            if (t < _path.DurationSec)
            {
                double vs = (_path.PoseAt(t + 1).AltFt - pose.AltFt) * 60;
                return (Item(null, null, vs), pose);
            }
            _overThreshold = _path.PoseAt(_path.DurationSec);
            _landAt = _pathAt + TimeSpan.FromSeconds(_path.DurationSec);
            _phase = TrafficLocalLandingPhase.Flare;
        }
        return Ground(now, contacts);
    }

    /// <summary>Flare, rollout, taxi and stand, timed from the threshold.</summary>
    private (TrafficItemDto, TrafficPose) Ground(DateTime now, IReadOnlyList<GroundContact> contacts)
    {
        double v0 = _overThreshold.GsKt, flareSec = FlareM / (v0 * MPerKt);
        double t = Math.Max(0, (now - _landAt).TotalSeconds);
        if (t < flareSec)
        {
            double f = t / flareSec;
            var flare = OnAxis(FlareM * f, 0) with
            {
                AltFt = _elevFt + MissedApproachPath.ThresholdAglFt * (1 - f), AglFt = MissedApproachPath.ThresholdAglFt * (1 - f),
                PitchDeg = 3, GsKt = v0 - FlareLossKt * f, OnGround = false,
            };
            return (Item(null, null, -MissedApproachPath.ThresholdAglFt * 60 / flareSec), flare);
        }
        t -= flareSec;
        // Braking is firmer where the runway would otherwise run out.
        double v1 = v0 - FlareLossKt, room = Math.Max(100, _lengthM - FlareM - RolloutMarginM);
        double decel = Math.Max(RolloutDecelKtS, (v1 * v1 - VacateKt * VacateKt) * MPerKt / (2 * room));
        double rollSec = Math.Max(0, (v1 - VacateKt) / decel);
        double rolledM(double s) => (v1 * s - decel * s * s / 2) * MPerKt;
        if (t < rollSec)
        {
            _phase = TrafficLocalLandingPhase.Rollout;
            var roll = OnAxis(FlareM + rolledM(t), 0) with { GsKt = v1 - decel * t };
            var rolling = Item("runway", "rollout", 0);
            rolling.SpoilersPct = 100;
            return (rolling, roll);
        }
        var vacate = OnAxis(FlareM + rolledM(rollSec), 0) with { GsKt = VacateKt };
        if (_phase < TrafficLocalLandingPhase.Taxi)
        {
            _phase = TrafficLocalLandingPhase.Taxi;
            _taxiFrom = vacate;
            _taxiLast = now;
        }
        if (_phase == TrafficLocalLandingPhase.Stand) return (Item("stand", null, 0), _last with { GsKt = 0 });

        TrafficPose pose;
        if (_taxi is { } path)
        {
            // The path is ridden on its own clock, which stops while a contact sits ahead on it.
            HeldOnTaxi = TrafficGroundSeparation.BlocksTaxi(path, _taxiSec, _item.WingspanM, contacts);
            if (!HeldOnTaxi) _taxiSec += Math.Max(0, (now - _taxiLast).TotalSeconds);
            _taxiLast = now;
            pose = path.PoseAt(Math.Min(_taxiSec, path.DurationSec));
            if (HeldOnTaxi) pose = pose with { GsKt = 0 };
            // Eased in from where the rollout ended, so the turn-off does not jump onto the path.
            if (_taxiSec < TaxiBlendSec && _taxiFrom is { } from)
            {
                double f = _taxiSec / TaxiBlendSec;
                pose = pose with { Lat = from.Lat + (pose.Lat - from.Lat) * f, Lon = from.Lon + (pose.Lon - from.Lon) * f };
            }
            if (_taxiSec >= path.DurationSec) _phase = TrafficLocalLandingPhase.Stand;
        }
        else
        {
            // No route: turn off to the right and stop clear of the runway.
            double sideM = _widthM / 2 + VacateSideM, sec = sideM / (VacateKt * MPerKt);
            double f = Math.Min(1, (t - rollSec) / sec);
            pose = OnAxis(FlareM + rolledM(rollSec), sideM * f) with
            {
                HeadingDeg = (_hdg + 90 * Math.Min(1, f * 3)) % 360, GsKt = f < 1 ? VacateKt : 0,
            };
            if (f >= 1) _phase = TrafficLocalLandingPhase.Stand;
        }
        return (Item(Parked ? "stand" : "taxi", Parked ? null : "taxiin", 0), pose);
    }

    /// <summary>A ground pose on the runway axis: metres past the threshold and to the right of it.</summary>
    private TrafficPose OnAxis(double alongM, double rightM)
    {
        double h = _hdg * Math.PI / 180;
        var (lat, lon) = StandAssigner.Offset(_strip.Lat, _strip.Lon,
            alongM * Math.Sin(h) + rightM * Math.Cos(h), alongM * Math.Cos(h) - rightM * Math.Sin(h));
        return new TrafficPose(lat, lon, _elevFt, _hdg, 0, 0, 0, true, 0);
    }

    /// <summary>The aircraft as the sink and its lights see it in this phase.</summary>
    private TrafficItemDto Item(string? ground, string? groundPhase, double vsFpm)
    {
        var i = _item.Copy();
        i.Ground = ground;
        i.GroundPhase = groundPhase;
        i.OnGround = ground is not null;
        i.VsFpm = vsFpm;
        i.Gear = 1;
        i.SpoilersPct = 0;
        i.TaxiSec = null;
        i.TaxiTotalSec = null;
        return i;
    }

    /// <summary>Whether the server's fix can take over: once this aircraft taxis or stands, from a ground
    /// fix close by, or from the server's stand once parked here.</summary>
    public bool CanHandOffTo(TrafficItemDto item, TrafficPose pose)
        => _phase >= TrafficLocalLandingPhase.Taxi && item.Ground is not null
           && (Parked && item.OnStand
               || StandAssigner.DistanceM(item.Lat, item.Lon, pose.Lat, pose.Lon) <= TrafficPlanner.GroundJumpM);

    /// <summary>Distance from the runway threshold.</summary>
    public double DistanceFromAirportNm(double lat, double lon)
        => TrafficPlanner.DistanceNm(_strip.Lat, _strip.Lon, lat, lon);

    /// <summary>The taxi-in route the feed found for this aircraft; taken until the taxi has begun.</summary>
    public void OfferTaxi(TrafficItemDto item, IGroundPath path)
    {
        _item = item;
        if (item.TaxiIn && _taxiFrom is null) _taxi = path;
    }
}

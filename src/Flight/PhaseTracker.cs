using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>
/// The flight's phase state machine, advanced one SimFrame at a time.
/// Airborne edges are derived from the aircraft state (see AirborneGate).
/// Time runs off the caller's sim clock with paused time taken out, not
/// the wall clock.
/// </summary>
public sealed class PhaseTracker
{
    private const double GoAroundVsFpm = 500;
    private const double GoAroundSeconds = 3;
    private const double GoAroundGainFt = 400;
    private const double AirborneHoldSec = 3;
    private const double LevelVsFpm = 300;
    private const double InitialClimbAglFt = 3000;
    private const double ClimbEndedWindowSec = 90;
    private const double ClimbEndedGainFt = 200;
    private const double ResumedClimbVsFpm = 500;
    private const double ResumedClimbSeconds = 3;
    private const double ResumedClimbGainFt = 400;

    /// <summary>The plane has to actually be this close to
    /// planned cruise for the cruise assumption to hold at all.</summary>
    private const double PlannedCruiseMarginFt = 3000;

    /// <summary>How long cruise may be held off while the plane sits
    /// well below planned cruise, before the plan is judged too poor to hold
    /// anyone up.</summary>
    private const double PlannedCruiseVetoSec = 600;
    private const double GroundHoldSec = 3;
    private const double ApproachAglFt = 3000;
    private const double ApproachSinkFpm = -300;

    /// <summary>How close the plane has to sit to the destination for
    /// the sub-3000-AGL descent to count as the approach.</summary>
    public const double ApproachRangeNm = 15;
    private const double DescentVsFpm = -400;
    private const double SustainedDescentSec = 30;
    private const double LevelledBackSec = 180;

    /// <summary>How far above the destination the plane has to level off
    /// for an initial approach to fall back to cruise.</summary>
    private const double CruiseAgainAboveDestFt = 12000;

    /// <summary>The planned destination's elevation (feet above
    /// sea level). Null when the plan has no elevation.</summary>
    private double? _arrivalElevationFt;

    /// <summary>Destination position (decimal degrees) for range checks.
    /// Null when no usable position is known.</summary>
    private double? _arrivalLat;
    private double? _arrivalLon;

    /// <summary>Accepts the destination position only when both coordinates
    /// are present, inside the lat ±90 / lon ±180 envelopes and not at 0/0
    /// (within 0.01°); otherwise range detection is switched off.</summary>
    public void SetArrivalPosition(double? lat, double? lon)
    {
        // Range detection needs both coordinates; a plan with only one leaves range checks off
        // rather than half-working.
        bool bothPresent = lat.HasValue && lon.HasValue;
        bool withinEnvelope = bothPresent
            && lat!.Value is >= -90 and <= 90
            && lon!.Value is >= -180 and <= 180
            && (Math.Abs(lat.Value) > 0.01 || Math.Abs(lon.Value) > 0.01);
        _arrivalLat = withinEnvelope ? lat : null;
        _arrivalLon = withinEnvelope ? lon : null;
    }

    /// <summary>Flat-earth distance in NM from the plane to the destination.
    /// Returns null when the plan has no destination position.</summary>
    private double? RangeToDestNm(SimFrame f)
    {
        if (_arrivalLat is not { } dLat || _arrivalLon is not { } dLon) return null;
        const double nmPerDegLat = 60;
        // One degree of latitude is 60 NM, so 0.5° north of the destination reads as 30 NM.
        double northNm = (f.Lat - dLat) * nmPerDegLat; // NM north
        // Longitude degrees shrink with the cosine of the mean latitude: at 60° a 1° longitude gap
        // is about 30 NM, not 60.
        double eastNm = GeoMath.DeltaLonDeg(f.Lon, dLon) * nmPerDegLat * Math.Cos((f.Lat + dLat) / 2 * Math.PI / 180);
        return Math.Sqrt(northNm * northNm + eastNm * eastNm);
    }

    private bool WithinApproachRange(SimFrame f)
    {
        double? range = RangeToDestNm(f);
        // With no destination position the range test always passes, so the approach falls back to
        // the AGL and sink rules alone.
        return range is null || range.Value <= ApproachRangeNm;
    }

    public Phase Current { get; private set; }
    public bool WasAirborne { get; private set; }
    public bool HasLanded { get; private set; }
    public int GoArounds { get; private set; }

    /// <summary>
    /// Holds (time, MSL altitude) samples for the 90 s climb-ended window; it is cleared on the
    /// ground and on every phase change.
    /// </summary>
    private readonly Queue<(double T, double AltMsl)> _altWindow = new();
    private double? _climbSince;
    private double _climbFromAgl;
    private double? _sinkSince;

    /// <summary>Sim time of the current Airborne hold's start; null while
    /// the aircraft reads grounded. Resets on a ground dip, so a sub-3 s
    /// bounce never flips it.</summary>
    private double? _airborneSince;
    private double? _groundSince;
    private double? _resumedClimbSince;
    private double _resumedClimbFromMsl;

    /// <summary>When the cruise veto started while the plane
    /// sat well below planned cruise; null while it doesn't.</summary>
    private double? _cruiseVetoSince;
    private double? _descentSince;
    private double? _levelledBackSince;

    /// <summary>The plan's cruise altitude in feet MSL, for
    /// vetoing the cruise assumption. Null leaves it unvetoed.</summary>
    public double? PlannedCruiseAltFt { get; set; }

    /// <summary>The destination's elevation in feet MSL. Values outside
    /// -1500..15000 ft are rejected as null.</summary>
    public double? ArrivalElevationFt
    {
        get => _arrivalElevationFt;
        set => _arrivalElevationFt = value is >= -1500 and <= 15000 ? value : null;
    }

    /// <summary>The plane's height above the destination: MSL minus the
    /// destination elevation when known, otherwise AGL.</summary>
    private double HeightAboveDestFt(SimFrame f)
    {
        // With the destination elevation known, a plane at 14000 ft MSL over a 2000 ft field sits
        // 12000 ft above it, whatever the terrain below reads.
        return _arrivalElevationFt is { } elevFt ? f.AltitudeMslFt - elevFt : f.AltitudeAglFt;
    }

    /// <summary>Drops every running hold and the pause mark after a gap in
    /// recovered data, so no timer spans the gap.</summary>
    internal void BreakForRecoveryGap()
    {
        // Pausing is not cleared here; only the raw pause mark is dropped, so time already taken
        // out stays taken out.
        _climbSince = _sinkSince = _airborneSince = _groundSince = null;
        _resumedClimbSince = _cruiseVetoSince = _descentSince = _levelledBackSince = null;
        _altWindow.Clear();
        _pausedAtRaw = null;
    }

    public event Action<Phase, Phase, double, PhaseChangeReason>? Changed; // from, to, sim seconds, why it fired

    /// <summary>Time the sim held paused: every measurement in the machine
    /// runs on a clock with this taken out, so a long pause leaves no
    /// phantom hold behind when the next frame arrives.</summary>
    private double _pausedSec;
    private double? _pausedAtRaw;

    /// <summary>
    /// tSec is the caller's raw sim clock; everything below Update runs on that clock minus the
    /// accumulated paused time.
    /// </summary>
    public Phase Update(SimFrame f, double tSec)
    {
        if (f.Paused)
        {
            // Only the first paused frame sets the mark, so a run of paused frames counts from the
            // pause's start.
            _pausedAtRaw ??= tSec;
            return Current;
        }
        if (_pausedAtRaw is { } pausedAt)
        {
            // A clock that steps backwards across a pause adds nothing rather than a negative
            // amount.
            _pausedSec += Math.Max(0, tSec - pausedAt);
            _pausedAtRaw = null;
        }
        return Evaluate(f, tSec - _pausedSec);
    }

    private Phase Evaluate(SimFrame f, double tSec)
    {
        // Runs on every frame, whatever the phase, so the airborne hold keeps timing and
        // WasAirborne can be set from any phase.
        bool airborne = Airborne(f, tSec);
        if (airborne) WasAirborne = true;

        switch (Current)
        {
            case Phase.Preflight:
                // The takeoff roll is checked before taxi, so a frame already at roll speed skips
                // TaxiOut entirely.
                if (OnTakeoffRoll(f)) Advance(Phase.Takeoff, tSec, PhaseChangeReason.TakeoffRollSpeed);
                else if (f.OnGround && f.GroundSpeedKt > 1) Advance(Phase.TaxiOut, tSec, PhaseChangeReason.TaxiMovementOnGround);
                else if (airborne) Advance(Phase.InitialClimb, tSec,
                    PhaseChangeReason.AirborneWithoutTakeoffRoll);
                break;
            case Phase.TaxiOut:
                if (OnTakeoffRoll(f)) Advance(Phase.Takeoff, tSec, PhaseChangeReason.TakeoffRollSpeed);
                else if (airborne) Advance(Phase.InitialClimb, tSec,
                    PhaseChangeReason.AirborneWithoutTakeoffRoll);
                break;
            case Phase.Takeoff:
                if (airborne) Advance(Phase.InitialClimb, tSec, PhaseChangeReason.AirborneAfterTakeoffRoll);
                break;
            case Phase.InitialClimb:
                // Landing is tested before the climb rules, so a touch-and-go or aborted departure
                // goes to Rollout rather than on to Climb.
                if (Landed(f, tSec)) { HasLanded = true; Advance(Phase.Rollout, tSec, PhaseChangeReason.LandedSustainedOnGround); }
                else if (ClimbEnded(f, tSec))
                {
                    // Evaluated before advancing: a vetoed cruise leaves the flight in Climb.
                    bool climbBackVetoed = CruiseVetoed(f, tSec);
                    Advance(Phase.Climb, tSec, PhaseChangeReason.ClimbEndedNoGain);
                    if (!climbBackVetoed)
                        Advance(Phase.Cruise, tSec, PhaseChangeReason.ClimbEndedNoGain);
                }
                else if (f.AltitudeAglFt >= InitialClimbAglFt) Advance(Phase.Climb, tSec, PhaseChangeReason.InitialClimbAltitudeReached);
                break;
            case Phase.Climb:
                if (Landed(f, tSec)) { HasLanded = true; Advance(Phase.Rollout, tSec, PhaseChangeReason.LandedSustainedOnGround); }
                else if (ClimbEnded(f, tSec))
                {
                    // Same veto as InitialClimb above.
                    if (!CruiseVetoed(f, tSec))
                        Advance(Phase.Cruise, tSec, PhaseChangeReason.ClimbEndedNoGain);
                }
                break;
            case Phase.Cruise:
                if (Landed(f, tSec)) { HasLanded = true; Advance(Phase.Rollout, tSec, PhaseChangeReason.LandedSustainedOnGround); }
                else if (ResumedClimb(f, tSec)) Force(Phase.Climb, tSec, PhaseChangeReason.ResumedSustainedClimb);
                else if (SustainedDescent(f, tSec)) Advance(Phase.InitialApproach, tSec, PhaseChangeReason.SustainedDescent);
                break;
            case Phase.InitialApproach:
                // The reason records whether the destination range took part in the decision or
                // was absent.
                if (f.AltitudeAglFt < ApproachAglFt && !f.OnGround && WithinApproachRange(f)) Advance(Phase.Approach, tSec,
                    RangeToDestNm(f) is not null ? PhaseChangeReason.LowNearDestination : PhaseChangeReason.LowWithoutDestinationContext);
                else if (f.OnGround) { HasLanded = true; Advance(Phase.Rollout, tSec, PhaseChangeReason.OnGroundAtDestination); }
                else if (LevelledBackHigh(f, tSec)) Force(Phase.Cruise, tSec, PhaseChangeReason.LevelledBackHigh);
                break;
            case Phase.Approach:
                if (f.OnGround) { HasLanded = true; Advance(Phase.Rollout, tSec, PhaseChangeReason.OnGroundAtDestination); }
                else if (IsGoingAround(f, tSec)) EnterGoAround(tSec, PhaseChangeReason.SustainedClimbAfterApproach);
                break;
            case Phase.Rollout:
                // A climb from Rollout or TaxiIn counts as a go-around, so touch-and-goes are
                // caught after touchdown too.
                if (IsGoingAround(f, tSec)) EnterGoAround(tSec, PhaseChangeReason.SustainedClimbAfterTouchdown);
                else if (f.OnGround && f.GroundSpeedKt < 40) Advance(Phase.TaxiIn, tSec, PhaseChangeReason.SlowedToTaxiSpeed);
                break;
            case Phase.GoAround:
                // From GoAround both exits move back in phase order, so both use Force.
                if (f.OnGround) { HasLanded = true; Force(Phase.Rollout, tSec, PhaseChangeReason.OnGroundAtDestination); }
                else if (IsReturningToApproach(f, tSec)) Force(Phase.Approach, tSec, PhaseChangeReason.ReturnedToDescentLow);
                break;
            case Phase.TaxiIn:
                if (IsGoingAround(f, tSec)) EnterGoAround(tSec, PhaseChangeReason.SustainedClimbAfterTouchdown);
                else if (f.OnGround && f.GroundSpeedKt < 1 && !f.EngineRunning) Advance(Phase.Done, tSec, PhaseChangeReason.StoppedEngineShutDown);
                break;
        }
        return Current;
    }

    internal const double TakeoffRollIasKt = 40;
    internal const double TakeoffRollGsKt = 30;

    /// <summary>More than a taxi crawl while still grounded, measured off
    /// indicated airspeed as well as ground speed.</summary>
    private static bool OnTakeoffRoll(SimFrame f) =>
        f.OnGround && f.IasKt >= TakeoffRollIasKt && f.GroundSpeedKt > TakeoffRollGsKt;

    /// <summary>True while the aircraft reads airborne, held for a few
    /// sim seconds to ride through a low hop.</summary>
    private bool Airborne(SimFrame f, double tSec)
    {
        if (!AirborneGate.LooksAirborne(f))
        {
            _airborneSince = null;
            return false;
        }
        _airborneSince ??= tSec;
        // A hop shorter than 3 s never reads airborne; a lasting one reads airborne from its third
        // second on.
        return tSec - _airborneSince.Value >= AirborneHoldSec;
    }

    /// <summary>VA's rule: the flight climbs out until it gains no
    /// more than 200 ft across a 90 second window. On ground the window
    /// clears.</summary>
    private bool ClimbEnded(SimFrame f, double tSec)
    {
        if (f.OnGround)
        {
            _altWindow.Clear();
            _cruiseVetoSince = null; // a climb-back veto across the ground doesn't endure
            return false;
        }
        _altWindow.Enqueue((tSec, f.AltitudeMslFt));
        // Keep the newest sample that is at least a full window old as the
        // window's start.
        while (_altWindow.Count > 1 && _altWindow.ElementAt(1).T <= tSec - ClimbEndedWindowSec)
            _altWindow.Dequeue();
        var (t0, alt0) = _altWindow.Peek();
        if (tSec - t0 < ClimbEndedWindowSec) return false; // not enough window yet (minimum 90 s airborne)

        double gainFt = f.AltitudeMslFt - alt0;
        // Only a gain above 200 ft keeps the climb going; a descent over the window also counts as
        // climb ended.
        if (gainFt > ClimbEndedGainFt)
        {
            _cruiseVetoSince = null; // real climb-out gain clears any prior climb-back veto
            return false;
        }
        return true;
    }

    /// <summary>True while the plan names a cruise altitude the aircraft
    /// sits more than PlannedCruiseMarginFt below, for no longer than
    /// PlannedCruiseVetoSec. The hold clears once the plane is within the
    /// margin of planned cruise. A missing plan altitude vetoes nothing.</summary>
    private bool CruiseVetoed(SimFrame f, double tSec)
    {
        // Barometric altitude is compared here, while the climb window runs on MSL altitude.
        if (PlannedCruiseAltFt is not { } plannedAltFt || f.AltitudeBaroFt >= plannedAltFt - PlannedCruiseMarginFt)
        {
            _cruiseVetoSince = null;
            return false;
        }
        _cruiseVetoSince ??= tSec;
        // After 600 s below the margin the veto lapses and cruise is allowed even far under the
        // plan.
        return tSec - _cruiseVetoSince.Value < PlannedCruiseVetoSec;
    }

    /// <summary>Cruise → Climb: a sustained climb with real gain from its
    /// own start.</summary>
    private bool ResumedClimb(SimFrame f, double tSec)
    {
        if (f.OnGround || f.VerticalSpeedFpm < ResumedClimbVsFpm)
        {
            _resumedClimbSince = null;
            return false;
        }
        if (_resumedClimbSince is null)
        {
            _resumedClimbSince = tSec;
            _resumedClimbFromMsl = f.AltitudeMslFt;
        }
        // Both the 3 s hold and a 400 ft gain from the hold's start are needed, so a short bump or
        // a shallow drift doesn't count.
        return tSec - _resumedClimbSince.Value >= ResumedClimbSeconds
            && f.AltitudeMslFt - _resumedClimbFromMsl >= ResumedClimbGainFt;
    }

    /// <summary>Cruise → InitialApproach: off the ground and sinking faster
    /// than 400 fpm for at least SustainedDescentSec.</summary>
    private bool SustainedDescent(SimFrame f, double tSec)
    {
        if (f.OnGround || f.VerticalSpeedFpm > DescentVsFpm) { _descentSince = null; return false; }
        _descentSince ??= tSec;
        return tSec - _descentSince.Value >= SustainedDescentSec;
    }

    /// <summary>The aircraft levelled well above the destination stops
    /// counting as the approach and flies on as cruise.</summary>
    private bool LevelledBackHigh(SimFrame f, double tSec)
    {
        // Needs level flight (under 300 fpm either way) more than 12000 ft above the destination,
        // held for 180 s.
        if (f.OnGround || Math.Abs(f.VerticalSpeedFpm) >= LevelVsFpm || HeightAboveDestFt(f) <= CruiseAgainAboveDestFt)
        {
            _levelledBackSince = null;
            return false;
        }
        _levelledBackSince ??= tSec;
        return tSec - _levelledBackSince.Value >= LevelledBackSec;
    }

    private bool Landed(SimFrame f, double tSec)
    {
        // Ground frames before the first airborne edge never count as a landing.
        if (!f.OnGround || !WasAirborne) { _groundSince = null; return false; }
        _groundSince ??= tSec;                                // started a touchdown hold
        return tSec - _groundSince.Value >= GroundHoldSec;    // down long enough
    }

    /// <summary>High rate of climb with real gain, sustained.</summary>
    private bool IsGoingAround(SimFrame f, double tSec)
    {
        if (f.OnGround || f.VerticalSpeedFpm < GoAroundVsFpm) { _climbSince = null; return false; }
        if (_climbSince is null) { _climbSince = tSec; _climbFromAgl = f.AltitudeAglFt; }  // started a climb hold
        // Gain is measured off AGL from the hold's start, so terrain under the climb changes the
        // 400 ft figure.
        return tSec - _climbSince.Value >= GoAroundSeconds && f.AltitudeAglFt - _climbFromAgl >= GoAroundGainFt;
    }

    /// <summary>Below the approach window and sinking again, sustained.</summary>
    private bool IsReturningToApproach(SimFrame f, double tSec)
    {
        // The 3 s hold here reuses the go-around duration.
        if (f.AltitudeAglFt >= ApproachAglFt || f.VerticalSpeedFpm > ApproachSinkFpm) { _sinkSince = null; return false; }
        _sinkSince ??= tSec;                                  // started a descent hold
        return tSec - _sinkSince.Value >= GoAroundSeconds;    // sustained
    }

    private void EnterGoAround(double tSec, PhaseChangeReason reason)
    {
        // The climb hold clears before Force so the go-around count can't be driven again from the
        // same climb.
        GoArounds++;
        _climbSince = null;
        Force(Phase.GoAround, tSec, reason);
    }

    /// <summary>Place a fresh tracker into the current flight's state at
    /// session resume. Only a tracker still at Preflight is seeded: airborne
    /// → the matching airborne phase, sinking inside the approach window →
    /// Approach. On the ground it is seeded only when the flight already
    /// flew (`alreadyFlew`), into Rollout or TaxiIn.</summary>
    public bool SeedResumed(SimFrame f, double tSec, bool alreadyFlew = false)
    {
        if (Current != Phase.Preflight) return false;
        if (f.OnGround)
        {
            if (!alreadyFlew)
                return false;
            WasAirborne = true;
            HasLanded = true;
            // Ground speed is compared with the IAS roll threshold of 40 kt: at or above it the
            // seed is Rollout, below it TaxiIn.
            Force(f.GroundSpeedKt >= TakeoffRollIasKt ? Phase.Rollout : Phase.TaxiIn, tSec - _pausedSec, PhaseChangeReason.SeededByAircraftState);
            return true;
        }
        // Resume state only — never `Advance`.
        WasAirborne = true;
        // The first matching rule wins: approach window and range, then sink, then level, else
        // Climb.
        Force(f.VerticalSpeedFpm < ApproachSinkFpm && f.AltitudeAglFt < ApproachAglFt && WithinApproachRange(f) ? Phase.Approach
            : f.VerticalSpeedFpm < DescentVsFpm ? Phase.InitialApproach
            : Math.Abs(f.VerticalSpeedFpm) < LevelVsFpm ? Phase.Cruise : Phase.Climb, tSec - _pausedSec, PhaseChangeReason.SeededByAircraftState);
        return true;
    }

    private void Advance(Phase to, double tSec, PhaseChangeReason reason)
    {
        // Moves forward only in the enum's order; a lower or equal phase is ignored.
        if (to > Current) Force(to, tSec, reason);
    }

    private void Force(Phase to, double tSec, PhaseChangeReason reason)
    {
        // A no-op change keeps the holds running and raises no event.
        if (to == Current) return;
        var from = Current;
        Current = to;
        // Phase-scoped holds reset on every phase change so no predicate
        // clock carries into a later window, even though each predicate
        // also restarts its streak the instant its own conditions falter.
        _climbSince = null;
        _sinkSince = null;
        _altWindow.Clear();
        _groundSince = null;
        _resumedClimbSince = null;
        _descentSince = null;
        _levelledBackSince = null;
        // The event reports raw sim time, adding the paused time back so listeners match the
        // caller's clock.
        Changed?.Invoke(from, to, tSec + _pausedSec, reason);
    }
}

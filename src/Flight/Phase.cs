namespace ValdaTec.Flight;

/// <summary>
/// Flight phases in flight order: PhaseTracker only advances to a later value, and the check
/// board passes stages by the phase index. GoAround sorts after Rollout.
/// </summary>
public enum Phase
{
    Preflight,
    TaxiOut,
    Takeoff,
    InitialClimb,
    Climb,
    Cruise,
    InitialApproach,
    Approach,
    Rollout,
    TaxiIn,
    Done,
    GoAround,
}

/// <summary>Why PhaseTracker changed phase; texts in <see cref="PhaseChangeReasons"/>.</summary>
public enum PhaseChangeReason
{
    TaxiMovementOnGround,
    TakeoffRollSpeed,
    AirborneAfterTakeoffRoll,
    AirborneWithoutTakeoffRoll,
    InitialClimbAltitudeReached,
    ClimbEndedNoGain,
    ResumedSustainedClimb,
    SustainedDescent,
    LowNearDestination,
    LowWithoutDestinationContext,
    LevelledBackHigh,
    LandedSustainedOnGround,
    OnGroundAtDestination,
    SustainedClimbAfterApproach,
    SustainedClimbAfterTouchdown,
    ReturnedToDescentLow,
    SlowedToTaxiSpeed,
    StoppedEngineShutDown,
    SeededByAircraftState,
}

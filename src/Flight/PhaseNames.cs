/*
 * Turns flight phases and phase-change reasons into display text. Phase titles come from
 * localization keys through Loc.T. Reason texts are fixed Russian strings, each ending with the
 * reason's snake_case code in parentheses. Any enum value that is not listed falls back to its own
 * ToString name.
 */
using ValdaTec.Localization;

namespace ValdaTec.Flight;

public static class PhaseNames
{
    /// <summary>
    /// Each key follows "phase." plus the camel-cased phase name; for example,
    /// Phase.InitialApproach looks up "phase.initialApproach". An unlisted value returns the bare
    /// enum name without translation.
    /// </summary>
    public static string Title(Phase p) => p switch
    {
        Phase.Preflight => Loc.T("phase.preflight"),
        Phase.TaxiOut => Loc.T("phase.taxiOut"),
        Phase.Takeoff => Loc.T("phase.takeoff"),
        Phase.InitialClimb => Loc.T("phase.initialClimb"),
        Phase.Climb => Loc.T("phase.climb"),
        Phase.Cruise => Loc.T("phase.cruise"),
        Phase.InitialApproach => Loc.T("phase.initialApproach"),
        Phase.Approach => Loc.T("phase.approach"),
        Phase.Rollout => Loc.T("phase.rollout"),
        Phase.TaxiIn => Loc.T("phase.taxiIn"),
        Phase.Done => Loc.T("phase.done"),
        Phase.GoAround => Loc.T("phase.goAround"),
        _ => p.ToString()
    };
}

/// <summary>
/// These texts skip Loc.T, so they stay in Russian whatever language the phase titles use.
/// </summary>
public static class PhaseChangeReasons
{
    /// <summary>
    /// The snake_case tag keeps the reason code visible next to the wording. Thresholds quoted in
    /// the text, such as 40 kt indicated with more than 30 kt ground speed for TakeoffRollSpeed,
    /// are descriptions only, and nothing here checks them. An unlisted reason shows its PascalCase
    /// name with no Russian text.
    /// </summary>
    public static string Text(PhaseChangeReason r) => r switch
    {
        PhaseChangeReason.TaxiMovementOnGround => "покатился по земле (taxi_movement_on_ground)",
        PhaseChangeReason.TakeoffRollSpeed => "на земле разогнался до скорости разбега: приборная ≥ 40 уз при путевой > 30 уз (takeoff_roll_speed)",
        PhaseChangeReason.AirborneAfterTakeoffRoll => "отрыв после разбега (airborne_after_takeoff_roll)",
        PhaseChangeReason.AirborneWithoutTakeoffRoll => "признак полёта БЕЗ разбега — запись начата в воздухе (airborne_without_takeoff_roll)",
        PhaseChangeReason.InitialClimbAltitudeReached => "набрана высота конца начального набора (initial_climb_altitude_reached)",
        PhaseChangeReason.ClimbEndedNoGain => "набор кончился: за окно наблюдения борт почти не поднялся (climb_ended_no_gain)",
        PhaseChangeReason.ResumedSustainedClimb => "снова устойчиво полез вверх (resumed_sustained_climb)",
        PhaseChangeReason.SustainedDescent => "устойчивое снижение (sustained_descent)",
        PhaseChangeReason.LowNearDestination => "низко и в радиусе аэродрома прибытия (low_near_destination)",
        PhaseChangeReason.LowWithoutDestinationContext => "низко, но координат аэродрома нет — удаление НЕ проверено (low_without_destination_context)",
        PhaseChangeReason.LevelledBackHigh => "вернулся на высоту и держит её: ступенька, а не снижение (levelled_back_high)",
        PhaseChangeReason.LandedSustainedOnGround => "выдержанный признак земли (landed_sustained_on_ground)",
        PhaseChangeReason.OnGroundAtDestination => "борт на земле (on_ground_at_destination)",
        PhaseChangeReason.SustainedClimbAfterApproach => "устойчивый набор с захода (sustained_climb_after_approach)",
        PhaseChangeReason.SustainedClimbAfterTouchdown => "устойчивый набор с пробега, touch-and-go (sustained_climb_after_touchdown)",
        PhaseChangeReason.ReturnedToDescentLow => "снова низко и устойчиво снижается (returned_to_descent_low)",
        PhaseChangeReason.SlowedToTaxiSpeed => "замедлился до рулёжной скорости (slowed_to_taxi_speed)",
        PhaseChangeReason.StoppedEngineShutDown => "встал и заглушил двигатель (stopped_engine_shut_down)",
        PhaseChangeReason.SeededByAircraftState => "запись возобновлена в воздухе, стадия взята по борту (seeded_by_aircraft_state)",
        _ => r.ToString()
    };
}

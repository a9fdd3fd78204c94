namespace ValdaTec.Flight;

/// <summary>
/// Tolerances the engine checks every enabled rule against.
/// </summary>
public sealed record CheckLimits(
    double PitchMinDeg,
    double PitchMaxDeg,
    double BankMaxDeg,
    double GForceMax,
    double TaxiSpeedMaxKt,
    double TakeoffPitchMaxDeg,
    double GearUpAgl,
    double SpeedBelowGateLimitKt,
    double SpeedGateMsl,
    double FlapsUpAgl,
    double LandingLightOffMsl,
    double AppPitchMinDeg,
    double AppPitchMaxDeg,
    double LandingLightGateAgl,
    double AppConfigGateFt,
    double AppSpeedMaxKt,
    double AppSpeedGateFt,
    double StowedPct,
    double AfterLandingGraceSeconds,
    double GateSeconds,
    double? OverspeedIasKt = null,
    double GForceFlapsMax = 2.0,
    bool FlapsAsDesired = false)
{
    /// <summary>Max allowed G at the given flaps percentage, from <see cref="GForceMax"/>
    /// and <see cref="GForceFlapsMax"/>.</summary>
    public double GForceMaxAt(double flapsPct) =>
        RuleEvaluator.GForceLimit(flapsPct, GForceMax, GForceFlapsMax);

    /// <summary>The flap-extended G ceiling: the lower of <see cref="GForceMax"/> and
    /// <see cref="GForceFlapsMax"/>.</summary>
    public double GForceFlapsLimit => Math.Min(GForceMax, GForceFlapsMax);
}

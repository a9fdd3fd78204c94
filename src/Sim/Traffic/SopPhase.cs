/*
 * Lists the phases of a flight from a cold stand to a stopped taxi-in, numbered 0 to 13.
 */
namespace ValdaTec.Sim.Traffic;

/// <summary>
/// 一次飞行从机位到机位的各个阶段。
/// </summary>
public enum SopPhase
{
    /// <summary>
    /// The explicit numbers keep each phase's integer value fixed if the members are reordered.
    /// StandCold is the default value.
    /// </summary>
    StandCold             = 0,
    StandBeforeDeparture  = 1,
    TaxiOut               = 2,
    HoldingShort          = 3,
    TakeoffRoll           = 4,
    InitialClimb          = 5,
    ClimbHigh             = 6,
    Cruise                = 7,
    DescentLow            = 8,
    Approach              = 9,
    Rollout               = 10,
    Vacate                = 11,
    TaxiIn                = 12,
    TaxiInStopped         = 13,
}

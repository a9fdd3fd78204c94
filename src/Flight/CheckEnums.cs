namespace ValdaTec.Flight;

/// <summary>Live or final status of one check.</summary>
public enum CheckStatus { Pending, Passed, Warning, Failed, NotApplicable }

/// <summary>Checklist stage a check belongs to, in flight order.</summary>
public enum CheckStage { General, TaxiOut, Takeoff, InitialClimb, Climb, InitialApproach, Approach, TaxiIn }

/// <summary>One item of the cockpit readout.</summary>
public enum CockpitItem
{
    NavLight, BeaconLight, TaxiLight, LandingLight, StrobeLight, Flaps, Gear, SpoilersArmed, Transponder,
}

/// <summary>Why a check is not applicable (texts checks.na.*).</summary>
public enum NaReason
{
    ProfileOff, ChannelSilent, LandingLightNotExposed, StageMissed, RecordingEnded, GearFixed,
    FlapsAsDesired, TaxiInEndedEarly,
}

/// <summary>A cockpit channel an aircraft profile maps to simulator variables.</summary>
public enum Feature
{
    XpdrModeOn, XpdrCode, SpoilersArmed, LandingLight, TaxiLight, StrobeLight, BeaconLight, NavLight,
}

/// <summary>A rule limit resolved through the profile, category and default chain.</summary>
public enum Threshold
{
    PitchMaxDeg, PitchMinDeg, BankMaxDeg, GForceMax, GForceFlapsMax, TakeoffPitchMaxDeg, GearUpAgl,
    FlapsUpAgl, TaxiSpeedMaxKt, AppSpeedGateFt, AppSpeedMaxKt, AppConfigGateFt, AppPitchMinDeg,
    AppPitchMaxDeg,
}

/// <summary>What a stabilized-approach gate found out of order.</summary>
public enum GateMiss { Gear, Flaps, Spoilers, SinkRate, Bank }

/// <summary>How a session was closed.</summary>
public enum ClosureKind { Closed, BookingCancelled, Filed, Restarted }

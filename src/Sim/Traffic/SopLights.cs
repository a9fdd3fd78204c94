namespace ValdaTec.Sim.Traffic;

/// <summary>Pure traffic light/system configuration: exterior lights per flight phase and daylight,
/// plus gear, flaps, spoilers and engines. Inputs are the position the server computed; everything here
/// is deterministic over (item, pose, utc).</summary>
public static class SopLights
{
    public const double LowFt = 10000;              // lights-on-below-10,000 SOP
    public const double LowFtNorthAmerica = 18000;  // low-altitude boundary used in North America
    public const double BeaconBeforeDepartureSec = 300;  // beacon on 5 minutes before scheduled departure
    public const double StoppedKt = 1.5;            // below this a moving item counts as holding short / stopped
    public const double VacateSec = 40;             // the last 40 s of the taxi-in estimate count as vacating the runway
    public const double ClimbFpm = 300;

    /// <summary>The configuration for one item: a phase table lookup for the lights, then gear/flaps/spoilers
    /// where the server carried them (defaults otherwise — see <see cref="TrafficConfig.From"/>), engines
    /// off on stand.</summary>
    public static TrafficConfig For(ValdaTec.Api.TrafficItemDto item, TrafficPose pose, DateTime utc)
    {
        bool night = TrafficSolar.IsNight(pose.Lat, pose.Lon, utc);
        var phase = PhaseOf(item, pose);
        bool gearDown = item.Gear.HasValue ? item.Gear.Value >= 0.5 : (pose.OnGround || TrafficConfig.GuessGearDown(item, pose));  // guess when posted field is null: see TrafficConfig.From
        double flaps = item.FlapsPct is { } f ? Math.Clamp(f / 100, 0, 1) : 0;
        double spoilers = item.SpoilersPct is { } sp ? Math.Clamp(sp / 100, 0, 1) : 0;
        // On stand the engines are always off, whatever the posted value says; everywhere else a
        // missing value means running.
        bool engines = !item.OnStand && (item.Engines ?? true);
        // The table gives only the lights; the four system values are replaced here because L
        // fills them with placeholders.
        return Table(phase, night) with
        {
            GearDown = gearDown,
            Flaps = flaps,
            Spoilers = spoilers,
            Engines = engines,
        };
    }

    /// <summary>
    /// Unlisted phases, including StandOff, fall to the default arm with nav only. The logo column
    /// is often the night flag, so the logo light shows only after dark in those phases.
    /// </summary>
    public static TrafficConfig Table(SopPhase p, bool night) => p switch
    {
        //                       nav    beacon strobe landing taxi  logo   wing   turnoff    (gear/flaps/spoilers applied by For)
        SopPhase.StandCold         => L(true,  false, false, false, false, night),
        SopPhase.StandBeforeDeparture => L(true, true,  false, false, false, night),
        SopPhase.TaxiOut           => L(true,  true,  false, false, true,  night, turnoff: true),
        SopPhase.HoldingShort      => L(true,  true,  false, false, false, night, turnoff: true),
        SopPhase.TakeoffRoll       => L(true,  true,  true,  true,  true,  true,  turnoff: true),
        SopPhase.InitialClimb      => L(true,  true,  true,  true,  false, true),
        SopPhase.ClimbHigh         => L(true,  true,  true,  false, false, false),
        SopPhase.Cruise            => L(true,  true,  true,  false, false, false),
        SopPhase.DescentLow        => L(true,  true,  true,  true,  false, true,  night),
        SopPhase.Approach          => L(true,  true,  true,  true,  true,  true,  night, turnoff: true),
        SopPhase.Rollout           => L(true,  true,  true,  true,  true,  true,  turnoff: true),
        SopPhase.Vacate            => L(true,  true,  false, false, true,  night, turnoff: true),
        SopPhase.TaxiIn            => L(true,  true,  false, false, true,  night),
        SopPhase.TaxiInStopped     => L(true,  true,  false, false, false, night),
        _                          => L(true,  false, false, false, false, false), // StandOff: dark
    };

    /// <summary>A phase's lights, with gear down, flaps and spoilers retracted and engines running;
    /// <see cref="For"/> overrides those four.</summary>
    private static TrafficConfig L(bool nav, bool beacon, bool strobe, bool landing, bool taxi, bool logo = false, bool wing = false, bool turnoff = false)
        => new(nav, beacon, strobe, landing, taxi, GearDown: true, Flaps: 0, Spoilers: 0, Engines: true, Logo: logo, Wing: wing, Turnoff: turnoff);

    public static SopPhase PhaseOf(ValdaTec.Api.TrafficItemDto item, TrafficPose pose)
    {
        // On stand the phase depends only on departure time: the beacon comes on at 300 s or less
        // before departure, a departure time that has already passed included. A missing time
        // means cold.
        if (item.OnStand)
            return item.DepartInSec is { } d && d <= BeaconBeforeDepartureSec ? SopPhase.StandBeforeDeparture : SopPhase.StandCold;
        bool stopped = pose.GsKt < StoppedKt;
        if (item.OnTaxi)
        {
            // Vacate takes priority over stopped: in the last 40 s of the estimate, e.g. total 300
            // and elapsed 270, the item is vacating even when it is standing still. Both times
            // have to be present.
            if (item.TaxiIn)
                return item.TaxiTotalSec is { } tt && item.TaxiSec is { } ts && tt - ts < VacateSec
                    ? SopPhase.Vacate
                    : (stopped ? SopPhase.TaxiInStopped : SopPhase.TaxiIn);
            return stopped ? SopPhase.HoldingShort : SopPhase.TaxiOut;
        }
        // Any runway ground phase other than exactly "rollout" is treated as a takeoff roll.
        if (item.OnRunway)
            return item.GroundPhase == "rollout" ? SopPhase.Rollout : SopPhase.TakeoffRoll;
        if (pose.OnGround)   // ground-phase fallback: off the runway and the taxiway — treat as taxiing in
            return stopped ? SopPhase.TaxiInStopped : SopPhase.TaxiIn;
        double low = TrafficRegion.IsNorthAmerica(pose.Lat, pose.Lon) ? LowFtNorthAmerica : LowFt;  // below 18,000 ft in North America, below 10,000 elsewhere
        bool gearDown = item.Gear.HasValue ? item.Gear.Value >= 0.5 : TrafficConfig.GuessGearDown(item, pose);
        // This is checked before altitude and climb rate, so an airborne item with its gear down
        // always counts as on approach, even at cruise altitude or while climbing.
        if (gearDown) return SopPhase.Approach;   // gear down airborne: on approach
        // A vertical speed of exactly 300 fpm does not count as climbing.
        bool climbing = item.VsFpm > ClimbFpm;
        if (pose.AltFt < low)
            return climbing ? SopPhase.InitialClimb : SopPhase.DescentLow;
        return climbing ? SopPhase.ClimbHigh : SopPhase.Cruise;
    }
}

/*
 * Unit tests for three parts of the flight model, each run without a simulator. The phase tracker
 * is driven by the test connector's scripted flight in half-second steps and must visit the
 * expected phases in order. The rule evaluator gets hand-built frames, showing one check that
 * passes on a phase change and one that fails under a sustained condition. The aircraft profile
 * lookup maps titles to profile ids and resolves per-feature variable sources with and without the
 * bridge.
 */
using ValdaTec.Flight;
using ValdaTec.Sim;

namespace ValdaTec.Tests;

public class FlightModelTests
{
    [Fact]
    public void PhaseTrackerWalksTheTestSourceFlight()
    {
        var source = new TestSimConnector();
        var tracker = new PhaseTracker();
        // The starting phase goes in before any event fires, so the list begins with Preflight
        // even though Changed is raised only on transitions.
        var seen = new List<Phase> { tracker.Current };
        double t = 0;
        tracker.Changed += (_, to, _, _) => seen.Add(to);
        // The handler reads t through the closure, so each frame is stamped with the loop's
        // current time; Tick raises FrameReceived.
        source.FrameReceived += f => tracker.Update(f, t);
        // 171 ticks from 0 to 85 s in 0.5 s steps cover the whole scripted flight.
        for (; t <= 85; t += 0.5) source.Tick(t);

        Assert.Equal([Phase.Preflight, Phase.TaxiOut, Phase.Takeoff, Phase.InitialClimb, Phase.Climb,
            Phase.Rollout, Phase.TaxiIn], seen);
        Assert.True(tracker.HasLanded);
    }

    [Fact]
    public void RuleEvaluatorPassesTaxiLightsAndFailsASustainedBank()
    {
        var rules = new RuleEvaluator();
        static SimFrame Frame(bool onGround, double bank = 0) => new()
        {
            Lat = 55.97, Lon = 37.41, OnGround = onGround, AltitudeAglFt = onGround ? 0 : 1500,
            AltitudeMslFt = onGround ? 600 : 2100, GroundSpeedKt = onGround ? 12 : 180, IasKt = onGround ? 10 : 180,
            GearDown = true, NavLight = true, BeaconLight = true, TaxiLight = true, GForce = 1, BankDeg = bank,
            EngineRunning = true,
        };
        double t = 0;
        // Twenty taxi frames with the taxi light on leave the check Pending; it is settled only
        // when the phase moves on to Takeoff.
        for (; t < 10; t += 0.5) rules.Feed(Phase.TaxiOut, Frame(true), t);
        Assert.Equal(CheckStatus.Pending, rules.StatusOf("taxi_lights"));
        rules.Feed(Phase.Takeoff, Frame(true), t);
        Assert.Equal(CheckStatus.Passed, rules.StatusOf("taxi_lights"));

        // A 45° bank held from 10.5 s to 19.5 s is long enough for bank_max to fail, while the
        // earlier pass of taxi_lights stays out of the violations.
        for (t += 0.5; t < 20; t += 0.5) rules.Feed(Phase.InitialClimb, Frame(false, bank: 45), t);
        Assert.Equal(CheckStatus.Failed, rules.StatusOf("bank_max"));
        Assert.Contains("bank_max", rules.Violations);
        Assert.DoesNotContain("taxi_lights", rules.Violations);
    }

    [Fact]
    public void AircraftProfilesPickTheProfileOfATitle()
    {
        Assert.Equal("fenix-a320", AircraftProfiles.Match("FenixSim A320 CFM").Id);
        Assert.Equal("pmdg-737", AircraftProfiles.Match("PMDG 737-800 Air Berlin").Id);
        Assert.Equal("ms-atr", AircraftProfiles.Match("ATR 72-600").Id);
        Assert.Equal("default", AircraftProfiles.Match("Some Homebuilt").Id);
        // A null title falls back to the default profile rather than throwing.
        Assert.Equal("default", AircraftProfiles.Match(null).Id);

        // Fenix reads its armed spoilers from an L: variable; without the bridge the default A: source stands in.
        var fenix = AircraftProfiles.Match("FenixSim A320 CFM");
        Assert.Equal("L:A_FC_SPEEDBRAKE", AircraftProfiles.Resolve(fenix, Feature.SpoilersArmed, true)!.Vars[0]);
        Assert.Equal("A:SPOILERS ARMED", AircraftProfiles.Resolve(fenix, Feature.SpoilersArmed, false)!.Vars[0]);
        // The ATR switches its transponder feature off on purpose: nothing falls through.
        Assert.Null(AircraftProfiles.Resolve(AircraftProfiles.Match("ATR 72-600"), Feature.XpdrModeOn, true));
    }
}

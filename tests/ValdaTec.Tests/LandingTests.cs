/*
 * Tests for landing measurement and event reporting. The first drives a full TelemetryMonitor over
 * the test connector's flight with an injected clock and checks the landing figures. The next two
 * feed a LandingAnalyzer hand-made burst samples: a hop becomes a bounce of one landing, and
 * contacts that are no landing are rejected. The last drives an EventDetector, showing that forced
 * go-around and crash events drain in order, are also pushed through Emitted, and can be requeued
 * ahead of later events.
 */
using ValdaTec.Api;
using ValdaTec.Flight;
using ValdaTec.Sim;

namespace ValdaTec.Tests;

public class LandingTests
{
    [Fact]
    public async Task MonitorFollowsTheTestFlightToALandingMeasuredFromTheBurst()
    {
        Environment.SetEnvironmentVariable("VAT_DEBUGLOG_DIR", Directory.CreateTempSubdirectory("vat-mon").FullName);
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        double now = 0;
        var sim = new TestSimConnector();
        // The monitor's clock is start plus the loop's now, so time advances only as the loop sets
        // now.
        using var monitor = new TelemetryMonitor(() => start.AddSeconds(now));
        var phases = new List<Phase>();
        monitor.Updated += () => { if (phases.Count == 0 || phases[^1] != monitor.CurrentPhase) phases.Add(monitor.CurrentPhase); };

        await monitor.StartAsync(sim);
        sim.Disconnect();  // the test drives the clock itself
        // 171 ticks at 0.5 s reach 85 s, the same span as the phase tracker test.
        for (int i = 0; i <= 170; i++) { now = i * 0.5; sim.Tick(now); }

        // LandingFpm is reported as a positive rate, while WorstFinal keeps the signed vertical
        // speed, -150.
        Assert.Equal(150, monitor.LandingFpm);
        Assert.Equal(1.12, monitor.LandingG);
        Assert.Equal(-150, monitor.WorstFinal?.Fpm);
        Assert.Equal(1.12, monitor.WorstFinal?.N);
        var landing = monitor.LastLanding;
        Assert.NotNull(landing);
        // The landing at T = 71 is a single touchdown without a bounce.
        Assert.Equal((71, 150, 1, false), (landing.T, landing.Fpm, landing.Touchdowns, landing.Bounced));
        // The demo's cruise and descent are shorter than the tracker's windows for them.
        Assert.Equal([Phase.Preflight, Phase.TaxiOut, Phase.Takeoff, Phase.InitialClimb, Phase.Climb, Phase.Rollout, Phase.TaxiIn], phases);
    }

    /// <summary>
    /// Builds a burst sample with T equal to SimT and fixed airspeed and pitch; only height,
    /// vertical speed, ground flag, load and slew vary between the tests.
    /// </summary>
    private static BurstSample Sample(double t, double agl, double vs, bool onGround, double g = 1, bool slew = false) =>
        new() { T = t, SimT = t, AglFt = agl, VsFpm = vs, OnGround = onGround, G = g, IasKt = 130, PitchDeg = 3, Slew = slew };

    [Fact]
    public void SecondContactAfterAHopIsABounceOfTheSameLanding()
    {
        var landing = new LandingAnalyzer();
        var captured = new List<double>();
        landing.TouchdownCaptured = captured.Add;
        // One hundred airborne samples descend from 30 ft at -180 fpm, giving the analyzer an
        // approach before the first contact.
        for (double t = 0; t < 10; t += 0.1) landing.Feed(Sample(t, 30 - 3 * t, -180, false));
        landing.Feed(Sample(10, 0, -180, true, 1.3));
        // A climb at +240 fpm right after contact is the hop; the 240 comes back as
        // BounceExcessFpm.
        landing.Feed(Sample(10.2, 1, 240, false));
        landing.Feed(Sample(10.8, 2, -420, false));
        // The second contact comes 0.8 s later at -420 fpm and 1.5 G, and it joins the first
        // landing instead of starting a new one.
        landing.Feed(Sample(11, 0, -420, true, 1.5));
        // A still sample at 15 s leaves the analyzer settling until Complete is called.
        landing.Feed(Sample(15, 0, 0, true));

        Assert.True(landing.Settling);
        var touchdowns = landing.Complete();
        Assert.Equal([10.0, 11.0], captured);
        Assert.Equal([-180, -420], touchdowns.Select(t => t.Fpm));
        var group = landing.LastLanding!;
        Assert.True(group.Bounced);
        // The group reports the worse of its two contacts: 420 fpm as a positive number, with the
        // 1.5 G of the second contact.
        Assert.Equal((2, 420, 1.5, 240), (group.Touchdowns, group.Fpm, group.LoadFactor, group.BounceExcessFpm));
        Assert.Equal(-420, landing.WorstFinal?.Fpm);
        Assert.False(landing.Settling);
    }

    [Fact]
    public void ContactsThatAreNoLandingAreRejectedAndBarTheFallback()
    {
        var landing = new LandingAnalyzer();
        // A flag flicker on the runway, then a contact while the aircraft is slewed.
        landing.Feed(Sample(0, 0, 0, true));
        // A 0.1 s lift-off to 1 ft with zero vertical speed is the flicker; it and the slewed
        // contact are the two rejected contacts.
        landing.Feed(Sample(0.1, 1, 0, false));
        landing.Feed(Sample(0.2, 0, 0, true));
        landing.Feed(Sample(1, 40, -300, false, slew: true));
        landing.Feed(Sample(1.1, 0, -300, true, slew: true));

        Assert.Empty(landing.Complete());
        Assert.Equal(2, landing.RejectedContacts);
        // After rejected contacts the fallback is barred, so Complete yields nothing and
        // LastLanding stays null.
        Assert.False(landing.FallbackAllowed);
        Assert.Null(landing.LastLanding);
    }

    [Fact]
    public void GoAroundAndCrashBecomeTrackEventsInOrder()
    {
        var detector = new EventDetector();
        var emitted = new List<TrackEventDto>();
        detector.Emitted = emitted.Add;
        var frame = new SimFrame();
        // Neither feed adds a PHASE event here, and with ForceGoAround at the same time the drain
        // holds a single GO_AROUND.
        detector.Feed(1, Phase.Approach, frame);
        detector.Feed(2, Phase.GoAround, frame);
        detector.ForceGoAround(2);
        detector.ForceCrash(9.5);

        var events = detector.Drain();
        Assert.Equal(["GO_AROUND", "CRASH"], events.Select(e => e.Type));
        Assert.Equal([2.0, 9.5], events.Select(e => e.T));
        Assert.Equal(events, emitted);
        // Drain empties the queue, so a second call returns nothing.
        Assert.Empty(detector.Drain());
        // Requeued events go back ahead of the ones found later, so the PHASE event from the Climb
        // feed comes after them.
        detector.Requeue(events);
        detector.Feed(3, Phase.Climb, frame);
        Assert.Equal(["GO_AROUND", "CRASH", "PHASE"], detector.Drain().Select(e => e.Type));
    }
}

using System.Collections.Concurrent;
using System.Net;
using ValdaTec.Config;
using ValdaTec.Flight;
using ValdaTec.Localization;
using ValdaTec.Sim;
using XPlaneStub;

namespace ValdaTec.Tests;

/// <summary>The X-Plane connector against the stand-in simulator on 127.0.0.1.</summary>
public class XPlaneSimConnectorTests
{
    private static readonly Airport Uuee = Airport.Parse("UUEE"), Ulli = Airport.Parse("ULLI");

    /// <summary>Says the stand-in's process owns the port exactly while the stand-in runs.</summary>
    private sealed class StandInWatch(XPlaneStandIn sim) : ISimProcessWatch
    {
        /// <summary>
        /// OwnerPid answers a fixed pid only while sim.Running is true, and Alive follows the same
        /// flag, so sim.Stop() reads as the port's owner being gone.
        /// </summary>
        public int? OwnerPid(IPEndPoint ep) => sim.Running ? 4242 : null;
        public bool? Alive(int pid) => sim.Running;
    }

    /// <summary>
    /// Both answers are null, so the connector can't learn whether the sim still owns its port.
    /// </summary>
    private sealed class BlindWatch : ISimProcessWatch
    {
        public int? OwnerPid(IPEndPoint ep) => null;
        public bool? Alive(int pid) => null;
    }

    /// <summary>
    /// The connector reads sim.Port here, so the sim must already be started.
    /// </summary>
    private static XPlaneSimConnector Connector(XPlaneStandIn sim, ISimProcessWatch? watch = null) =>
        new(new AppConfig { XPlaneHost = "127.0.0.1", XPlanePort = sim.Port }, watch ?? new StandInWatch(sim))
        { SilentAfter = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Polls every 20 ms until done() holds or the deadline passes, then checks done() once more,
    /// so a condition met right at the deadline still passes.
    /// </summary>
    private static async Task Until(Func<bool> done, double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until) await Task.Delay(20);
        Assert.True(done(), "timed out");
    }

    /// <summary>Whether a status line is the text under <paramref name="key"/>, whatever its number.</summary>
    private static bool Is(string line, string key) => line.EndsWith(Loc.T(key).Split('}')[^1]);

    [Fact]
    public async Task FramesFollowTheStandInsWholeFlight()
    {
        // Fixes the locale to English before the connector produces any text.
        await HeadlessApp.Run(() => { Loc.SetManual("en"); return Task.CompletedTask; });
        // TimeScale 200 lets the whole gate-to-gate flight finish within the 60-second wait below.
        using var sim = new XPlaneStandIn(Uuee, Ulli) { TimeScale = 200 };
        sim.Start(0);
        using var conn = Connector(sim);
        var frames = new ConcurrentQueue<SimFrame>();
        var bursts = new ConcurrentQueue<BurstFrame>();
        var runs = new ConcurrentQueue<RunFrame>();
        conn.FrameReceived += frames.Enqueue;
        conn.BurstFrameReceived += bursts.Enqueue;
        conn.RunFrameReceived += runs.Enqueue;
        // The phase tracker on the stand-in's clock, as the frames run in simulated time.
        var tracker = new PhaseTracker();
        // Seeded with the current phase so Preflight is recorded even though no Changed event
        // reports it.
        var phases = new List<Phase> { tracker.Current };
        tracker.Changed += (_, to, _, _) => phases.Add(to);
        // Updates use sim.Flight.T rather than wall time, because the frames follow the scaled
        // simulated clock.
        conn.FrameReceived += f => tracker.Update(f, sim.Flight.T);
        await conn.ConnectAsync(CancellationToken.None);
        Assert.True(conn.IsConnected);
        // LastOrDefault() gives null before any frame arrives, and null == false is false, so the
        // wait goes on until a real frame shows the engine stopped.
        await Until(() => sim.Flight.Phase == FlightPhase.Done && frames.LastOrDefault()?.EngineRunning == false, 60);

        // The sequence must match exactly: a skipped, repeated or reordered phase fails.
        Assert.Equal([Phase.Preflight, Phase.TaxiOut, Phase.Takeoff, Phase.InitialClimb, Phase.Climb, Phase.Cruise,
            Phase.InitialApproach, Phase.Approach, Phase.Rollout, Phase.TaxiIn, Phase.Done], phases);
        Assert.True(tracker.HasLanded);
        var all = frames.ToArray();
        Assert.Equal(Uuee.Lat, all[0].Lat, 0.05);
        Assert.Equal(Uuee.Lon, all[0].Lon, 0.05);
        Assert.Equal(Ulli.Lat, all[^1].Lat, 0.05);
        Assert.Equal(Ulli.Lon, all[^1].Lon, 0.05);
        Assert.True(all[0].OnGround && all[^1].OnGround && all[^1].ParkingBrake);
        // The highest altitude must reach the flight's CruiseFt within 100 ft.
        Assert.Equal(sim.Flight.CruiseFt, all.Max(f => f.AltitudeMslFt), 100.0);
        Assert.Contains(all, f => !f.OnGround && f.VerticalSpeedFpm > 1500 && !f.GearDown);
        Assert.Contains(all, f => !f.OnGround && f.VerticalSpeedFpm < -1500);
        Assert.Contains(all, f => f.AltitudeAglFt is > 500 and < 2000 && f.GearDown && f.SpoilersArmed && f.FlapsPercent > 50);
        Assert.Contains(all, f => f.GroundSpeedKt > 400 && f.IasKt > 250 && f.Mach > 0.6);
        // At least 1000 kg of fuel must be burned between the first and last frame.
        Assert.True(all[0].FuelKg > all[^1].FuelKg + 1000);
        Assert.Contains(all, f => f.XpdrMode == XpdrModeKind.Alt && f.XpdrCode == 2000 && f.TransponderOn);
        Assert.Equal(2, all[0].EngineCount);

        // Bursts only in the landing window, at a higher rate than the frames.
        Assert.NotEmpty(bursts);
        // Every burst must be on the ground or below 2500 ft AGL.
        Assert.All(bursts, b => Assert.True(b.OnGround || b.AltitudeAglFt < 2500));
        Assert.Contains(bursts, b => b.OnGround);
        // With two engines, the third N1 slot is null.
        Assert.Contains(runs, r => r.EngineKind == RunEngineKind.Jet && r.N1[0] > 60 && r.N1[2] is null);
    }

    [Fact]
    public async Task MonitorMeasuresTheStandInsLandingFromTheBurst()
    {
        // Points the debug log at a fresh temp directory before the monitor is created.
        Environment.SetEnvironmentVariable("VAT_DEBUGLOG_DIR", Directory.CreateTempSubdirectory("vat-xp").FullName);
        using var sim = new XPlaneStandIn(Uuee, Ulli) { TimeScale = 3 };
        // The flight is advanced to the flare before the sim starts, so the stream opens just
        // ahead of touchdown.
        sim.Flight.RunTo(FlightPhase.Flare);
        sim.Start(0);
        using var conn = Connector(sim);
        var bursts = new ConcurrentQueue<BurstFrame>();
        conn.BurstFrameReceived += bursts.Enqueue;
        using var monitor = new TelemetryMonitor();
        // The monitor is started on the connector; this test never calls ConnectAsync itself.
        await monitor.StartAsync(conn);
        await Until(() => sim.Flight.Phase >= FlightPhase.TaxiIn && monitor.LastLanding is not null, 15);

        var list = bursts.ToList();
        // td is the first burst on the ground, so list[td - 1] is the last airborne sample.
        var td = list.FindIndex(b => b.OnGround);
        Assert.True(td > 20, $"{td} airborne samples before the touchdown");
        Assert.Equal(sim.Flight.TouchdownFpm!.Value, list[td - 1].VerticalSpeedFpm, 5.0);
        // The monitor reports the sink rate as a positive magnitude, hence the Math.Abs.
        Assert.Equal(Math.Abs(sim.Flight.TouchdownFpm.Value), monitor.LandingFpm!.Value, 10.0);
        Assert.Equal(1.15, monitor.LandingG!.Value, 0.03);
        // The run must count one touchdown, with no bounce.
        Assert.Equal(1, monitor.LastLanding!.Touchdowns);
    }

    [Fact]
    public async Task AircraftStringsAreRead()
    {
        using var sim = new XPlaneStandIn(Uuee, Ulli);
        sim.Start(0);
        using var conn = Connector(sim);
        SimFrame? last = null;
        conn.FrameReceived += f => last = f;
        await conn.ConnectAsync(CancellationToken.None);
        // The aircraft strings can arrive after the first frames, so the test waits for
        // AircraftIdent rather than for any frame.
        await Until(() => last?.AircraftIdent is not null, 10);

        var ident = last!.AircraftIdent!;
        Assert.Equal(StandInFlight.AcfPath, ident.Path);
        Assert.Equal(StandInFlight.AcfUiName, ident.UiName);
        Assert.Equal(StandInFlight.AcfAuthor, ident.Author);
        Assert.Equal(StandInFlight.AcfDescrip, ident.Descrip);
        Assert.Equal(StandInFlight.AcfUiName, last.AircraftTitle);
        Assert.Equal(StandInFlight.AcfIcao, last.AircraftIcaoType);
        // The string subscriptions are closed once read: only the dataref set stays.
        await Until(() => !Enumerable.Range(XPlaneAcfStrings.Base, XPlaneAcfStrings.Total).Any(sim.Subscribed), 3);
    }

    [Fact]
    public async Task SilenceIsToldApartFromAClosedSim()
    {
        await HeadlessApp.Run(() => { Loc.SetManual("en"); return Task.CompletedTask; });
        using var sim = new XPlaneStandIn(Uuee, Ulli);
        sim.Start(0);
        var port = sim.Port;
        using var conn = Connector(sim);
        var said = new ConcurrentQueue<string>();
        var frames = 0;
        conn.Status += said.Enqueue;
        conn.FrameReceived += _ => Interlocked.Increment(ref frames);
        await conn.ConnectAsync(CancellationToken.None);

        // Still owning its port: waited for, and welcomed back.
        sim.Silent = true;
        // While the watch still reports an owner, silence is reported as "xplane.silent" once
        // SilentAfter passes.
        await Until(() => said.Any(s => Is(s, "xplane.silent")), 5);
        // This waits well past SilentAfter to show that silence alone never drops the connection.
        await Task.Delay(1500);
        Assert.True(conn.IsConnected);
        sim.Silent = false;
        await Until(() => said.Any(s => Is(s, "xplane.back")), 5);
        // A silence that ends must not have been reported as stale.
        Assert.DoesNotContain(said, s => Is(s, "xplane.stale"));

        // Closed: stale, and found again once it is back on its port.
        sim.Stop();
        // With no owner reported, stale follows quickly and the connection drops.
        await Until(() => said.Any(s => Is(s, "xplane.stale")), 5);
        Assert.False(conn.IsConnected);
        // The sim restarts on the same port, which is the one in the connector's config.
        sim.Start(port);
        await Until(() => conn.IsConnected, 10);
        var resumed = frames;
        await Until(() => frames > resumed + 3, 5);
        // "xplane.connected" must appear exactly twice: once at first contact and once after the
        // restart.
        Assert.Equal(2, said.Count(s => s == Loc.T("xplane.connected")));

        // A watch that can't tell waits out the longer backstop before calling it closed.
        using var blind = new XPlaneSimConnector(new AppConfig { XPlaneHost = "127.0.0.1", XPlanePort = port }, new BlindWatch())
        { SilentAfter = TimeSpan.FromSeconds(0.5), StaleAfter = TimeSpan.FromSeconds(2) };
        var blindSaid = new ConcurrentQueue<string>();
        blind.Status += blindSaid.Enqueue;
        // This connector has SilentAfter 0.5 s and StaleAfter 2 s. It must report silence and stay
        // connected, then report stale only after the longer backstop.
        await blind.ConnectAsync(CancellationToken.None);
        sim.Silent = true;
        await Until(() => blindSaid.Any(s => Is(s, "xplane.silent")), 3);
        Assert.True(blind.IsConnected);
        await Until(() => blindSaid.Any(s => Is(s, "xplane.stale")), 4);
    }
}

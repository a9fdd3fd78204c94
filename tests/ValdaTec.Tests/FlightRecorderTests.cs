/*
 * These tests fly the program's FlightRecorder over a scripted TestSimConnector against a StandIn
 * server, with the test setting the recorder's clock. Fly sets the shared _now field before each
 * sim tick, so recorder timestamps follow simulated seconds. The scenarios are a normal flight
 * recorded, uploaded and filed; a submission that cannot reach the server and is later delivered
 * from its journal; stick-axis learning and a replay of its reads; and a restart mid-flight that
 * resumes from the on-disk anchor into the same session. Each test gets a fresh profile root, and
 * the collection keeps tests that share that environment variable from running at once.
 */
using System.Diagnostics;
using ValdaTec.Api;
using ValdaTec.Flight;
using ValdaTec.Sim;

namespace ValdaTec.Tests;

/// <summary>The program's own FlightRecorder flying the test source against the backend stand-in,
/// with the recorder's clock driven by the test.</summary>
[Collection("Profile root")]   // the process-wide VAT_PROFILE_ROOT is set per test
public class FlightRecorderTests
{
    /// <summary>
    /// The booked flight every scenario starts from.
    /// </summary>
    const string MoscowToPulkovo = "6f1c2a10-3b4d-4e5f-8a9b-0c1d2e3f4a51";

    /// <summary>
    /// Simulated seconds, read by the recorder through TimestampForTest; Fly advances it before
    /// each tick.
    /// </summary>
    double _now;

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets an empty temp profile root and no
    /// journals or backups from another test.
    /// </summary>
    public FlightRecorderTests() =>
        Environment.SetEnvironmentVariable("VAT_PROFILE_ROOT", Directory.CreateTempSubdirectory("vat-rec").FullName);

    /// <summary>
    /// Converts simulated seconds to Stopwatch ticks; for example, 2.5 s at a Frequency of
    /// 10,000,000 gives 25,000,000.
    /// </summary>
    FlightRecorder Recorder(ApiClient api) =>
        new(api) { TimestampForTest = () => (long)(_now * Stopwatch.Frequency) };

    void Fly(TestSimConnector sim, double from, double to)
    {
        // Both bounds are inclusive and 0.5 is exact in binary, so Fly(sim, 0, 40) ticks 81 times
        // and ends on 40 exactly; callers resume at to + 0.5 so no instant repeats.
        for (var t = from; t <= to; t += 0.5) { _now = t; sim.Tick(t); }
    }

    [Fact]
    public async Task BookedFlightIsRecordedUploadedAndFiledWithTheMeasuredLanding()
    {
        await using var server = await StandIn.StartAsync();
        var api = new ApiClient();
        api.Configure(server.BaseUrl, server.NewKey());
        using var sim = new TestSimConnector();
        using var recorder = Recorder(api);

        // With ownsConnection false, the sim stays with the test, which disposes it through its
        // using.
        await recorder.StartAsync(MoscowToPulkovo, sim, ownsConnection: false);
        Fly(sim, 0, 40);
        // A telemetry send at 40 s; the session's starting fuel checked below is the fuel of this
        // send.
        await recorder.SendTelemetryTickAsync();
        Fly(sim, 40.5, 85);
        var pirep = await recorder.StopAndComplete();

        Assert.Equal(150, recorder.LandingFpm);
        var state = await api.GetSessionStateAsync(recorder.SessionId!);
        Assert.Equal("COMPLETED", state.Status);
        // NextSeq counts uploaded batches, and PointsCount counts the points in them.
        Assert.True(state.NextSeq >= 1 && state.PointsCount > 0, $"track: {state.NextSeq} batches, {state.PointsCount} points");
        Assert.Equal(4809.5, state.FuelStartKg);   // the fuel of the telemetry sent at 40 s
        var filed = (await api.GetHistoryAsync(null)).Items.Single();
        Assert.Equal((pirep.Id, 150, pirep.Grade), (filed.Id, filed.LandingRateFpm, filed.Grade));
    }

    [Fact]
    public async Task SubmissionThatCannotGoUpIsJournaledAndFiledLaterFromTheJournal()
    {
        await using var server = await StandIn.StartAsync();
        var api = new ApiClient();
        var key = server.NewKey();
        api.Configure(server.BaseUrl, key);
        using var sim = new TestSimConnector();
        // Not in a using, because it is disposed explicitly before waiting for its journal to
        // close.
        var recorder = Recorder(api);
        await recorder.StartAsync(MoscowToPulkovo, sim, ownsConnection: false);
        Fly(sim, 0, 85);
        // The path is taken before the failed stop so the journal can be found afterwards.
        var journal = recorder.JournalForTest!.FilePath;

        // Binding port 0 gets a free port from the OS; stopping the listener leaves nothing on it,
        // so requests there are refused.
        using (var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0))
        {
            closed.Start();
            var nowhere = $"http://127.0.0.1:{((System.Net.IPEndPoint)closed.LocalEndpoint).Port}/api/v1";
            closed.Stop();
            api.Configure(nowhere, key);   // the server is gone when the pilot files
            // The refused submission surfaces as SubmissionPendingException instead of completing.
            await Assert.ThrowsAsync<SubmissionPendingException>(() => recorder.StopAndComplete());
        }
        recorder.Dispose();
        // Both the journal and the input segments must be closed before the journal is read for
        // delivery.
        await RecoveryJournalWriter.WaitClosedAsync(journal, default);
        await LandingInputSegments.WaitClosedAsync(journal, default);

        api.Configure(server.BaseUrl, key);
        // Delivery uses the same key, now pointed back at the live server.
        var delivery = await RecoveryService.DeliverHeldAsync(api, journal, default);
        Assert.Equal(RecoveryService.DeliveryStatus.Filed, delivery.Status);
        var state = await api.GetSessionStateAsync(recorder.SessionId!);
        Assert.Equal("COMPLETED", state.Status);
        Assert.True(state.PointsCount > 0);
        Assert.Equal(150, (await api.GetHistoryAsync(null)).Items.Single().LandingRateFpm);
    }

    /// <summary>
    /// Adapts a delegate to IDeviceAxesSource, so the same stick can read live values or dequeue
    /// recorded ones.
    /// </summary>
    sealed class Axes(Func<DeviceAxesSnapshot> read) : IDeviceAxesSource
    {
        public DeviceAxesSnapshot Read() => read();
        public void Dispose() { }
    }

    [Fact]
    public void StickLearnsTheAxisThatFollowsTheSimStickAndAReplayOfItsReadsEndsTheSame()
    {
        DeviceAxis[] axes = [new("044F:B10A/X", "044F:B10A", "Stick", 'X'), new("044F:B10A/Y", "044F:B10A", "Stick", 'Y')];
        double pitch = 0;
        var reads = new List<DeviceAxesSnapshot>();
        // Y is the pitch axis, pushed forward for nose down; X only jitters.
        var live = new DeviceStick(new Axes(() => new(axes, [Math.Sin(pitch * 7) * 0.05, -pitch])), new DeviceAxesFile(), _ => { }, null, false)
            { SnapshotRead = reads.Add };
        // Sets the captured pitch, so the next axis read follows the sim stick: Y reads -pitch and
        // X only jitters around zero.
        ControlsSample Sample(int i)
        {
            pitch = Math.Sin(i / 10.0) * 0.8;
            return new(new ControlInputs { SimStickPitch = pitch }, null, null, false);
        }
        for (var i = 0; i < 60; i++) live.Feed(i, Sample(i), pilotInput: false);   // autopilot: nothing is learned
        Assert.Empty(live.Configuration.Axes);
        // Learning happens only on samples flagged as pilot input.
        for (var i = 0; i < DeviceStick.LearnSamples; i++) live.Feed(i, Sample(i), pilotInput: true);

        var learned = Assert.Single(live.Configuration.Axes);
        // Sign is -1 because the Y axis reads the negated sim pitch.
        Assert.Equal(("044F:B10A/Y", StickRole.Pitch, -1, AxisRef.SimStick), (learned.Key, learned.Role, learned.Sign, learned.Ref));
        pitch = 0.5;
        // With pitch 0.5, Y reads -0.5, and sign -1 gives 0.5 for StickPitch; roll keeps its 0.2
        // because X was not learned, so FromDevice carries only the pitch bit.
        var filled = live.Fill(0, new ControlInputs { StickPitch = 0.1, StickRoll = 0.2 })!;
        Assert.Equal((0.5, 0.2, ControlInputs.DeviceBitPitch), (filled.StickPitch!.Value, filled.StickRoll!.Value, filled.FromDevice));

        // The replay dequeues exactly the snapshots the live stick read, including the one taken
        // by Fill.
        var replayed = new Queue<DeviceAxesSnapshot>(reads);
        var replay = new DeviceStick(new Axes(replayed.Dequeue), new DeviceAxesFile(), _ => { }, null, true);
        for (var i = 0; i < 60; i++) replay.Feed(i, Sample(i), pilotInput: false);
        for (var i = 0; i < DeviceStick.LearnSamples; i++) replay.Feed(i, Sample(i), pilotInput: true);
        Assert.True(replay.CanAdoptLiveSource(live));
        Assert.Empty(replayed.Skip(1));   // the replay read as often as the live stick, bar the Fill
    }

    /// <summary>Records the booked flight into the climb, where the tracker goes down; returns the
    /// session and its recovery journal once both the journal and the input segments are closed.</summary>
    async Task<(string SessionId, string Journal)> CrashInTheClimbAsync(ApiClient api, TestSimConnector sim)
    {
        // Disposed without a clean stop, like a tracker going down mid-climb.
        var first = Recorder(api);
        await first.StartAsync(MoscowToPulkovo, sim, ownsConnection: false);
        Fly(sim, 0, 30);
        // The flush is awaited so the climb's batches reach the server before the recorder is
        // disposed.
        await first.Uploader!.FlushAsync(true);
        var (sessionId, journal) = (first.SessionId!, first.JournalForTest!.FilePath);
        first.Dispose();
        await RecoveryJournalWriter.WaitClosedAsync(journal, default);
        await LandingInputSegments.WaitClosedAsync(journal, default);
        return (sessionId, journal);
    }

    [Fact]
    public async Task RestartMidFlightResumesFromTheAnchorAndCatchesUpIntoTheSameSession()
    {
        await using var server = await StandIn.StartAsync();
        var api = new ApiClient();
        api.Configure(server.BaseUrl, server.NewKey());
        await api.GetMeAsync();
        using var sim = new TestSimConnector();
        var (sessionId, _) = await CrashInTheClimbAsync(api, sim);

        // Restarted, it resumes from the anchor on disk without asking the server first; four
        // hours later it still would, only not silently.
        Assert.NotNull(RecoveryAnchorResolver.Find(api, FlightBackup.Dir, sim.SimKey, DateTime.UtcNow.AddHours(4)).Anchor);
        // Without a later time, the anchor is resolved as a normal prompt restart.
        var anchor = RecoveryAnchorResolver.Find(api, FlightBackup.Dir, sim.SimKey).Anchor!;
        // The resumed recorder's clock restarts at zero, as after a process restart, while sim
        // time continues from 30.5 s.
        _now = 0;
        var resumed = Recorder(api);
        var current = resumed;
        // The hook records the caught-up recorder that takes over, retires the old one and allows
        // the switch.
        resumed.ReplaceRecorder = (old, next, retire) => { current = next; retire(); return true; };
        await resumed.StartFromConfirmedAnchorAsync(anchor, sim);
        resumed.ActivateCachedCapture();
        // Until the server confirms, the resumed recording's identity stays unconfirmed.
        Assert.True(resumed.RecoveryIdentityUnconfirmed);
        Fly(sim, 30.5, 50);
        await resumed.SendTelemetryTickAsync();   // the server confirms: the caught-up recording takes over

        Assert.NotSame(resumed, current);
        Assert.False(current.RecoveryIdentityUnconfirmed);
        Fly(sim, 50.5, 85);
        // The gap around the restart needs approval with the recorder's own proof before the
        // flight can be filed.
        Assert.True(current.TryApproveRecoveryGap(current.RecoveryGapApprovalProof!));
        var pirep = await current.StopAndComplete();

        Assert.Equal(sessionId, current.SessionId);
        Assert.Equal(150, current.LandingFpm);
        // The climb before the restart and the part flown while unconfirmed were replayed into
        // it: one altitude bucket every 5 s from the departure field on, none missing.
        Assert.Equal((600, 18), (current.AltProfile[0], current.AltProfile.Count));
        var state = await api.GetSessionStateAsync(sessionId);
        Assert.Equal("COMPLETED", state.Status);
        var filed = (await api.GetHistoryAsync(null)).Items.Single();
        Assert.Equal((pirep.Id, Guid.Parse(sessionId), 150), (filed.Id, filed.SessionId!.Value, filed.LandingRateFpm));
        current.Dispose();
        // Both are disposed; the retired recorder too.
        resumed.Dispose();
    }

    [Fact]
    public async Task AccountSwitchedAsTheCaughtUpRecordingTakesOverLeavesTheImportUnactivated()
    {
        await using var server = await StandIn.StartAsync();
        var api = new ApiClient();
        api.Configure(server.BaseUrl, server.NewKey());
        await api.GetMeAsync();
        using var sim = new TestSimConnector();
        var (_, journal) = await CrashInTheClimbAsync(api, sim);

        _now = 0;
        var resumed = Recorder(api);
        var current = resumed;
        // The account changes inside the takeover, right after the old recorder is retired, so the
        // caught-up recording answers to another pilot.
        resumed.ReplaceRecorder = (old, next, retire) => { current = next; retire(); api.Configure(server.BaseUrl, server.NewKey("Other Pilot")); return true; };
        await resumed.StartFromConfirmedAnchorAsync(RecoveryAnchorResolver.Find(api, FlightBackup.Dir, sim.SimKey).Anchor!, sim);
        resumed.ActivateCachedCapture();
        Fly(sim, 30.5, 50);
        await resumed.SendTelemetryTickAsync();

        // Under the other account, the caught-up recording's identity is never confirmed.
        Assert.True(current.RecoveryIdentityUnconfirmed);
        current.Dispose();
        resumed.Dispose();
        await RecoveryJournalWriter.WaitClosedAsync(journal, default);
        // Once the journal is closed, it holds no importActivated entry.
        Assert.DoesNotContain("importActivated", File.ReadAllText(journal));
    }
}

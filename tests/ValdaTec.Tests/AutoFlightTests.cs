using System.Diagnostics;
using System.Text.Json.Nodes;
using ValdaTec.Api;
using ValdaTec.Flight;
using ValdaTec.Localization;
using ValdaTec.Sim;
using ValdaTec.Stubs.ApiServer;

namespace ValdaTec.Tests;

/// <summary>Auto mode flying the test source's UUEE→ULLI flight against the backend stand-in,
/// with the recorder's clock driven by the source's own time.</summary>
[Collection("Profile root")]   // the process-wide VAT_PROFILE_ROOT is set per test
public class AutoFlightTests
{
    /// <summary>The test source's frames to the controller, and frames a test sends between them.</summary>
    sealed class Relay : ISimConnector
    {
        /// <summary>
        /// Frames from the source reach FrameReceived subscribers through the constructor's
        /// handler, and Send injects a frame on that same path without the source, so the
        /// controller can't tell the two apart.
        /// </summary>
        public readonly TestSimConnector Source = new();
        public Relay() => Source.FrameReceived += f => FrameReceived?.Invoke(f);
        public void Send(SimFrame f) => FrameReceived?.Invoke(f);
        public string Name => Source.Name;
        public string SimKey => Source.SimKey;
        public bool IsConnected => Source.IsConnected;
        public event Action<SimFrame>? FrameReceived;
        /// <summary>
        /// The burst, crash and status events subscribe straight on the source; only FrameReceived
        /// is re-raised here.
        /// </summary>
        public event Action<BurstFrame>? BurstFrameReceived { add => Source.BurstFrameReceived += value; remove => Source.BurstFrameReceived -= value; }
        public event Action CrashDetected { add => Source.CrashDetected += value; remove => Source.CrashDetected -= value; }
        public event Action<string> Status { add => Source.Status += value; remove => Source.Status -= value; }
        public Task ConnectAsync(CancellationToken ct) => Source.ConnectAsync(ct);
        public void Disconnect() => Source.Disconnect();
        public void Dispose() => Source.Dispose();
    }

    /// <summary>
    /// Holds one test's server, client, controller and simulated clock; _t is the source time in
    /// seconds, which FlyAsync advances and the recorder clock reads.
    /// </summary>
    sealed class Flight : IAsyncDisposable
    {
        public required StandIn Server;
        public required ApiClient Api;
        public readonly Relay Sim = new();
        public TestSimConnector Source => Sim.Source;
        public AutoFlightController Auto = null!;
        /// <summary>
        /// States holds the controller's state changes with consecutive repeats dropped, and Log
        /// holds every controller log line, in arrival order.
        /// </summary>
        public readonly List<AutoState> States = [];
        public readonly List<string> Log = [];
        double _t;

        /// <param name="bookings">How many of the seed's bookings stay: UUEE→ULLI, then ULLI→UUEE.</param>
        public static async Task<Flight> StartAsync(int bookings)
        {
            // The profile root is a new temp folder per flight, and tests in one xUnit collection
            // run one at a time, so no two tests share this variable at once.
            Environment.SetEnvironmentVariable("VAT_PROFILE_ROOT", Directory.CreateTempSubdirectory("auto-").FullName);
            var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(StandInServer.Dir, "seed.json")),
                documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;
            // Removing from the end keeps the seed's order, so bookings: 0 empties the list for
            // the free-flight test.
            var list = seed["bookings"]!.AsArray();
            while (list.Count > bookings) list.RemoveAt(list.Count - 1);
            // The trimmed seed is written to its own temp folder, so the shared seed.json is left
            // unchanged.
            var seedFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "seed.json");
            File.WriteAllText(seedFile, seed.ToJsonString());
            var server = await StandIn.StartAsync(seedFile);
            var api = new ApiClient();
            api.Configure(server.BaseUrl, server.NewKey());
            var f = new Flight { Server = server, Api = api };
            var zero = Stopwatch.GetTimestamp();
            // Every recorder built from now on reads zero plus _t seconds in Stopwatch ticks; at
            // _t = 85 it reads zero + 85 × Stopwatch.Frequency. Recorded times therefore track the
            // source's time, not the wall clock. The hook is set before the controller exists, so
            // every recorder the controller builds gets it.
            FlightRecorder.ConstructedForTest = r => r.TimestampForTest = () => zero + (long)(f._t * Stopwatch.Frequency);
            f.Auto = new AutoFlightController(api, f.Sim);
            // Only a state that differs from the last recorded one is added, so the tests can
            // compare exact sequences.
            f.Auto.Changed += () => { lock (f.States) if (f.States.LastOrDefault() != f.Auto.State) f.States.Add(f.Auto.State); };
            f.Auto.Log += l => { lock (f.Log) f.Log.Add(l); };
            // The bookings are fetched after the trimmed seed is loaded, so the controller sees
            // only the ones left.
            f.Auto.SetBookings(await api.GetBookingsAsync());
            return f;
        }

        /// <summary>Flies on to <paramref name="until"/> seconds, letting each recorder start finish.</summary>
        public async Task FlyAsync(double until)
        {
            // _t keeps its value between calls and runs one step past until: FlyAsync(85) ticks 0,
            // 0.5 … 85 and leaves _t at 85.5, where the next call starts.
            for (; _t <= until; _t += 0.5)
            {
                Source.Tick(_t);
                // A recorder start is awaited, so it sees the frames after it.
                var airborne = AirborneGate.LooksAirborne(Source.FrameAt(_t));
                // This reads as Recorder != null || (Active == null && !airborne). With a booking
                // active, each step waits for a recorder; without one, only an airborne frame
                // waits. Until fails the test after about five seconds.
                await Until(() => Auto.Recorder != null || Auto.Active == null && !airborne);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Clearing the static hook keeps later tests' recorders on the real clock.
            Auto.Dispose();
            FlightRecorder.ConstructedForTest = null;
            await Server.DisposeAsync();
        }
    }

    static async Task Until(Func<bool> done)
    {
        // Polls every 10 ms up to 500 times, about five seconds, then asserts once more, so a
        // condition that is still false fails the test.
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    [Fact]
    public async Task BookedFlightIsDetectedRecordedPreviewedAndFiledWithAGrade()
    {
        await using var flight = await Flight.StartAsync(bookings: 1);
        await flight.FlyAsync(85);
        await Until(() => flight.Auto.Preview != null);
        // The booked flight, VDT101, was matched and not flagged as a diverted arrival.
        Assert.Equal(("VDT101", false), (flight.Auto.Active?.FlightNumber, flight.Auto.DivertedArrival));

        // Stopped straight ahead on the landing runway: not filed until the runway counts as left,
        // which the five minutes after the touchdown settle.
        Assert.Null(await flight.Auto.SubmitAsync(executive: false));
        Assert.Contains(Loc.T("auto.stoppedOnRunway"), flight.Log);
        // Flying on to 372 s passes the five minutes after touchdown, so the same call now files
        // and returns a grade.
        await flight.FlyAsync(372);
        var result = await flight.Auto.SubmitAsync(executive: false);
        Assert.False(string.IsNullOrEmpty(result?.Grade));
        // Armed comes first because a booking was loaded, and Idle follows the filing.
        Assert.Equal([AutoState.Armed, AutoState.Recording, AutoState.AwaitingSubmit, AutoState.Idle], flight.States);
        Assert.Equal("VDT101", flight.Auto.LastFiledChecks?.FlightNumber);
    }

    [Fact]
    public async Task AfterAFilingWithTheEnginesRunningTheNextBookingWaitsForTheAircraftAtRest()
    {
        await using var flight = await Flight.StartAsync(bookings: 2);
        await flight.FlyAsync(372);
        await Until(() => flight.Auto.Preview != null);
        Assert.NotNull(await flight.Auto.SubmitAsync(executive: true));

        // Still at ULLI with the engines running: VDT102 is found there and armed, not started.
        for (var t = 372.5; t <= 380; t += 0.5) flight.Source.Tick(t);
        // These ticks bypass FlyAsync's waits, so a fixed half second gives the controller time to
        // react before the check.
        await Task.Delay(500);
        Assert.Equal((AutoState.Armed, "VDT102", null), (flight.Auto.State, flight.Auto.Active?.FlightNumber, flight.Auto.Recorder));

        // Engines off at rest, then an engine start: the next flight is recorded.
        var at = flight.Source.FrameAt(380);
        // Only position, ground and altitude are set, and every other field keeps its default;
        // Send hands the frame to the controller as if the source had produced it.
        flight.Sim.Send(new SimFrame { Lat = at.Lat, Lon = at.Lon, OnGround = true, AltitudeMslFt = at.AltitudeMslFt });
        // The source's next frame, at 381, then serves as the engine start after rest.
        flight.Source.Tick(381);
        await Until(() => flight.Auto.Recorder != null);
        Assert.Equal("VDT102", flight.Auto.Active?.FlightNumber);
    }

    [Fact]
    public async Task WithoutABookingTheTakeOffStartsAFreeFlightThatFilesAsFree()
    {
        await using var flight = await Flight.StartAsync(bookings: 0);
        await flight.FlyAsync(10);
        // With no bookings the controller stays Connected rather than Armed at 10 s.
        Assert.Equal(AutoState.Connected, flight.Auto.State);
        await flight.FlyAsync(372);
        await Until(() => flight.Auto.Preview != null);
        Assert.True(flight.Auto.IsFree);

        Assert.NotNull(await flight.Auto.SubmitAsync(executive: false));
        Assert.True(flight.Auto.LastFiledChecks?.IsFree);
        // The sequence starts at Connected, not Armed, since no booking was ever armed.
        Assert.Equal([AutoState.Connected, AutoState.Recording, AutoState.AwaitingSubmit, AutoState.Idle], flight.States);
    }

    [Fact]
    public async Task SimulatorLostAfterTheLandingHoldsTheFlightWhichStillFiles()
    {
        await using var flight = await Flight.StartAsync(bookings: 1);
        await flight.FlyAsync(72);
        // At 72 s the controller is still Recording.
        Assert.Equal(AutoState.Recording, flight.Auto.State);

        // SimLost returns true and moves the flight straight to AwaitingSubmit, held without a
        // simulator, and the flight can still be filed.
        Assert.True(flight.Auto.SimLost());
        Assert.True(flight.Auto.HeldWithoutSim);
        Assert.Equal(AutoState.AwaitingSubmit, flight.Auto.State);
        await Until(() => flight.Auto.Preview != null);
        Assert.NotNull(await flight.Auto.SubmitAsync(executive: false));
        Assert.Equal(AutoState.Idle, flight.Auto.State);
    }

    [Fact]
    public async Task RestartDeletesTheRecordingOnTheServerAndArmsTheBookingAgain()
    {
        await using var flight = await Flight.StartAsync(bookings: 1);
        await flight.FlyAsync(20);
        // The session id is read before the restart, which drops the recorder, so the server can
        // be asked about that session afterwards.
        var sessionId = flight.Auto.Recorder!.SessionId!;

        Assert.True(await flight.Auto.RestartAsync());
        Assert.Equal((AutoState.Armed, "VDT101", null), (flight.Auto.State, flight.Auto.Active?.FlightNumber, flight.Auto.Recorder));
        var state = await flight.Api.GetSessionStateAsync(sessionId);
        // The server keeps the discarded session as ABANDONED with end reason DISCARD.
        Assert.Equal(("ABANDONED", "DISCARD"), (state.Status, state.EndReason));
        Assert.Contains(Loc.T("auto.restarted"), flight.Log);
    }
}

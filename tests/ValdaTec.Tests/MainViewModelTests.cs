using System.Diagnostics;
using System.Text.Json;
using ValdaTec.Api;
using ValdaTec.Config;
using ValdaTec.Flight;
using ValdaTec.Sim;
using ValdaTec.ViewModels;
using XPlaneStub;

namespace ValdaTec.Tests;

[Collection("Profile root")]   // the process-wide VAT_PROFILE_ROOT / VAT_CONFIG_DIR are set per test
public class MainViewModelTests
{
    [Fact]
    public Task SupervisorFliesTheTestSourceToAFiledResult() => HeldFlight(async (vm, api, _) =>
    {
        await vm.SubmitNowCommand.ExecuteAsync(null);
        // A filed flight reports its score and grade in the result text, and the server's history
        // then holds a pirep entry.
        Assert.StartsWith("PIREP filed · score 100 (A)", vm.ResultText);
        var history = await api.GetHistoryAsync(null);
        Assert.Contains(history.Items, f => f.Kind == "pirep");
    });

    [Fact]
    public Task AFlightFiledInTheBackgroundLeavesTheBookingsAndNoHangingBanner() => HeldFlight(async (vm, api, key) =>
    {
        // RetryEvery is static, so it is saved and restored in finally; zero lets the controller
        // retry without waiting.
        var retry = AutoFlightController.RetryEvery;
        AutoFlightController.RetryEvery = TimeSpan.Zero;
        try
        {
            // The server lists the booking's open session while the flight waits to be filed.
            await vm.RefreshBookingsCommand.ExecuteAsync(null);
            var baseUrl = api.BaseUrl;
            // Points the client at an address where nothing answers, so the submit cannot reach
            // the server and is queued instead.
            api.Configure("http://127.0.0.1:1/api/v1", key);
            await vm.SubmitNowCommand.ExecuteAsync(null);
            Assert.True(vm.AutoForTest is { SubmitQueued: true });
            api.Configure(baseUrl, key);   // the server is back: the controller files on its own
            // Done once the controller is idle again and the filed booking VDT101 has dropped out
            // of the bookings.
            await Until(() => vm.AutoForTest is { State: AutoState.Idle } && vm.Bookings.All(b => b.FlightNumber != "VDT101"));
            Assert.False(vm.ShowHanging);
        }
        finally { AutoFlightController.RetryEvery = retry; }
    });

    /// <summary>Flies the test source under the supervisor until the landed flight is held to be
    /// filed without the simulator, then runs <paramref name="then"/>.</summary>
    private static Task HeldFlight(Func<MainViewModel, ApiClient, string, Task> then) => HeadlessApp.Run(async () =>
    {
        Localization.Loc.SetManual("en");
        await using var server = await StandIn.StartAsync();
        var key = server.NewKey("Anna Petrova");
        var root = Directory.CreateTempSubdirectory("vm-").FullName;
        Environment.SetEnvironmentVariable("VAT_PROFILE_ROOT", root);
        Environment.SetEnvironmentVariable("VAT_CONFIG_DIR", root);
        File.WriteAllText(Path.Combine(root, "config.json"),
            JsonSerializer.Serialize(new { BaseUrlOverride = server.BaseUrl, apiKey = key, AutoStart = false }));
        var api = new ApiClient();
        api.Configure(server.BaseUrl, key);

        double t = 0;
        var zero = Stopwatch.GetTimestamp();
        // Every recorder built during the test takes its timestamps from the loop's t, so recorded
        // times follow the ticks rather than the wall clock; the hook is cleared in finally.
        FlightRecorder.ConstructedForTest = r => r.TimestampForTest = () => zero + (long)(t * Stopwatch.Frequency);
        TestSimConnector? source = null;
        // The factory keeps the connector it creates in source so the loop can tick it; until the
        // supervisor calls the factory, source is null.
        var vm = new MainViewModel(api, async ct =>
        {
            var s = new TestSimConnector { ManualClock = true };
            await s.ConnectAsync(ct);
            return source = s;
        });
        try
        {
            await vm.RefreshBookingsCommand.ExecuteAsync(null);
            Assert.Contains(vm.Bookings, b => b.DepartureIcao == "UUEE" && b.ArrivalIcao == "ULLI");
            using var cts = new CancellationTokenSource();
            var supervisor = vm.RunSupervisorForTestAsync(cts.Token);

            // The test source's flight, tick by tick; the controller starts the recorder on the way.
            for (; t <= 85; t += 0.5)
            {
                source?.Tick(t);
                // Waits up to 200 × 10 ms per tick while the connector or controller does not
                // exist yet or the recorder is about to start, so the next tick is sent only after
                // the controller has caught up.
                for (var i = 0; i < 200 && (source is null || vm.AutoForTest is null || StartingRecorder(vm)); i++)
                    await Task.Delay(10);
            }
            // After landing, the controller must hold the flight for submission without the
            // simulator and have a preview ready.
            await Until(() => vm.AutoForTest is { State: AutoState.AwaitingSubmit, HeldWithoutSim: true, Preview: not null });
            Assert.False(vm.SimConnectedForTest);

            await then(vm, api, key);
            // Cancelling stops the supervisor, which is awaited so it ends before finally clears
            // the recorder hook.
            cts.Cancel();
            await supervisor;
        }
        finally { FlightRecorder.ConstructedForTest = null; }
    });

    [Fact]
    public Task TrafficShowsAnotherPilotInXPlaneAndSharesTheAirportLayout() => HeadlessApp.Run(async () =>
    {
        await using var server = await StandIn.StartAsync();
        using var sim = new XPlaneStandIn(Airport.Parse("UUEE"), Airport.Parse("ULLI"));
        sim.Start(0);
        using var plugin = new TrafficPluginStandIn();
        plugin.Start();
        // Another pilot parked at UUEE, and a chosen X-Plane folder whose scenery holds UUEE's layout.
        var other = new ApiClient();
        other.Configure(server.BaseUrl, server.NewKey("Other"));
        // Another pilot's free session, parked on the ground at UUEE and posted as live telemetry.
        var session = await other.StartFreeSessionAsync(new StartFreeReq { Lat = 55.9730, Lon = 37.4150, OnGround = true, AircraftIcao = "B738" });
        await other.SendTelemetryAsync(session.Id, new TelemetryDto { Lat = 55.9730, Lon = 37.4150, AltFt = 622, Heading = 90,
            Pose = new LivePoseDto { HdgTrue = 90, OnGround = true } });
        var root = Directory.CreateTempSubdirectory("vm-").FullName;
        var nav = Directory.CreateDirectory(Path.Combine(root, "Custom Scenery", "UUEE Test", "Earth nav data")).FullName;
        // A minimal apt.dat for UUEE with three nodes, three edges and one 1300 row, so the shared
        // layout should list one stand.
        File.WriteAllLines(Path.Combine(nav, "apt.dat"), ["I", "1100 Version", "", "1 622 0 0 UUEE Sheremetyevo",
            "1201 55.9700 37.4100 both 0 r0", "1201 55.9700 37.4200 both 1 r1", "1201 55.9710 37.4150 both 2 t2",
            "1202 0 1 twoway runway 06/24", "1202 0 2 twoway taxiway_C A", "1202 2 1 twoway taxiway_C B",
            "1300 55.9715 37.4150 180 gate jets A1", "99"]);
        Environment.SetEnvironmentVariable("VAT_PROFILE_ROOT", root);
        Environment.SetEnvironmentVariable("VAT_CONFIG_DIR", root);
        var key = server.NewKey("Me");
        File.WriteAllText(Path.Combine(root, "config.json"), JsonSerializer.Serialize(new { BaseUrlOverride = server.BaseUrl, apiKey = key,
            AutoStart = false, SimTraffic = true, SimTrafficDefaults = 1, ShareAirportLayouts = true, XPlaneRootPath = root }));
        var api = new ApiClient();
        api.Configure(server.BaseUrl, key);
        var vm = new MainViewModel(api, async ct =>
        {
            var conn = new XPlaneSimConnector(new AppConfig { XPlaneHost = "127.0.0.1", XPlanePort = sim.Port });
            await conn.ConnectAsync(ct);
            return conn;
        });
        using var cts = new CancellationTokenSource();
        var supervisor = vm.RunSupervisorForTestAsync(cts.Token);
        // Waits up to 3000 × 10 ms for the other pilot's B738 to reach the plugin and for the
        // layout note to reach the server.
        await Until(() => plugin.Planes.Any(p => p.Type == "B738") && server.Notes("airport-layout").Count > 0, 3000);
        var layout = Assert.Single(server.Notes("airport-layout")).Data!;
        Assert.Equal(("UUEE", 1), ((string?)layout["icao"], layout["stands"]!.AsArray().Count));

        // Turning the option off must clear the planes shown by the plugin.
        vm.OptSimTraffic = false;
        await Until(() => plugin.Planes.Count == 0);
        cts.Cancel();
        await supervisor;
    });

    /// <summary>
    /// True while the controller has an active flight but no recorder yet, is armed or connected,
    /// and the latest frame shows an engine running or a ground speed above 5 kt.
    /// </summary>
    private static bool StartingRecorder(MainViewModel vm) =>
        vm.AutoForTest is { Active: not null, Recorder: null, State: AutoState.Armed or AutoState.Connected } a
        && a.Latest is { } f && (f.EngineRunning || f.GroundSpeedKt > 5);

    /// <summary>
    /// Polls every 10 ms up to tries times, then asserts once more so a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> done, int tries = 1000)
    {
        for (var i = 0; i < tries && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }
}

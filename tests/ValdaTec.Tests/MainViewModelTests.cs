using System.Diagnostics;
using System.Text.Json;
using ValdaTec.Api;
using ValdaTec.Flight;
using ValdaTec.Sim;
using ValdaTec.ViewModels;

namespace ValdaTec.Tests;

[Collection("Profile root")]   // the process-wide VAT_PROFILE_ROOT / VAT_CONFIG_DIR are set per test
public class MainViewModelTests
{
    [Fact]
    public Task SupervisorFliesTheTestSourceToAFiledResult() => HeldFlight(async (vm, api, _) =>
    {
        await vm.SubmitNowCommand.ExecuteAsync(null);
        Assert.StartsWith("PIREP filed · score 100 (A)", vm.ResultText);
        var history = await api.GetHistoryAsync(null);
        Assert.Contains(history.Items, f => f.Kind == "pirep");
    });

    [Fact]
    public Task AFlightFiledInTheBackgroundLeavesTheBookingsAndNoHangingBanner() => HeldFlight(async (vm, api, key) =>
    {
        var retry = AutoFlightController.RetryEvery;
        AutoFlightController.RetryEvery = TimeSpan.Zero;
        try
        {
            // The server lists the booking's open session while the flight waits to be filed.
            await vm.RefreshBookingsCommand.ExecuteAsync(null);
            var baseUrl = api.BaseUrl;
            api.Configure("http://127.0.0.1:1/api/v1", key);
            await vm.SubmitNowCommand.ExecuteAsync(null);
            Assert.True(vm.AutoForTest is { SubmitQueued: true });
            api.Configure(baseUrl, key);   // the server is back: the controller files on its own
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
        FlightRecorder.ConstructedForTest = r => r.TimestampForTest = () => zero + (long)(t * Stopwatch.Frequency);
        TestSimConnector? source = null;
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
                for (var i = 0; i < 200 && (source is null || vm.AutoForTest is null || StartingRecorder(vm)); i++)
                    await Task.Delay(10);
            }
            await Until(() => vm.AutoForTest is { State: AutoState.AwaitingSubmit, HeldWithoutSim: true, Preview: not null });
            Assert.False(vm.SimConnectedForTest);

            await then(vm, api, key);
            cts.Cancel();
            await supervisor;
        }
        finally { FlightRecorder.ConstructedForTest = null; }
    });

    private static bool StartingRecorder(MainViewModel vm) =>
        vm.AutoForTest is { Active: not null, Recorder: null, State: AutoState.Armed or AutoState.Connected } a
        && a.Latest is { } f && (f.EngineRunning || f.GroundSpeedKt > 5);

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 1000 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }
}

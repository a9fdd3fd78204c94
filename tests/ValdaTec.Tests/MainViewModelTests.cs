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
    public Task SupervisorFliesTheTestSourceToAFiledResult() => HeadlessApp.Run(async () =>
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

            await vm.SubmitNowCommand.ExecuteAsync(null);
            Assert.StartsWith("PIREP filed · score 100 (A)", vm.ResultText);
            var history = await api.GetHistoryAsync(null);
            Assert.Contains(history.Items, f => f.Kind == "pirep");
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

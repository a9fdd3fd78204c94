using System.Diagnostics;
using ValdaTec.Api;
using ValdaTec.Flight;
using ValdaTec.Sim;

namespace ValdaTec.Tests;

/// <summary>The program's own FlightRecorder flying the test source against the backend stand-in,
/// with the recorder's clock driven by the test.</summary>
public class FlightRecorderTests
{
    const string MoscowToPulkovo = "6f1c2a10-3b4d-4e5f-8a9b-0c1d2e3f4a51";

    double _now;

    public FlightRecorderTests() =>
        Environment.SetEnvironmentVariable("VAT_PROFILE_ROOT", Directory.CreateTempSubdirectory("vat-rec").FullName);

    FlightRecorder Recorder(ApiClient api)
    {
        var recorder = new FlightRecorder(api) { TimestampForTest = () => (long)(_now * Stopwatch.Frequency) };
        return recorder;
    }

    void Fly(TestSimConnector sim, double from, double to)
    {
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

        await recorder.StartAsync(MoscowToPulkovo, sim, ownsConnection: false);
        Fly(sim, 0, 40);
        await recorder.SendTelemetryTickAsync();
        Fly(sim, 40.5, 85);
        var pirep = await recorder.StopAndComplete();

        Assert.Equal(150, recorder.LandingFpm);
        var state = await api.GetSessionStateAsync(recorder.SessionId!);
        Assert.Equal("COMPLETED", state.Status);
        Assert.True(state.NextSeq >= 1 && state.PointsCount > 0, $"track: {state.NextSeq} batches, {state.PointsCount} points");
        Assert.Equal(4809.5, state.FuelStartKg);   // the fuel of the telemetry sent at 40 s
        var filed = (await api.GetHistoryAsync(null)).Items.Single();
        Assert.Equal((pirep.Id, 150, pirep.Grade), (filed.Id, filed.LandingRateFpm, filed.Grade));
    }
}

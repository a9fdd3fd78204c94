using ValdaTec.Api;

namespace ValdaTec.Tests;

/// <summary>The program's own ApiClient against the backend stand-in.</summary>
public class StandInApiTests
{
    const string MoscowToPulkovo = "6f1c2a10-3b4d-4e5f-8a9b-0c1d2e3f4a51";
    const string PulkovoToMoscow = "6f1c2a10-3b4d-4e5f-8a9b-0c1d2e3f4a52";

    static ApiClient Client(StandIn server, string key = "")
    {
        var api = new ApiClient();
        api.Configure(server.BaseUrl, key);
        return api;
    }

    [Fact]
    public async Task LinkApprovedOnThePageGivesAKeyForProfileAndBookings()
    {
        await using var server = await StandIn.StartAsync();
        var api = Client(server);
        var start = await api.LinkStartAsync();
        Assert.StartsWith(server.Origin + "/link?code=", start.VerifyUrl);
        Assert.Equal("PENDING", (await api.LinkPollAsync(start.PollToken)).Status);

        await server.ApproveAsync(start.Code);
        var poll = await api.LinkPollAsync(start.PollToken);
        Assert.Equal("APPROVED", poll.Status);

        api.Configure(server.BaseUrl, poll.ApiKey!);
        var me = await api.GetMeAsync();
        Assert.Equal(poll.PilotName, me.PilotName);
        Assert.Equal(0, me.TotalFlights);
        Assert.Equal("cadet", me.Rank?.Key);
        var bookings = await api.GetBookingsAsync();
        Assert.Contains(bookings, b => b.DepartureIcao == "UUEE" && b.ArrivalIcao == "ULLI");
    }

    [Fact]
    public async Task SessionKeepsTelemetryAndTakesTrackBatchesInSeqOrder()
    {
        await using var server = await StandIn.StartAsync();
        var api = Client(server, server.NewKey());
        var session = await api.StartSessionAsync(new StartBookedReq { BookingId = MoscowToPulkovo, ClientVersion = "test" });
        Assert.Equal("ACTIVE", session.Status);

        await api.SendTelemetryAsync(session.Id, new TelemetryDto { Lat = 55.97, Lon = 37.41, AltFt = 630, FuelKg = 6000 });
        var batch = new TrackBatchDto { Seq = 0, Points = [[0, 55.97, 37.41, 630]], Events = [new TrackEventDto { T = 1, Type = "TAKEOFF" }] };
        Assert.True((await api.SendTrackAsync(session.Id, batch)).ExactAccepted);
        Assert.True((await api.SendTrackAsync(session.Id, batch)).ExactAccepted);   // a repeat is acknowledged
        var gap = await Assert.ThrowsAsync<ApiException>(() => api.SendTrackAsync(session.Id, new TrackBatchDto { Seq = 5 }));
        Assert.Equal(409, gap.StatusCode);
        var big = new TrackBatchDto { Seq = 1, Points = [.. Enumerable.Range(0, 501).Select(i => new double[] { i, 55, 37 })] };
        Assert.Equal(413, (await Assert.ThrowsAsync<ApiException>(() => api.SendTrackAsync(session.Id, big))).StatusCode);

        var state = await api.GetSessionStateAsync(session.Id);
        Assert.Equal((1, 1, 6000.0), (state.NextSeq, state.PointsCount, state.FuelStartKg));
        await api.AbandonAsync(session.Id);
        var closed = await Assert.ThrowsAsync<ApiException>(() => api.SendTrackAsync(session.Id, new TrackBatchDto { Seq = 1 }));
        Assert.Equal((400, ApiException.SessionClosed), (closed.StatusCode, closed.Code));
    }

    [Fact]
    public async Task CompletedFlightIsGradedFromWhatWasSent()
    {
        await using var server = await StandIn.StartAsync();
        var api = Client(server, server.NewKey());
        async Task<PirepResultDto> Fly(string booking, int fpm, double g)
        {
            var session = await api.StartSessionAsync(new StartBookedReq { BookingId = booking });
            return await api.CompleteAsync(session.Id, new CompleteDto {
                FlightTimeMin = 75, LandingRateFpm = -fpm, LandingGforce = g,
                Touchdowns = [new TouchdownDto { Fpm = -fpm, G = g }],
            });
        }
        var soft = await Fly(MoscowToPulkovo, 120, 1.1);
        var hard = await Fly(PulkovoToMoscow, 950, 2.1);
        Assert.True(soft.ScoreTotal > hard.ScoreTotal, $"soft {soft.ScoreTotal}, hard {hard.ScoreTotal}");

        var me = await api.GetMeAsync();
        Assert.Equal((2, soft.XpAwarded + hard.XpAwarded, 120), (me.TotalFlights, me.TotalXp, me.BestLandingFpm));
        Assert.DoesNotContain(await api.GetBookingsAsync(), b => b.Id == MoscowToPulkovo);
    }

    [Fact]
    public async Task WrongKeyIsRefusedWith401AndTheLinkStaysHealthy()
    {
        await using var server = await StandIn.StartAsync();
        ApiClient.SetLinkForTest(ApiLink.Unavailable);
        var refused = await Assert.ThrowsAsync<ApiException>(() => Client(server, "no-such-key").GetMeAsync());
        Assert.Equal((401, "UNAUTHORIZED"), (refused.StatusCode, refused.Code));
        Assert.Equal(ApiLink.Healthy, ApiClient.Link);   // the server answered: a 4xx is not a lost link
    }
}

/*
 * Drives the program's ApiClient against the StandIn server. One test runs the whole link flow:
 * start, pending poll, approval through the page form, approved poll, then profile and bookings
 * with the new key. The other checks that a wrong key raises ApiException with 401 without marking
 * the link as lost.
 */
using ValdaTec.Api;

namespace ValdaTec.Tests;

/// <summary>The program's own ApiClient against the backend stand-in.</summary>
public class StandInApiTests
{
    /// <summary>
    /// With the default empty key, only the unauthenticated link calls are expected to work.
    /// </summary>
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
        // The verify URL must point at this server's link page with the code in its query.
        var start = await api.LinkStartAsync();
        Assert.StartsWith(server.Origin + "/link?code=", start.VerifyUrl);
        // Before approval the poll reports PENDING.
        Assert.Equal("PENDING", (await api.LinkPollAsync(start.PollToken)).Status);

        // Approval goes through the same form post a pilot would send.
        await server.ApproveAsync(start.Code);
        var poll = await api.LinkPollAsync(start.PollToken);
        Assert.Equal("APPROVED", poll.Status);

        // The client is reconfigured with the issued key before any pilot call.
        api.Configure(server.BaseUrl, poll.ApiKey!);
        var me = await api.GetMeAsync();
        Assert.Equal(poll.PilotName, me.PilotName);
        // A newly linked pilot starts with no flights and the "cadet" rank, and sees the seed's
        // UUEE to ULLI booking.
        Assert.Equal(0, me.TotalFlights);
        Assert.Equal("cadet", me.Rank?.Key);
        var bookings = await api.GetBookingsAsync();
        Assert.Contains(bookings, b => b.DepartureIcao == "UUEE" && b.ArrivalIcao == "ULLI");
    }

    [Fact]
    public async Task WrongKeyIsRefusedWith401AndTheLinkStaysHealthy()
    {
        await using var server = await StandIn.StartAsync();
        // The link is forced to Unavailable first, so Healthy afterwards can only come from the
        // refused call.
        ApiClient.SetLinkForTest(ApiLink.Unavailable);
        // The client carries a key the server never issued.
        var refused = await Assert.ThrowsAsync<ApiException>(() => Client(server, "no-such-key").GetMeAsync());
        Assert.Equal((401, "UNAUTHORIZED"), (refused.StatusCode, refused.Code));
        Assert.Equal(ApiLink.Healthy, ApiClient.Link);   // the server answered: a 4xx is not a lost link
    }
}

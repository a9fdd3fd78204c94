using ValdaTec.Api;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// Builds the start request for a booked leg and decides how a start against a leg with a
/// silent session is treated.
public static class BookedStartRequest
{
    // A silent session older than this (three hours) always waits for takeoff, however close
    // the aircraft is to where the session was last seen.
    public const double SilentResumeMaxSec = 10800;

    public const double ReconnectMaxKm = 10;

    public static StartBookedReq From(string bookingId, SimFrame? f, bool resume, string clientVersion)
    {
        var r = new StartBookedReq { BookingId = bookingId, ClientVersion = clientVersion, Resume = resume };
        if (f is null) return r;
        var fr = FreeStartRequest.FromFrame(f, clientVersion);
        r.OnGround = fr.OnGround;
        r.Lat = fr.Lat;
        r.Lon = fr.Lon;
        return r;
    }

    // True when the aircraft is on the ground with a known position and the leg's silent
    // session is either too old or too far from where it was last seen.
    public static bool WaitForTakeoff(SimFrame? f, BookingDto b)
    {
        // Without a frame or a silent session there is nothing to reconnect to, so the start
        // proceeds.
        if (f is null || b.ActiveSessionSilentSec is not { } silent) return false;
        var fr = FreeStartRequest.FromFrame(f, "");
        // Airborne or position-unknown starts never wait.
        if (!fr.OnGround || AirborneGate.IsLoaderStub(f)) return false;
        double lat = fr.Lat, lon = fr.Lon;
        // Age is checked before position, so an old session waits even without a last-seen
        // position.
        if (silent > SilentResumeMaxSec) return true;
        // A recent session with no last-seen position may resume.
        if (b.ActiveSessionLastLat is not { } dLat || b.ActiveSessionLastLon is not { } dLon) return false;
        return Geo.DistanceKm(lat, lon, dLat, dLon) > ReconnectMaxKm;
    }
}

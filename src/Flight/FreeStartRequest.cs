using ValdaTec.Api;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// Builds the start request of a free flight from the aircraft's current frame.
public static class FreeStartRequest
{
    public static StartFreeReq FromFrame(SimFrame f, string clientVersion) => new()
    {
        ClientVersion = clientVersion,
        OnGround = f.OnGround,
        Lat = f.Lat,
        Lon = f.Lon,
        AircraftIcao = string.IsNullOrWhiteSpace(f.AircraftIcaoType) ? null : f.AircraftIcaoType.Trim(),
        AircraftTitle = string.IsNullOrWhiteSpace(f.AircraftTitle) ? null : f.AircraftTitle.Trim(),
    };
}

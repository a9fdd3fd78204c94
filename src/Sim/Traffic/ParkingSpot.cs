using ValdaTec.Api;

namespace ValdaTec.Sim.Traffic;

/// <summary>One parking position read off a sim's airport layout: its name, centre, true heading,
/// the clear radius around it in metres, and its kind.</summary>
public readonly record struct ParkingSpot(
    string Name, double Lat, double Lon, double HeadingDeg, double RadiusM, ParkingKind Kind);

/// <summary>The parking spots of airports, as the active sim paints them.</summary>
public interface IParkingSource
{
    /// <summary>The airport's spots. False until they are loaded; an empty list is an answer.</summary>
    bool TryGet(string icao, out IReadOnlyList<ParkingSpot> spots);

    /// <summary>Ground aircraft outside the traffic feed, which spots are kept clear of.
    /// Empty from a source without one.</summary>
    IReadOnlyList<(double lat, double lon)> Others => Array.Empty<(double, double)>();

    /// <summary>The same set minus whatever claimed a stand. Empty from a source without one.</summary>
    IReadOnlyList<(double lat, double lon)> GroundOthers => Array.Empty<(double, double)>();
}

namespace ValdaTec.Sim.Traffic;

/// <summary>The MSFS parking type map and the shaping of a parking record into a <see cref="ParkingSpot"/>:
/// only the four parking kinds are carried, every other type is dropped.</summary>
public static class MsfsParking
{
    /// <summary>The parking type → kind, or null for a type that is not carried.</summary>
    public static ParkingKind? KindOf(int type) => type switch
    {
        1 or 2 or 3 or 14 => ParkingKind.GaRamp,
        4 => ParkingKind.Ramp,
        5 => ParkingKind.Cargo,
        8 or 9 or 10 or 15 => ParkingKind.Gate,
        _ => null,
    };

    /// <summary>A parking record's spot, or null for a type that is not carried or a record with a
    /// non-positive or non-finite radius or offset. The offsets are metres east/north of the airport
    /// reference; the heading is normalised to [0, 360).</summary>
    public static ParkingSpot? ToSpot(int type, int name, uint number, double headingDeg, double radiusM,
        double biasX, double biasZ, double airportLat, double airportLon)
    {
        if (KindOf(type) is not { } kind) return null;
        if (!double.IsFinite(radiusM) || radiusM <= 0 || !double.IsFinite(biasX) || !double.IsFinite(biasZ))
            return null;
        // The Z offset is passed as north and X as east.
        var (lat, lon) = StandAssigner.Offset(airportLat, airportLon, biasX, biasZ);   // after the kind map, so a dropped record costs no trig
        // Example: -90 gives 270 and 725 gives 5; a non-finite heading becomes 0 rather than
        // dropping the spot.
        var hdg = double.IsFinite(headingDeg) ? ((headingDeg % 360) + 360) % 360 : 0;
        // The name joins the two raw record fields, so it is unique only as far as that pair is,
        // and it feeds the tie-break hash.
        return new ParkingSpot($"{name}:{number}", lat, lon, hdg, radiusM, kind);
    }
}

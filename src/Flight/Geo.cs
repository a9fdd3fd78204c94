/*
 * Computes great-circle distance in kilometres between two degree-based latitude/longitude points
 * with the haversine formula on a spherical Earth.
 */
namespace ValdaTec.Flight;

/// Great-circle helpers shared by the flight detectors.
internal static class Geo
{
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = Deg2Rad(lat2 - lat1);
        var dLon = Deg2Rad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(Deg2Rad(lat1)) * Math.Cos(Deg2Rad(lat2))
              * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 12742 is twice the 6371 km mean Earth radius; identical points give a = 0 and so 0 km.
        return 12742 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    private static double Deg2Rad(double d) => d * Math.PI / 180;
}

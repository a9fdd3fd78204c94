namespace ValdaTec.Flight;

/// <summary>Small flat-earth helpers for the detectors.</summary>
public static class GeoMath
{
    /// <summary>Longitude difference lon − lon0 wrapped to [−180, 180), so two points either
    /// side of the antimeridian read as 0.2° apart, not 359.8°.</summary>
    public static double DeltaLonDeg(double lon, double lon0)
    {
        var d = (lon - lon0 + 180) % 360;
        return (d < 0 ? d + 360 : d) - 180;
    }
}

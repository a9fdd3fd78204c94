using System.Globalization;

namespace ValdaTec.Sim;

/// <summary>
/// Runway geometry shaping: builds the two threshold ends of a runway from its centre
/// point, true heading, length and width, and formats sim-style end identifiers.
/// </summary>
public static class SimRunwayGeometry
{
    private const double EarthR = 6_371_008.8;
    private const double D2R = Math.PI / 180;

    /// <summary>
    /// Point <paramref name="distM"/> from (<paramref name="lat"/>, <paramref name="lon"/>)
    /// along great-circle <paramref name="bearingDeg"/> on a spherical Earth.
    /// </summary>
    public static (double Lat, double Lon) Offset(double lat, double lon, double bearingDeg, double distM)
    {
        // δ is the angular distance in radians; 1000 m gives about 0.000157 rad.
        var δ = distM / EarthR;
        var θ = bearingDeg * D2R;
        var φ1 = lat * D2R;
        var λ1 = lon * D2R;
        var φ2 = Math.Asin(Math.Sin(φ1) * Math.Cos(δ) + Math.Cos(φ1) * Math.Sin(δ) * Math.Cos(θ));
        var λ2 = λ1
                 + Math.Atan2(Math.Sin(θ) * Math.Sin(δ) * Math.Cos(φ1), Math.Cos(δ) - Math.Sin(φ1) * Math.Sin(φ2));
        // Adding 540, taking the remainder by 360 and subtracting 180 brings longitude back into
        // [-180, 180); for example 190 becomes -170.
        return (φ2 / D2R, ((λ2 / D2R + 540) % 360) - 180);
    }

    /// <summary>
    /// Sim-style end identifier: number 1–36 zero-padded ("09"), 37–44 the eight compass
    /// points ("E"), beyond that the raw number; the designator is L/R/C/W/A/B.
    /// </summary>
    public static string MsfsIdent(int number, int designator)
    {
        // Numbers 37 to 44 map onto Compass by offset, so 37 is N and 39 is E; numbers outside 1
        // to 44, zero and negatives included, are printed as they are.
        var n = number >= 1 && number <= 36
            ? number.ToString("00", CultureInfo.InvariantCulture)
            : number >= 37 && number <= 44 ? Compass[number - 37] : number.ToString(CultureInfo.InvariantCulture);
        // A designator out of range gives no suffix rather than throwing.
        var d = designator >= 0 && designator < Designators.Length ? Designators[designator] : "";
        return n + d;
    }

    static readonly string[] Compass = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
    static readonly string[] Designators = { "", "L", "R", "C", "W", "A", "B" };

    /// <summary>
    /// Orient a centre point + true heading + length + width into the two threshold ends.
    /// Identifiers are passed in because each sim carries its own convention (MSFS
    /// encodes 09/E/28W numerically, X-Plane labels the rows directly).
    /// </summary>
    public static SimRunwayDto? FromCenter(
        double lat, double lon, double headingTrueDeg, double lengthM, double widthM,
        string primaryIdent, string secondaryIdent,
        double primaryDisplacedM, double secondaryDisplacedM)
    {
        // The negated comparisons also reject NaN lengths and widths, since any comparison with
        // NaN is false.
        if (!double.IsFinite(lat) || !double.IsFinite(lon) || !double.IsFinite(headingTrueDeg)
            || !(lengthM >= 100) || !(widthM >= 3))
            return null;
        var half = lengthM / 2;
        // The primary end lies half a length behind the centre, opposite the heading, and the
        // secondary end half a length ahead; a 3000 m runway heading 090 puts its ends 1500 m to
        // the west and 1500 m to the east.
        var p = Offset(lat, lon, headingTrueDeg + 180, half);
        var s = Offset(lat, lon, headingTrueDeg, half);
        return new SimRunwayDto
        {
            WidthM = Math.Round(widthM, 1),
            Ends =
            {
                new SimRunwayEndDto
                {
                    Ident = primaryIdent, Lat = Math.Round(p.Lat, 7), Lon = Math.Round(p.Lon, 7),
                    DisplacedM = Math.Round(Math.Max(0, primaryDisplacedM), 1),
                },
                new SimRunwayEndDto
                {
                    Ident = secondaryIdent, Lat = Math.Round(s.Lat, 7), Lon = Math.Round(s.Lon, 7),
                    DisplacedM = Math.Round(Math.Max(0, secondaryDisplacedM), 1),
                },
            },
        };
    }
}

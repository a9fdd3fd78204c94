namespace ValdaTec.Sim.Traffic;

/// <summary>Sun elevation from the server pos + the sim's clock. Night = the centre has set past
/// -0.833° (sunrise/sunset correction included).</summary>
public static class TrafficSolar
{
    public const double NightBelowDeg = -0.833;

    public static bool IsNight(double lat, double lon, DateTime utc) => ElevationDeg(lat, lon, utc) < NightBelowDeg;

    /// <summary>Solar elevation (deg) by the low-precision algorithm (USNO/Meeus): declination from the day's
    /// mean anomaly, hour angle from Greenwich sidereal plus the observer's longitude, asin of the two.</summary>
    public static double ElevationDeg(double lat, double lon, DateTime utc)
    {
        // n is days since J2000.0: Unix days plus the Julian date of the Unix epoch, minus the
        // J2000 Julian date. ToUniversalTime converts Local and Unspecified kinds as local time.
        double n = (utc.ToUniversalTime() - DateTime.UnixEpoch).TotalDays + 2_440_587.5 - 2_451_545.0;
        // C# % keeps the sign of the dividend, so for dates before 2000 these angles come out
        // negative. The sine and cosine below are unaffected.
        double L = (280.46 + 0.9856474 * n) % 360;
        double m = (357.528 + 0.9856003 * n) % 360 * Math.PI / 180;
        double lam = (L + 1.915 * Math.Sin(m) + 0.02 * Math.Sin(2 * m)) * Math.PI / 180;
        double obl = (23.439 - 4e-7 * n) * Math.PI / 180;
        double dec = Math.Asin(Math.Sin(obl) * Math.Sin(lam));
        double ra = Math.Atan2(Math.Cos(obl) * Math.Sin(lam), Math.Cos(lam));
        // Sidereal hours are converted to degrees (times 15); adding east-positive longitude gives
        // local sidereal time, and subtracting right ascension gives the hour angle.
        double gmst = (18.697374558 + 24.06570982441908 * n) % 24 * 15;
        double ha = (gmst % 360 + lon) * Math.PI / 180 - ra;
        double latR = lat * Math.PI / 180;
        return Math.Asin(Math.Sin(latR) * Math.Sin(dec) + Math.Cos(latR) * Math.Cos(dec) * Math.Cos(ha)) / (Math.PI / 180);
    }
}

namespace ValdaTec.Sim.Traffic;

/// <summary>Where a position is, at the resolution visual traffic cares about:
/// North America (with its own low-altitude lights boundary) or somewhere else.</summary>
public static class TrafficRegion
{
    /// <summary>Coarse North America test: Hawaii, Puerto Rico and the US Virgin Islands, Alaska and the
    /// Aleutians, and the mainland north of the Mexican border (the Atlantic east of Florida and the area
    /// east of Davis Strait excluded).</summary>
    public static bool IsNorthAmerica(double lat, double lon)
    {
        // The checks run in order and the first match wins, so the island and Alaska boxes must
        // stay ahead of the mainland cut-offs that would reject them.
        if (lat >= 18.5 && lat <= 22.6 && lon >= -160.5 && lon <= -154.5) return true;     // Hawaii (coarse box around the archipelago)
        if (lat >= 17.5 && lat <= 18.7 && lon >= -67.5 && lon <= -64.4) return true;       // Puerto Rico + US Virgin Islands
        // Longitudes of 172 and above take in the western Aleutians past the antimeridian,
        // assuming longitudes in -180 to 180.
        if (lat >= 51 && lat <= 72 && (lon <= -129.9 || lon >= 172)) return true;          // Alaska (coarsely: the Aleutians wrap the dateline)
        if (lat < 24.4 || lat > 84 || lon < -141 || lon > -52) return false;               // outside the mainland box entirely
        if (lat < 27.5 && lon > -79.9) return false;                                       // the Atlantic east of Florida below 27°30'N
        if (lat >= 59 && lon > -64) return false;                                          // east of Davis Strait
        if (lon < -114.7) return lat >= 32.5;                                              // west of the lower Colorado River: north of 32.5°N
        if (lon < -106.5) return lat >= 31.3;                                              // Arizona/New Mexico border: north of 31.3°N
        if (lon >= -97.1) return true;                                                     // east of the Rio Grande mouth
        // Straight-line interpolation: at 97.1°W this needs 25.9°N, and at 106.5°W it needs
        // 31.8°N. Halfway, at 101.8°W, it needs 28.85°N.
        return lat >= 25.9 + (lon + 97.1) / (-106.5 + 97.1) * (31.8 - 25.9);               // Texas border: north of the line from 25.9°N at 97.1°W to 31.8°N at 106.5°W
    }
}

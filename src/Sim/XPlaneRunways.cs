using System.Diagnostics;
using System.Text;

namespace ValdaTec.Sim;

/// <summary>
/// X-Plane's installed runway data: the apt.dat files of the install (Global Scenery/Global
/// Airports/Earth nav data/apt.dat and the custom scenery packs; rows 1302 icao_code /
/// 100 land runway). The first file in search order that holds the airport wins.
/// Coordinates are stated in the file, so no projection is needed.
/// </summary>
public static class XPlaneRunways
{
    /// <summary>
    /// scenery_packs.ini entry marking where the global airports take their place in the
    /// search order.
    /// </summary>
    const string GlobalAirportsToken = "*GLOBAL_AIRPORTS*";

    /// <summary>
    /// Install root of a running X-Plane: the directory of its executable that holds
    /// Custom Scenery. Null when no such process is found or none can be read.
    /// </summary>
    public static string? FindRunningRoot()
    {
        // Only processes named exactly X-Plane are looked at; the first one whose folder holds
        // Custom Scenery wins.
        foreach (var p in Process.GetProcessesByName("X-Plane"))
        {
            try
            {
                var dir = Path.GetDirectoryName(p.MainModule?.FileName);
                if (dir is not null && Directory.Exists(Path.Combine(dir, "Custom Scenery")))
                    return dir;
            }
            catch
            {
                // no access to an elevated or otherwise unreadable process
            }
            finally
            {
                // Each Process object is disposed, whether or not it was read.
                p.Dispose();
            }
        }

        return null;
    }

    /// <summary>
    /// apt.dat files in search order: custom packs in scenery_packs.ini order, with the
    /// global airports placed at their <c>*GLOBAL_AIRPORTS*</c> line — appended last when
    /// the ini lacks that line or is absent. Only existing files, without duplicates.
    /// </summary>
    public static List<string> AptDatFiles(string root)
    {
        var files = new List<string>();
        var global = Path.Combine(root, "Global Scenery", "Global Airports",
            "Earth nav data", "apt.dat");
        var globalWritten = false;
        var ini = Path.Combine(root, "Custom Scenery", "scenery_packs.ini");
        if (File.Exists(ini))
        {
            foreach (var raw in File.ReadLines(ini))
            {
                var line = raw.Trim();
                if (!line.StartsWith("SCENERY_PACK ", StringComparison.Ordinal))
                    continue;
                // The rest of the line may be a relative pack path, resolved against the root, or
                // an absolute one.
                var rest = line["SCENERY_PACK ".Length..].Trim();
                if (rest == GlobalAirportsToken)
                {
                    files.Add(global);
                    globalWritten = true;
                    continue;
                }

                var pack = Path.IsPathRooted(rest) ? rest : Path.Combine(root, rest);
                files.Add(Path.Combine(pack, "Earth nav data", "apt.dat"));
            }
        }

        if (!globalWritten)
            files.Add(global);
        // Paths that do not exist are dropped, and Distinct keeps the first occurrence of each
        // path, so the search order stays as listed.
        return files.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static SimRunwaysDto? Find(string root, string icao, CancellationToken ct = default)
    {
        icao = icao.Trim().ToUpperInvariant();
        foreach (var file in AptDatFiles(root))
        {
            ct.ThrowIfCancellationRequested();
            // UTF-8 with byte-order-mark detection and a 64 KiB buffer, since the global apt.dat
            // is large.
            using var reader = new StreamReader(file, Encoding.UTF8, true, 1 << 16);
            // The first file holding the airport decides the result; if that file lists no land
            // runways, the answer is null and later files are not searched.
            if (ReadAirport(reader, icao, ct) is { } runways)
                return runways.Count != 0
                    ? new SimRunwaysDto { Source = "XPLANE", AirportIcao = icao, Runways = runways }
                    : null;
        }

        return null;
    }

    /// <summary>
    /// Runways of <paramref name="icao"/> in one apt.dat. Null = airport absent from this
    /// file (fall through to later layers); a list — possibly empty — = found here, and
    /// later layers are not consulted (X-Plane sceneries replace same-ICAO airports
    /// rather than merging into them). Row codes: 1 land airport, 16/17 seaplane
    /// base/heliport, 99 end of file.
    /// </summary>
    public static List<SimRunwayDto>? ReadAirport(TextReader reader, string icao,
        CancellationToken ct = default)
    {
        var inAirport = false;
        var matched = false;
        List<SimRunwayDto>? runways = null;
        var scanned = 0;
        while (reader.ReadLine() is { } line)
        {
            // Cancellation is checked once every 65,536 lines to keep its cost out of the read
            // loop.
            if ((++scanned & 0xFFFF) == 0)
                ct.ThrowIfCancellationRequested();
            // Only rows whose code starts with 1 or 9 matter here.
            if (line.Length < 2 || (line[0] != '1' && line[0] != '9'))
                continue;
            var code = RowCode(line);
            if (code is "1" or "16" or "17" or "99")
            {
                // Any airport header, or the code 99 row, ends the matched block.
                if (matched)
                    // The matched airport's block is complete; this row closes it.
                    return runways ?? new List<SimRunwayDto>();
                if (code == "99")
                    return null;
                inAirport = true;
                var parts = Split(line);
                // The ICAO code of an airport header sits in field 4; if it does not match, a
                // later 1302 row can still match it.
                matched = parts.Length > 4 && string.Equals(parts[4], icao, StringComparison.OrdinalIgnoreCase);
                runways = matched ? new List<SimRunwayDto>() : null;
                continue;
            }

            if (!inAirport)
                continue;
            // The 1302 row is only honoured inside an airport block that has not matched yet.
            if (code == "1302" && !matched)
            {
                // Metadata row naming the ICAO: 1302 icao_code <ICAO>.
                var parts = Split(line);
                if (parts.Length > 2 && parts[1] == "icao_code"
                    && string.Equals(parts[2], icao, StringComparison.OrdinalIgnoreCase))
                {
                    matched = true;
                    runways = new List<SimRunwayDto>();
                }

                continue;
            }

            if (code != "100" || !matched)
                continue;
            // Land runway row: width at field 1; the ends at fields 8 and 17 as
            // ident, lat, lon, displaced threshold.
            if (ParseLandRunway(Split(line)) is { } rw)
                runways!.Add(rw);
        }

        // When the file ends without a 99 row, an airport that has matched is still returned.
        return matched ? runways ?? new List<SimRunwayDto>() : null;
    }

    static string RowCode(string line)
    {
        var i = line.IndexOf(' ');
        // A line with no space is treated as a bare code.
        return i < 0 ? line.Trim() : line[..i];
    }

    static string[] Split(string line) =>
        line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    static SimRunwayDto? ParseLandRunway(string[] p)
    {
        // The invariant culture is used so that decimal points parse the same in every locale;
        // text that does not parse becomes NaN.
        static double Num(string s) =>
            double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v)
                ? v
                : double.NaN;
        // A land runway row needs at least 26 fields; shorter rows are skipped rather than
        // rejected.
        if (p.Length < 26)
            return null;
        var width = Num(p[1]);
        var latA = Num(p[9]);
        var lonA = Num(p[10]);
        // A displacement that does not parse becomes zero, whereas a bad width or coordinate drops
        // the whole runway.
        var dispA = Num(p[11]);
        var latB = Num(p[18]);
        var lonB = Num(p[19]);
        var dispB = Num(p[20]);
        if (!double.IsFinite(width) || !double.IsFinite(latA) || !double.IsFinite(lonA)
            || !double.IsFinite(latB) || !double.IsFinite(lonB))
            return null;
        return new SimRunwayDto
        {
            WidthM = Math.Round(width, 1),
            Ends =
            {
                new SimRunwayEndDto
                {
                    Ident = p[8].ToUpperInvariant(), Lat = latA, Lon = lonA,
                    DisplacedM = double.IsFinite(dispA) ? Math.Max(0, dispA) : 0,
                },
                new SimRunwayEndDto
                {
                    Ident = p[17].ToUpperInvariant(), Lat = latB, Lon = lonB,
                    DisplacedM = double.IsFinite(dispB) ? Math.Max(0, dispB) : 0,
                },
            },
        };
    }
}

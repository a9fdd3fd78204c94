/*
 * Finds the airport data files (apt.dat) under the simulator roots and, per ICAO, parks spots and
 * a taxi graph in caches filled by a background task. The first TryGet for an airport returns
 * false and starts that task; later calls read the cache. Index runs once under a lock: it lists
 * the files in priority order and maps each ICAO to the byte offset of its header in each file.
 * Load then seeks to that offset, cuts out the airport's lines with ReadSection, and hands the
 * same lines to ParseLines and to AptDatTaxi.Parse.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using ValdaTec.Sim.Traffic.Taxi;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// Стоянки и рулёжка из apt.dat сцены: координаты рамп, гейтов и стоянок
/// аэропорта и его маршруты рулёжки. Читаются в фоне при первом запросе.
/// </summary>
public sealed class AptDatParking : IParkingSource, ValdaTec.Sim.Traffic.Taxi.ITaxiSource
{
    /// <summary>
    /// The roots delegate is only called when the index is first built, and its result is then kept
    /// for the life of the object.
    /// </summary>
    public AptDatParking(Func<IReadOnlyList<string>> roots) => _roots = roots;

    /// <summary>
    /// A miss returns an empty list and false, so the caller must ask again later. Once a load has
    /// finished, even a failed one, the cached (possibly empty) list is returned with true.
    /// </summary>
    public bool TryGet(string icao, out IReadOnlyList<ParkingSpot> spots)
    {
        if (_spots.TryGetValue(icao, out spots)) return true;
        spots = Array.Empty<ParkingSpot>();
        StartLoad(icao);
        return false;
    }

    /// <summary>Наибольшее смещение от точки 1300 (нос) назад к центру стоянки, м;
    /// не больше радиуса самой стоянки.</summary>
    public const double NoseToCenterM = 10;

    /// <summary>
    /// A cached null graph still returns true: the airport was read but had no usable taxi routes.
    /// </summary>
    bool ITaxiSource.TryGet(string icao, out ValdaTec.Sim.Traffic.Taxi.TaxiGraph? graph)
    {
        if (_graphs.TryGetValue(icao, out graph)) return true;
        graph = null;
        StartLoad(icao);
        return false;
    }

    private void StartLoad(string icao)
    {
        // The _loading entry keeps repeated requests for the same airport from starting a second
        // background load while one is running.
        if (!_loading.TryAdd(icao, 0)) return;
        _ = Task.Run(() =>
        {
            IReadOnlyList<ParkingSpot> list;
            ValdaTec.Sim.Traffic.Taxi.TaxiGraph? taxi;
            // A failure is cached as an empty list and a null graph, so that airport is never
            // retried.
            try { (list, taxi) = Load(icao); }
            catch (Exception ex)
            {
                CrashLog.Note("Трафик: стоянки " + icao + " из apt.dat не прочитались — " + ex.Message);
                list = Array.Empty<ParkingSpot>();
                taxi = null;
            }
            // The graph is stored before the spots, so a caller that already sees the spots also
            // finds the graph. The loading flag is cleared only after both are stored.
            _graphs[icao] = taxi;
            _spots[icao] = list;
            _loading.TryRemove(icao, out _);
        });
    }

    /// <summary>
    /// Files are tried in priority order. The first file that yields any parking wins, and that
    /// file's graph comes with it, even if it is null. If no file has parking, the graph from the
    /// first file that lists the airport is returned.
    /// </summary>
    private (IReadOnlyList<ParkingSpot>, ValdaTec.Sim.Traffic.Taxi.TaxiGraph?) Load(string icao)
    {
        var (files, index) = Index();
        ValdaTec.Sim.Traffic.Taxi.TaxiGraph? taxi = null;
        bool first = true;
        foreach (var file in files)
        {
            // Files whose index failed have no entry here and are skipped.
            if (!index.TryGetValue(file, out var offsets)) continue;
            if (!offsets.TryGetValue(icao, out long at)) continue;
            using var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Offsets are byte positions of line starts, so the reader is created after the seek
            // and starts decoding at the header.
            s.Seek(at, SeekOrigin.Begin);
            using var sr = new StreamReader(s, Encoding.UTF8);
            var section = ReadSection(sr);
            var list = ParseLines(section);
            ValdaTec.Sim.Traffic.Taxi.TaxiGraph? graph = null;
            // A broken taxi section is only logged; the parking from the same section is still
            // used.
            try { graph = AptDatTaxi.Parse(section); }
            catch (Exception ex) { CrashLog.Note("Трафик: рулёжки " + icao + " из apt.dat не прочитались — " + ex.Message); }
            if (first)
            {
                // Рулёжка берётся из первого найденного описания аэропорта,
                // даже если в нём её нет.
                taxi = graph;
                first = false;
            }
            if (list.Count > 0) return (list, graph);
        }
        return (Array.Empty<ParkingSpot>(), taxi);
    }

    /// <summary>Строки одного аэропорта: от его 1/16/17 строки до следующей 1/16/17, 99 или конца файла.</summary>
    internal static List<string> ReadSection(TextReader reader)
    {
        var lines = new List<string>();
        string? line;
        // The first line read is the airport's own header and is always kept. Each later line is
        // tested by its first token, so "1302" or "1300" does not end the section but "1" does.
        while ((line = reader.ReadLine()) != null && lines.Count < MaxSectionLines)
        {
            if (lines.Count > 0)
            {
                var t = line.TrimStart();
                int sp = t.IndexOfAny([' ', '\t']);
                var code = sp < 0 ? t : t[..sp];
                if (code is "1" or "16" or "17" or "99") break;
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>Предел строк одного аэропорта. Нормальный — пара-другая тысяч; этот
    /// потолок лишь бережёт память от испорченного файла.</summary>
    internal const int MaxSectionLines = 2_000_000;


    /// <summary>
    /// Both stay null until Index runs, and both are assigned together under _indexGate.
    /// </summary>
    private Dictionary<string, Dictionary<string, long>> _index = null!;
    private List<string> _files = null!;
    private readonly ConcurrentDictionary<string, IReadOnlyList<ParkingSpot>> _spots = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ValdaTec.Sim.Traffic.Taxi.TaxiGraph?> _graphs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _loading = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<IReadOnlyList<string>> _roots;
    /// <summary>
    /// Serialises index building, so that concurrent background loads build the index only once and
    /// then share it.
    /// </summary>
    private readonly object _indexGate = new();

    private (List<string>, Dictionary<string, Dictionary<string, long>>) Index()
    {
        lock (_indexGate)
        {
            // After the first build, later calls reuse the same lists even if the roots would now
            // give other files.
            if (_files != null && _index != null) return (_files, _index);
            var files = AptDatFiles(_roots());
            var idx = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                try
                {
                    using var s = new FileStream(f, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite, 1 << 16);
                    idx[f] = IndexAirports(s);
                }
                catch (Exception ex)
                {
                    // A file that cannot be indexed is left out of idx but stays in the file list,
                    // so Load skips it.
                    CrashLog.Note("Трафик: оглавление " + f + " не построилось — " + ex.Message);
                }
            }
            _files = files;
            _index = idx;
            return (files, idx);
        }
    }

    /// <summary>
    /// apt.dat, по которым стоит ходить: из наборов scenery_packs.ini, а не все подряд.
    /// Нет ini — папки Custom Scenery по алфавиту. В конце — Global Scenery\Global Airports
    /// и Custom Scenery\Global Airports. Берётся первый корень, где хоть что-то нашлось.
    /// </summary>
    internal static List<string> AptDatFiles(IReadOnlyList<string> roots)
    {
        // Roots are tried in order, and the loop stops at the first root that gives at least one
        // file. Within a root, packs come in ini order, then the two Global Airports files.
        var paths = new List<string>();
        foreach (var root in roots)
        {
            var custom = Path.Combine(root, "Custom Scenery");
            var dirs = new List<string>();
            var ini = Path.Combine(custom, "scenery_packs.ini");
            try
            {
                if (File.Exists(ini))
                {
                    // Только включённые SCENERY_PACK; SCENERY_PACK_DISABLED сюда не попадают.
                    foreach (var line in File.ReadLines(ini))
                        if (line.StartsWith("SCENERY_PACK ", StringComparison.Ordinal))
                        {
                            var rel = line["SCENERY_PACK ".Length..].Trim()
                                .Replace('/', Path.DirectorySeparatorChar);
                            // Путь бывает и абсолютным; относительный — от корня сима.
                            var dir = Path.IsPathRooted(rel) ? rel : Path.Combine(root, rel);
                            // Trailing separators are trimmed so the same pack written with or
                            // without a final slash gives one path.
                            dirs.Add(dir.TrimEnd(Path.DirectorySeparatorChar));
                        }
                }
                else if (Directory.Exists(custom))
                    dirs.AddRange(Directory.GetDirectories(custom).OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
            }
            catch { }
            foreach (var d in dirs)
            {
                var f = Path.Combine(d, "Earth nav data", "apt.dat");
                // Duplicates are compared case-insensitively, so a pack listed twice yields one
                // file.
                if (File.Exists(f) && !paths.Contains(f, StringComparer.OrdinalIgnoreCase)) paths.Add(f);
            }
            string[] fallback = [Path.Combine(root, "Global Scenery", "Global Airports", "Earth nav data", "apt.dat"),
                Path.Combine(custom, "Global Airports", "Earth nav data", "apt.dat")];
            foreach (var f in fallback)
                if (File.Exists(f) && !paths.Contains(f, StringComparer.OrdinalIgnoreCase)) paths.Add(f);
            if (paths.Count > 0) break;
        }
        return paths;
    }

    /// <summary>Оглавление apt.dat: ICAO → смещение строки заголовка аэропорта
    /// (1/16/17, а также icao_code из 1302).</summary>
    internal static Dictionary<string, long> IndexAirports(Stream s)
    {
        // Reads in 64 KiB chunks and counts every byte in global to get absolute offsets. For
        // example, in "A\n1 ..." the second line starts at byte 2.
        var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var buf = new byte[1 << 16];
        var line = new List<byte>(256);
        long global = 0, lineStart = 0, header = -1;
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                byte b = buf[i];
                if (b == '\n')
                {
                    OnLine(line, lineStart, ref header, map);
                    line.Clear();
                    lineStart = global + 1;
                }
                else if (line.Count < 200) line.Add(b);
                global++;
            }
        }
        // Handles a last line with no trailing newline.
        if (line.Count > 0) OnLine(line, lineStart, ref header, map);
        return map;
    }

    private static void OnLine(List<byte> raw, long start, ref long header, Dictionary<string, long> map)
    {
        // A byte check before any string is built: only lines starting with "1 " / "1\t", "16" or
        // "17" followed by a space or tab, or "1302 " go on to be parsed.
        if (raw.Count < 3 || raw[0] != '1') return;
        if (raw[1] != ' ' && raw[1] != '\t' && !((raw[1] == '6' || raw[1] == '7') && (raw[2] == ' ' || raw[2] == '\t'))
            && !(raw.Count > 5 && raw[1] == '3' && raw[2] == '0' && raw[3] == '2' && raw[4] == ' ')) return;
        // The \r is trimmed so CRLF files split the same way as LF files.
        var parts = Encoding.ASCII.GetString(raw.ToArray()).TrimEnd('\r')
            .Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        // 1302 icao_code — тот же аэропорт ещё и под кодом ICAO из метаданных.
        if ((parts[0] == "1" || parts[0] == "16" || parts[0] == "17") && parts.Length >= 5)
        {
            header = start;
            map.TryAdd(parts[4].ToUpperInvariant(), start);
        }
        else if (parts[0] == "1302" && parts.Length >= 3 && header >= 0 && parts[1] == "icao_code")
            map.TryAdd(parts[2].ToUpperInvariant(), header);
    }

    /// <summary>Строки-стоянки одного аэропорта: 1300 (с 1301 после неё) и legacy 15.</summary>
    internal static List<ParkingSpot> ParseAirport(TextReader reader)
        => ParseLines(ReadSection(reader));

    /// <summary>Разбор уже прочитанной секции — та же секция идёт и в разбор рулёжки.</summary>
    internal static List<ParkingSpot> ParseLines(IReadOnlyList<string> section)
    {
        var list = new List<ParkingSpot>();
        bool first = true;
        (double lat, double lon, double hdg, string type, string types, string name)? pending = null;
        foreach (var raw in section)
        {
            // Поля через пробелы и табуляции; имя — остаток строки.
            var p = raw.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            // Конец своего аэропорта: 99 (конец файла) или заголовок следующего.
            // Первая строка — свой заголовок, её пропускаем.
            if (!first && p[0] is "1" or "16" or "17" or "99") break;
            first = false;
            switch (p[0])
            {
                case "1300":
                    // Any unusable 1300 line still flushes the previous stand first and is then
                    // dropped.
                    if (p.Length < 6) { FlushPending(null, null, ref pending, list); break; }
                    FlushPending(null, null, ref pending, list);
                    if (Num(p[1]) is not { } lat || Num(p[2]) is not { } lon || Num(p[3]) is not { } hdg) continue;
                    // Fields are latitude, longitude, heading, type and the pipe-separated
                    // aircraft types. The rest becomes the name, with runs of whitespace collapsed
                    // to single spaces.
                    pending = (lat, lon, hdg, p[4], p[5], string.Join(' ', p.Skip(6)));
                    break;
                case "1301":
                    // A 1301 line with no pending 1300 adds nothing.
                    if (p.Length < 2) { FlushPending(null, null, ref pending, list); break; }
                    var size = p[1];
                    var ops = p.Length >= 3 ? p[2] : null;
                    FlushPending(size, ops, ref pending, list);
                    break;
                // Legacy 15 rows are added at once as size-C ramps (18 m), with no nose-to-centre
                // shift.
                case "15":
                    if (p.Length < 4) { FlushPending(null, null, ref pending, list); break; }
                    FlushPending(null, null, ref pending, list);
                    if (Num(p[1]) is not { } lat2 || Num(p[2]) is not { } lon2 || Num(p[3]) is not { } hdg2) continue;
                    list.Add(new ParkingSpot(string.Join(' ', p.Skip(4)), lat2, lon2, Norm(hdg2),
                        RadiusBySize['C'], ParkingKind.Ramp));
                    break;
                // Any other line closes the pending stand without size or operations.
                default:
                    FlushPending(null, null, ref pending, list);
                    break;
            }
        }
        // Saves a 1300 line that was the last line of the section.
        FlushPending(null, null, ref pending, list);
        return list;
    }

    /// <summary>Радиусы стоянок по размеру ICAO из 1301, м.</summary>
    private static readonly Dictionary<char, double> RadiusBySize = new()
    {
        ['A'] = 7.5, ['B'] = 12, ['C'] = 18, ['D'] = 26, ['E'] = 32.5, ['F'] = 40,
    };

    /// <summary>
    /// Returns null for hangars, military stands, and stands whose types include none of all,
    /// heavy, jets, turboprops or props (for example only helos).
    /// </summary>
    internal static ParkingSpot? ToSpot(double lat, double lon, double hdg, string type, string types, string name,
        string? size, string? ops)
    {
        if (type == "hangar") return null;
        if (ops == "military") return null;
        var tags = types.Split('|', StringSplitOptions.RemoveEmptyEntries);
        bool all = tags.Contains("all");
        if (!all && !tags.Any(k => k is "heavy" or "jets" or "turboprops" or "props")) return null;
        double r;
        // A one-letter 1301 size wins, in either case. Otherwise the tags decide: heavy gives 32.5
        // m, all gives 26, jets or turboprops give 18, and props only gives 12.
        if (size is { Length: 1 } && RadiusBySize.TryGetValue(char.ToUpperInvariant(size[0]), out var byIcao)) r = byIcao;
        else if (tags.Contains("heavy")) r = RadiusBySize['E'];
        else if (all) r = RadiusBySize['D'];
        else if (tags.Contains("jets") || tags.Contains("turboprops")) r = RadiusBySize['C'];
        else r = RadiusBySize['B'];
        // Точка из 1300 — нос; сдвиг назад по курсу к центру стоянки, не дальше её радиуса.
        double drop = Math.Min(NoseToCenterM, r);
        // Example: types jets, no size gives r = 18 and drop = 10; at heading 90 the offsets are
        // -10 and about 0. With size A, drop is only 7.5.
        double h = hdg * Math.PI / 180;
        var (lat1, lon1) = StandAssigner.Offset(lat, lon, -Math.Sin(h) * drop, -Math.Cos(h) * drop);
        // Cargo operations take precedence over the gate type, and tie_down or GA operations make
        // a GA ramp.
        var kind = ops == "cargo" ? ParkingKind.Cargo
            : type == "gate" ? ParkingKind.Gate
            : type is "tie_down" || ops == "general_aviation" ? ParkingKind.GaRamp
            : ParkingKind.Ramp;
        return new ParkingSpot(name, lat1, lon1, Norm(hdg), r, kind);
    }

    /// <summary>
    /// Invariant culture, so a decimal point parses in any locale. NaN and infinities are rejected
    /// like unparsable text.
    /// </summary>
    private static double? Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;
    /// <summary>
    /// Wraps any heading into 0–360: -90 gives 270, and 450 gives 90.
    /// </summary>
    private static double Norm(double v) => (v % 360 + 360) % 360;

    private static void FlushPending(string? size, string? ops, ref (double lat, double lon, double hdg, string type, string types, string name)? pending, List<ParkingSpot> list)
    {
        if (pending is not { } p) return;
        // Cleared before conversion, so each 1300 line produces at most one stand, whether or not
        // ToSpot accepts it.
        pending = null;
        if (ToSpot(p.lat, p.lon, p.hdg, p.type, p.types, p.name, size, ops) is { } spot) list.Add(spot);
    }
}

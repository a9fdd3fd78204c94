namespace ValdaTec.Sim.Traffic;

/// One generated sim title with its ICAO type and operator. Airline is null for rows whose operator the catalog
/// couldn't establish.
public sealed record ModelEntry(string Title, string? Type, string? Airline, string Source);

/// How well a title matches what was asked for. Ranked rather than filtered so there's always something to
/// render. TypeOk says whether the title is actually the right type or only a closely related one; LiveryOk
/// says whether it honours the operator; Stock marks ordinary generic liveries.
public readonly record struct ModelMatch(bool TypeOk, bool LiveryOk, bool Stock)
{
    /// <summary>
    /// No type match. The livery counts as satisfied only when no operator was requested.
    /// </summary>
    public static ModelMatch StockFor(string airline) => new(false, string.IsNullOrEmpty(airline), Stock: true);
    /// Same type and same operator: the intended spawn.
    public static readonly ModelMatch Own = new(true, true, false);
}

/// The generated FSLTL titles, indexed by type, by type and operator, and by title, with the packs that carry
/// liveries for each operator.
public sealed class ModelCatalog
{
    private readonly Dictionary<string, List<ModelEntry>> _byTypeAirline = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<ModelEntry>> _byType = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _titles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SortedSet<string>> _packsByAirline = new(StringComparer.OrdinalIgnoreCase);

    public int Count { get; }
    public int Airlines { get; }

    public ModelCatalog(IEnumerable<ModelEntry> entries)
    {
        var operators = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            if (string.IsNullOrWhiteSpace(e.Title) || string.IsNullOrWhiteSpace(e.Type)) continue;
            // A title can appear more than once if two generated files overlapped; keep the first.
            if (!seen.Add(e.Type + "|" + e.Airline + "|" + e.Title)) continue;
            _titles.Add(e.Title);
            Add(_byType, e.Type!, e);
            if (!string.IsNullOrEmpty(e.Airline))
            {
                Add(_byTypeAirline, Key(e.Type!, e.Airline!), e);
                operators.Add(e.Airline!);
                if (!_packsByAirline.TryGetValue(e.Airline!, out var packs))
                    _packsByAirline[e.Airline!] = packs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                // Pack labels are a SortedSet, so PacksWith always returns them in a stable,
                // case-insensitive order without duplicates.
                packs.Add(PackLabel(e.Source));
            }
        }
        Count = _titles.Count;
        Airlines = operators.Count;
    }

    public static readonly ModelCatalog Empty = new(Array.Empty<ModelEntry>());

    /// Whether this title is one the generated catalog knows about.
    public bool Contains(string title) => _titles.Contains(title);

    /// The pack folders carrying liveries for an operator, ordered. Empty for operators the catalog has no
    /// liveries for.
    public IReadOnlyCollection<string> PacksWith(string airline)
        => _packsByAirline.TryGetValue(airline, out var packs) ? packs : Array.Empty<string>();

    /// Turns an archive filename into a pack label: FSLTL and AIG archives collapse to those names, anything
    /// else keeps its file name without extension.
    internal static string PackLabel(string source)
    {
        string name = Path.GetFileNameWithoutExtension(source.Trim());
        if (name.Contains("fsltl", StringComparison.OrdinalIgnoreCase)) return "FSLTL";
        if (name.StartsWith("aig", StringComparison.OrdinalIgnoreCase)) return "AIG";
        return name;
    }

    /// Every title worth trying for a request, best first: a livery for the right type then the right operator,
    /// then livery-less titles of that type, then other technically related pack models.
    public IEnumerable<string> Candidates(string? type, string? airline, string stableKey)
        => Ranked(type, airline, stableKey).Select(r => r.Title);

    public IEnumerable<(string Title, ModelMatch Fit)> Ranked(string? type, string? airline, string stableKey)
    {
        // A type is required. With no type nothing is returned, even if an airline is given.
        if (string.IsNullOrWhiteSpace(type)) yield break;
        var family = TypeFamilies.Of(type);
        if (!string.IsNullOrEmpty(airline))
        {
            string a = airline!;
            foreach (var e in Ordered(_byTypeAirline, Key(type, a), stableKey))
                yield return (e.Title, Fit(e, type, airline));
            // The requested type is skipped so its entries are not yielded twice, in case the
            // family includes it.
            foreach (var t in family)
                if (!t.Equals(type, StringComparison.OrdinalIgnoreCase))
                    foreach (var e in Ordered(_byTypeAirline, Key(t, a), stableKey))
                        yield return (e.Title, Fit(e, type, airline));
        }
        // Type-only entries include the airline entries already yielded above, so callers may see
        // the same title more than once.
        foreach (var e in Ordered(_byType, type, stableKey))
            yield return (e.Title, Fit(e, type, airline));
        foreach (var t in family)
            if (!t.Equals(type, StringComparison.OrdinalIgnoreCase))
                foreach (var e in Ordered(_byType, t, stableKey))
                    yield return (e.Title, Fit(e, type, airline));
    }

    private static ModelMatch Fit(ModelEntry e, string? type, string? airline) =>
        new(string.Equals(e.Type, type, StringComparison.OrdinalIgnoreCase),
            string.IsNullOrEmpty(airline) || string.Equals(e.Airline, airline, StringComparison.OrdinalIgnoreCase),
            false);

    /// The same aircraft should normally get the same livery, while different aircraft should not all pile
    /// onto the first source file in the generated catalogue. The start point comes from a hash of the stable
    /// key, so the ranking order remains reproducible between runs.
    private static IEnumerable<ModelEntry> Ordered(
        Dictionary<string, List<ModelEntry>> map, string key, string stableKey)
    {
        if (!map.TryGetValue(key, out var list) || list.Count == 0) yield break;
        // The modulus is taken on uint, so a hash above int.MaxValue cannot produce a negative
        // start index.
        int start = (int)(StableHash(stableKey) % (uint)list.Count);
        for (int i = 0; i < list.Count; i++)
            yield return list[(start + i) % list.Count];
    }

    internal static uint StableHash(string s)
    {
        // 32-bit FNV-1a over UTF-16 chars. Unlike string.GetHashCode, it gives the same value on
        // every run and process.
        uint h = 2166136261;
        foreach (char c in s)
        {
            h ^= c;
            h *= 16777619;
        }
        return h;
    }

    /// <summary>
    /// Keys are upper-cased invariantly. This is in addition to the case-insensitive dictionary
    /// comparer.
    /// </summary>
    private static string Key(string type, string airline) => type.ToUpperInvariant() + "|" + airline.ToUpperInvariant();

    private static void Add(Dictionary<string, List<ModelEntry>> map, string key, ModelEntry e)
    {
        if (!map.TryGetValue(key, out var list)) map[key] = list = new List<ModelEntry>();
        list.Add(e);
    }
}

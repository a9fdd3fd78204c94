using ValdaTec.Api;

namespace ValdaTec.Sim.Traffic;

/// <summary>Gives each ground traffic aircraft its own parking spot from the spots the active sim
/// painted, and holds that spot while the aircraft stands on it, taxis or rolls out.</summary>
public sealed class StandAssigner
{
    /// <summary>The smallest clearance around a spot that must be free of other aircraft.</summary>
    public const double MinClearM = 15;

    /// <summary>The margin added to an aircraft's half span.</summary>
    public const double SpanMarginM = 1;

    /// <summary>Held spots by item key: the spot, the airport it was claimed at and the radius needed.</summary>
    private readonly Dictionary<string, (ParkingSpot spot, string icao, double need)> _assigned = new();
    private int _playerSwaps;

    public int Count => _assigned.Count;

    /// <summary>Held spots the user's own aircraft took over since the last call; resets the count.</summary>
    public int TakePlayerSwaps()
    {
        var n = _playerSwaps;
        _playerSwaps = 0;
        return n;
    }

    /// <summary>The spot an item holds, or null.</summary>
    public ParkingSpot? SpotOf(string key) => key != null && _assigned.TryGetValue(key, out var held) ? held.spot : null;

    /// <summary>Places each stand item on its chosen spot and books spots for aircraft that taxi or roll
    /// out. A stand item with no spot is left out of the result.</summary>
    /// <param name="keep">Item keys outside this pass whose held spot stays; null = none.</param>
    public List<TrafficItemDto> Apply(IReadOnlyList<TrafficItemDto> items, IParkingSource? parking,
        double userLat, double userLon, ISet<string>? keep = null)
    {
        // Keys that still hold a spot: the kept ones and every item that stands, taxis or rolls out.
        var holds = new HashSet<string>(keep ?? (IEnumerable<string>)Array.Empty<string>());
        // Every current holder is collected before any pruning, so an item that moves from stand
        // to taxi in this pass keeps its spot.
        foreach (var it in items)
            if (HoldsStand(it)) { var key = it.StandKeyOf; if (key != null) holds.Add(key); }

        // Copied to a list first because removing while enumerating the dictionary's keys would
        // throw.
        foreach (var gone in _assigned.Keys.Where(k => !holds.Contains(k)).ToList())
            _assigned.Remove(gone);

        // The user's own aircraft and the source's other ground aircraft keep spots clear.
        var blockers = new List<(double lat, double lon)> { (userLat, userLon) };
        // The user's own position is the first entry in this list, which the swap count relies on
        // only by reading the user fix separately.
        if (parking != null) blockers.AddRange(parking.Others);

        // Every live aircraft on the ground keeps its own position clear too.
        foreach (var existing in items)
            if (existing.Live && existing.OnGround == true) blockers.Add((existing.Lat, existing.Lon));

        var result = new List<TrafficItemDto>(items.Count);
        foreach (var it in items)
        {
            // An aircraft's own live position does not block its own spot.
            var taken = blockers;
            if (it.Live && it.OnGround == true) { taken = new(blockers); taken.Remove((it.Lat, it.Lon)); }
            // Taxiing and rolling-out items book under their stand key, while stand items book
            // under their own id, so both keys must agree for a held spot to carry over.
            if (!it.OnStand)
            {
                // An aircraft taxiing or rolling out books its spot but keeps its own pose.
                if (HoldsStand(it)) { var key = it.StandKeyOf; if (key != null) Hold(key, it, parking, taken, userLat, userLon); }
                result.Add(it);
                continue;
            }

            // A stand item with no spot found is dropped from the result rather than shown at its
            // feed position.
            if (Hold(it.Id, it, parking, taken, userLat, userLon) is { } own) result.Add(Place(it, own));
        }
        return result;
    }

    /// <summary>Whether an item books a spot: on its stand, taxiing, or rolling out on the runway.</summary>
    static bool HoldsStand(TrafficItemDto i) =>
        i.OnStand || i.OnTaxi || (i.OnRunway && i.GroundPhase == "rollout");

    /// <summary>The spot an aircraft holds: a held spot at the same airport stays while nothing else sits
    /// on it, otherwise it is released and a new one is chosen.</summary>
    private ParkingSpot? Hold(string key, TrafficItemDto item, IParkingSource? parking,
        List<(double lat, double lon)> taken, double userLat, double userLon)
    {
        // Without a parking source or an airport there is nothing to hold; a previously held spot
        // is kept untouched in that case, not released.
        if (parking == null || string.IsNullOrWhiteSpace(item.AirportIcao)) return null;
        // An aircraft whose span cannot be known gets no spot at all.
        if (NeedRadiusM(item) is not { } need) return null;
        var icao = item.AirportIcao.Trim().ToUpperInvariant();

        if (_assigned.TryGetValue(key, out var held))
        {
            // The held spot is checked against every blocking fix except this aircraft's own
            // live position.
            if (held.icao == icao && !Taken(held.spot, held.need, taken)) return held.spot;
            // Count it when the user's own aircraft is what took the held spot.
            if (held.icao == icao)
            {
                var (spot, _, span) = held;
                var one = new List<(double, double)> { (userLat, userLon) };
                // Counted only when the user's aircraft alone would block the spot; another
                // aircraft blocking it does not count as a swap.
                if (Taken(spot, span, one)) _playerSwaps++;
            }
            // Released before choosing again so the old spot does not count as overlapping this
            // item's own new choice.
            _assigned.Remove(key);
        }

        // Still loading or an airport with no spots both end with no spot; the old one is already
        // released here.
        if (!parking.TryGet(icao, out var spots) || spots.Count == 0) return null;
        if (Choose(key, need, spots, taken, IsSmall(item, need)) is not { } s) return null;
        _assigned[key] = (s, icao, need);
        return s;
    }

    /// <summary>Drops every held spot.</summary>
    public void Clear() => _assigned.Clear();

    /// <summary>Whether to pass over the airline stands: a declared
    /// <see cref="TrafficItemDto.IconClass"/> decides alone; without one, a span under 20 m.</summary>
    internal static bool IsSmall(TrafficItemDto item, double need)
        => !string.IsNullOrWhiteSpace(item.IconClass) ? SmallClasses.Contains(item.IconClass) : need * 2 < 20;

    /// <summary>Best free spot for the item's need: preferred kind first, then the smaller radius, then a
    /// stable hash of the item and the spot name.</summary>
    private ParkingSpot? Choose(string id, double need, IReadOnlyList<ParkingSpot> spots,
        List<(double lat, double lon)> taken, bool small)
    {
        bool airliner = !small;
        ParkingSpot? best = null;
        // Rank 9 sits above every real kind rank of 0 to 3, but the first candidate is taken
        // through the null check anyway.
        var bestRank = (Rank: 9, Radius: double.MaxValue, Hash: 0u);
        foreach (var s in spots)
        {
            // A radius exactly equal to the need is accepted.
            if (s.RadiusM < need) continue;                     // would not hold the span
            // Small aircraft skip gates and cargo ramps.
            if (small && s.Kind is (ParkingKind.Gate or ParkingKind.Cargo)) continue;
            // A spot with another aircraft on or beside it is not free.
            if (Taken(s, need, taken)) continue;
            // Nor is one that overlaps another item's held spot.
            if (Overlaps(id, s, need)) continue;

            // Tuples compare field by field: kind rank, then the tighter radius so big stands stay
            // free, then the hash so equal stands split evenly but stay the same across passes.
            var rank = (KindRank(s.Kind, airliner), s.RadiusM, Hash(id, s.Name));
            if (best == null || rank.CompareTo(bestRank) < 0) { best = s; bestRank = rank; }
        }
        return best;
    }

    /// <summary>True when any taken fix lies inside the spot's clearance, which is at least
    /// <see cref="MinClearM"/>. Strict less-than: fixes exactly on the bound pass.</summary>
    private static bool Taken(ParkingSpot s, double need, List<(double lat, double lon)> taken)
    {
        // Example: a 12 m spot for a 17 m need is blocked by any fix within 17 m; a 5 m spot for a
        // 6 m need still clears 15 m.
        var bound = Math.Max(MinClearM, Math.Max(s.RadiusM, need));
        foreach (var (lat, lon) in taken)
            if (DistanceM(s.Lat, s.Lon, lat, lon) < bound) return true;
        return false;
    }

    /// <summary>True when another item's held spot lies closer than this need plus that spot's own
    /// need. Strict less-than.</summary>
    private bool Overlaps(string id, ParkingSpot s, double need)
    {
        foreach (var (key, (held, _, span)) in _assigned)
        {
            if (key == id) continue;
            // Example: needs of 19 m and 30 m keep the two spot centres at least 49 m apart.
            if (DistanceM(s.Lat, s.Lon, held.Lat, held.Lon) < need + span) return true;
        }
        return false;
    }

    private static readonly HashSet<string> SmallClasses = new(StringComparer.Ordinal)
    {
        "ga-single", "ga-twin", "piston-classic-twin", "biplane", "glider",
        "floatplane", "turboprop-single", "turboprop-twin-small", "bizjet",
    };

    /// <summary>Airliners: gate 0, ramp 1, cargo 2, anything else 3. Small aircraft: GA ramp 0, ramp 1,
    /// cargo 2, anything else 3.</summary>
    private static int KindRank(ParkingKind k, bool airliner) => airliner
        ? (k == ParkingKind.Gate ? 0 : k == ParkingKind.Ramp ? 1 : k == ParkingKind.Cargo ? 2 : 3)
        : (k == ParkingKind.GaRamp ? 0 : k == ParkingKind.Ramp ? 1 : k == ParkingKind.Cargo ? 2 : 3);

    /// <summary>FNV-1a over the item's id, a '|' separator and the spot's name.</summary>
    private static uint Hash(string id, string name)
    {
        // The 32-bit FNV offset basis and prime; uint arithmetic wraps on overflow by default,
        // which the hash relies on.
        var h = 2166136261u;
        foreach (var c in id + "|" + name)
        {
            h ^= c;
            h *= 16777619;
        }

        return h;
    }

    /// <summary>The aircraft fixed on its spot: position and heading from the spot, speeds and height
    /// zeroed, on the ground.</summary>
    public static TrafficItemDto Place(TrafficItemDto item, ParkingSpot s)
    {
        var o = item.Copy();
        o.Lat = s.Lat;
        o.Lon = s.Lon;
        o.TrackDeg = s.HeadingDeg;
        o.HdgDeg = s.HeadingDeg;
        o.GsKt = 0;
        o.VsFpm = 0;
        o.OnGround = true;
        o.AglFt = 0;
        return o;
    }

    /// <summary>The radius an aircraft needs free at its stand: half its wingspan, or half its class span
    /// when the wingspan is unknown, plus <see cref="SpanMarginM"/>; null when neither is known.</summary>
    public static double? NeedRadiusM(TrafficItemDto item)
        => item.WingspanM is { } w && w > 0 && double.IsFinite(w)
            ? w / 2 + SpanMarginM
            : SpanByClass(item.IconClass) is { } cls ? cls / 2 + SpanMarginM : null;

    /// <summary>The span in metres assumed for an icon class; a missing or empty class reads as 36 m,
    /// an unknown one as null.</summary>
    internal static double? SpanByClass(string iconClass) => iconClass switch
    {
        null or "" => 36.0,
        "a380" => 80.0, "an225" => 88.0, "quad-wide" or "heavy-military" => 68.0,
        "twin-wide" or "tri-wide" => 60.0,
        "rear-quad" or "turboprop-quad" or "rear-tri" or "narrowbody" => 36.0,
        "rear-twin" => 29.0, "turboprop-regional" => 27.0, "bizjet" or "sst" => 25.0,
        "turboprop-twin-small" or "piston-classic-twin" or "piston-quad" or "jet-amphibian" => 20.0,
        "floatplane" or "turboprop-single" or "ga-twin" => 15.0,
        "ga-single" or "biplane" => 11.0,
        _ => null,
    };

    /// <summary>Ground distance in metres — see <see cref="TrafficPlanner.DistanceNm"/>.</summary>
    public static double DistanceM(double lat1, double lon1, double lat2, double lon2)
        => TrafficPlanner.DistanceNm(lat1, lon1, lat2, lon2) * 1852.0;

    /// <summary>A position moved by east/north metre offsets.</summary>
    public static (double lat, double lon) Offset(double lat, double lon, double eastM, double northM)
    {
        const double earthRadiusM = 6371008.8;
        var dLat = northM / earthRadiusM * 180 / Math.PI;
        // The cosine is floored at 0.01 so a longitude step near the poles stays finite instead of
        // dividing by zero.
        var dLon = eastM / (earthRadiusM * Math.Max(0.01, Math.Cos(lat * Math.PI / 180))) * 180 / Math.PI;
        return (lat + dLat, lon + dLon);
    }
}

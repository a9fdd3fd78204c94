using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// Sim-wide AI liveries-in-use counter. Holds the (type → airline, match) result resolved for
/// every AI aircraft, keyed by sim object id, and raises <see cref="Changed"/> whenever the
/// tally moves.
/// </summary>
public sealed class TrafficLiveryStats
{
	/// <summary>How many airlines a <see cref="TrafficLiveryHint"/> lists (3: big enough to read
	/// as "who flies these types without the right paint", small enough to fit one row).</summary>
	public const int TopAirlines = 3;

	private readonly Dictionary<string, Entry> _byId = new();
	private readonly object _gate = new();

	/// <summary>The sim-wide tally changed (aircraft recorded, forgotten, liveries swapped).</summary>
	public event System.Action? Changed;

	/// <summary>Record (or refresh) one AI aircraft's resolved type/airline/livery state.</summary>
	public void Record(string id, string? type, string? airline, ModelMatch match)
	{
		// Normalizes before comparing, so "dlh " and "DLH" count as the same entry.
		var entry = new Entry(Norm(type), Norm(airline), match);
		lock (_gate)
		{
			// Entry is a record struct, so == compares Type, Airline and Match by value. An
			// unchanged re-resolve returns before the event and never raises Changed.
			if (_byId.TryGetValue(id, out var old) && old == entry) return;   // re-resolve, no change
			_byId[id] = entry;
		}
		// Raised outside the lock so handlers can call Snapshot without deadlocking on _gate.
		Changed?.Invoke();
	}

	/// <summary>Drop one aircraft (it despawned, or its chain was invalidated).</summary>
	public void Forget(string id)
	{
		lock (_gate)
			if (!_byId.Remove(id)) return;
		Changed?.Invoke();
	}

	/// <summary>Current tally: counts per bucket plus the airlines/types in the missing buckets,
	/// most frequent first.</summary>
	public TrafficLiverySnapshot Snapshot()
	{
		List<Entry> all;
		// Copies the values under the lock; the LINQ passes below then run on the copy while
		// Record and Forget keep going.
		lock (_gate) all = _byId.Values.ToList();
		if (all.Count == 0) return TrafficLiverySnapshot.Empty;

		// Aircraft with a blank airline are left out of the missing-livery bucket, because there
		// is no code to report for them.
		var missing = all.Where(e => e.Airline != null && !e.Match.LiveryOk).ToList();
		var wrongType = all.Where(e => !e.Match.TypeOk && e.Type != null).ToList();
		return new TrafficLiverySnapshot(
			all.Count,
			missing.Count,
			all.Count(e => !e.Match.Stock && !e.Match.TypeOk),
			all.Count(e => e.Match.Stock),
			Top(missing.Select(e => e.Airline)!),
			Top(wrongType.Select(e => e.Type)!));
	}

	/// <summary>
	/// Which add-on pack would cover the most of this snapshot's missing-livery traffic — the
	/// "get the library that has this" suggestion. A pack covers an airline when
	/// <see cref="ModelCatalog.PacksWith"/> lists it. Picked: most covered airlines, ties by how
	/// high its first covered airline ranks in the snapshot, then by A–Z pack name. Null when
	/// nothing's missing or the catalog is empty; a hint without a pack when no pack covers anything.
	/// </summary>
	public static TrafficLiveryHint? HintFor(TrafficLiverySnapshot s, ModelCatalog catalog)
	{
		// Returns null when nothing is missing. A catalog with no entries gets null too, not a
		// pack-less hint, since no pack could ever be named.
		if (s.NotOwnLivery == 0 || catalog.Count == 0) return null;

		// The missing airlines, most frequent first.
		var airlines = s.Airlines.Select(a => a.Key).ToList();

		// Which known airlines does each add-on cover?
		var coverage = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);
		// Iterates the Airlines list in frequency order, so each pack's covered list starts with
		// its highest-ranked airline; the kv.Value[0] tiebreak below relies on that order.
		foreach (var a in s.Airlines)
			foreach (var pack in catalog.PacksWith(a.Key))
			{
				if (!coverage.TryGetValue(pack, out var covered)) coverage[pack] = covered = [];
				covered.Add(a.Key);
			}

		// Airlines are missing but no pack lists any of them: the hint still names the top
		// airlines so the caller can point elsewhere.
		if (coverage.Count == 0)
			return new TrafficLiveryHint(null, airlines.Take(TopAirlines).ToList());

		var best = coverage
			.OrderByDescending(kv => kv.Value.Count)   // most covered airlines first...
			.ThenBy(kv => airlines.FindIndex(a => a == kv.Value[0]))  // ...then the higher-ranked airline...
			.ThenBy(kv => kv.Key, System.StringComparer.OrdinalIgnoreCase)  // ...then the A–Z tiebreak
			.First();
		// Example: a pack covering DLH, BAW, AFR and KLM reports only the first three, in snapshot
		// rank order.
		return new TrafficLiveryHint(best.Key, best.Value.Take(TopAirlines).ToList());
	}

	/// <summary>The distinct keys with their aircraft counts ("n× X"), highest count first.
	/// Ties break alphabetically so the order never flaps between runs.</summary>
	private static List<TrafficLiveryCount> Top(IEnumerable<string> keys) =>
		keys.GroupBy(k => k, System.StringComparer.OrdinalIgnoreCase)
			.Select(g => new TrafficLiveryCount(g.Key, g.Count()))
			.OrderByDescending(c => c.Count).ThenBy(c => c.Key, System.StringComparer.Ordinal)
			.ToList();

	/// <summary>Trimmed+upper-cased ICAO-style code; blank → no airline/type.</summary>
	private static string? Norm(string? s) =>
		string.IsNullOrWhiteSpace(s) ? null : s.Trim().ToUpperInvariant();

	/// <summary>One recorded aircraft. Equality drives the no-op short-circuit in
	/// <see cref="Record"/>: a re-resolve of an unchanged aircraft fires no event.</summary>
	private readonly record struct Entry(string? Type, string? Airline, ModelMatch Match);
}

using System.Collections.Generic;

namespace ValdaTec.Sim.Traffic;

/// <summary>One bucket row's count: an airline (ICAO) or aircraft-type code and how many
/// resolved AI aircraft carry it.</summary>
public sealed record TrafficLiveryCount(string Key, int Count);

/// <summary>
/// Point-in-time tally of resolved AI aircraft by what the model libraries said about them.
/// <see cref="Airlines"/>/<see cref="Types"/> list the codes within the missing-livery and
/// type-mismatch buckets respectively, most frequent first.
/// </summary>
public sealed record TrafficLiverySnapshot(
	int Total,
	int NotOwnLivery,
	int NotOwnType,
	int Stock,
	IReadOnlyList<TrafficLiveryCount> Airlines,
	IReadOnlyList<TrafficLiveryCount> Types)
{
	/// <summary>The pane's before-data state (also what <see cref="TrafficLiveryStats.Snapshot"/> returns when empty).</summary>
	public static readonly TrafficLiverySnapshot Empty = new(0, 0, 0, 0, [], []);
}

using System.Collections.Generic;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// The multi-library "Missing livery" suggestion (<see cref="TrafficLiveryStats.HintFor"/>):
/// the add-on pack covering the most of the recorded missing traffic (its name in
/// <see cref="Pack"/>) and the largest airlines whose liveries that add-on would bring.
/// <see cref="Pack"/> is null when no pack covers any missing airline (the caller falls back
/// to plugin/stock pointers).
/// </summary>
public sealed record TrafficLiveryHint(string? Pack, IReadOnlyList<string> Airlines);

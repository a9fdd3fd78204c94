/*
 * Groups everything one check screen shows into a single immutable positional record, so it can be
 * handed to a view as one value.
 */
using System.Collections.Generic;

namespace ValdaTec.ViewModels;

/// <summary>
/// Record equality compares the lists by reference, not by their items, and the constructor stores
/// the given lists without copying them.
/// </summary>
public sealed record CheckScreenModel(
    string Subtitle,
    IReadOnlyList<CounterModel> Counters,
    BoardModel Board,
    IReadOnlyList<StageModel> Stages,
    string WholeHeaderNote,
    IReadOnlyList<WholeRowModel> WholeRows,
    IReadOnlyList<CockpitItemModel> Cockpit,
    StripModel Strip,
    BadgeModel Badge,
    bool Narrow);

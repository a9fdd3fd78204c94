namespace ValdaTec.Sim.Traffic;

using ValdaTec.Api;

/// <summary>
/// Keeps one id per plane when the simulator reports it under more than one.
///
/// Every id a listing names — the item's own id and its stand key — is mapped to one canonical
/// id. When two ids that used to belong to different live planes turn out to be one, the later
/// one is listed as an orphan and its rows are dropped. Ids that nothing names any more are
/// forgotten.
/// </summary>
public sealed class TrafficLinks
{
    /// <summary>How many ids are currently mapped — a diagnostic count.</summary>
    public int Count => _obj.Count;

    /// <summary>
    /// Apply one listing: map every id to its plane's canonical id, join the ids that turned out to
    /// be one plane, and list in <paramref name="orphans"/> the canonical ids the join retired.
    /// </summary>
    /// <remarks>
    /// Rows under one canonical id are merged into one, preferring a row that is not on a stand.
    /// Rows without an id pass through as they are. Rows of an orphan are left out.
    /// </remarks>
    public List<TrafficItemDto> Apply(IReadOnlyList<TrafficItemDto> items, IReadOnlyCollection<string> alive, List<string> orphans)
    {
        // A set passed in is used as it is; any other collection is copied once so lookups stay
        // cheap.
        var aliveSet = alive as ISet<string> ?? new HashSet<string>(alive);
        var heard = new HashSet<string>();          // every id seen this round
        var byObj = new Dictionary<string, int>();  // canonical id → index below
        // An id counts as live if the caller lists it or it already got a row this round, so ids
        // joined earlier in the same listing still resolve.
        bool Live(string o) => aliveSet.Contains(o) || byObj.ContainsKey(o);

        var result = new List<TrafficItemDto>(items.Count);
        foreach (var item in items)
        {
            if (string.IsNullOrEmpty(item.Id)) { result.Add(item); continue; }
            var standKey = item.StandKeyOf;
            // Stand keys are remembered even when equal to the id, so StandKeysOf can report them.
            if (standKey is not null) _standKeys.Add(standKey);
            // A stand key equal to the id adds nothing.
            if (standKey == item.Id) standKey = null;
            heard.Add(item.Id);
            if (standKey is not null) heard.Add(standKey);
            var idObj = _obj.TryGetValue(item.Id, out var co) && Live(co) ? co : null;
            var standObj = standKey is not null && _obj.TryGetValue(standKey, out var so) && Live(so) ? so : null;
            // The item's own id mapping wins over the stand key's; with neither live, the item's
            // id becomes canonical.
            var canonical = idObj ?? standObj ?? item.Id;

            // Both ids were live planes of their own: the stand key's one is retired.
            if (idObj is not null && standObj is not null && idObj != standObj) orphans.Add(standObj);

            // Both ids are pointed at the canonical one, so a later listing under either name
            // reaches the same plane.
            _obj[item.Id] = canonical;
            if (standKey is not null) _obj[standKey] = canonical;
            var row = canonical == item.Id ? item : WithId(item, canonical);
            if (byObj.TryGetValue(canonical, out var i))
            {
                // Two reports can name the one plane; the one off a stand wins.
                if (result[i].OnStand && !row.OnStand) result[i] = row;
            }
            else { byObj[canonical] = result.Count; result.Add(row); }
        }

        // What nothing named any more, and what points at a retired plane, is forgotten.
        foreach (var (from, to) in _obj.ToList())
            if (!heard.Contains(from) && !Live(to) || orphans.Contains(to)) Forget(from);

        // The retired planes' rows go, this round.
        if (orphans.Count > 0) result.RemoveAll(i => orphans.Contains(i.Id));
        return result;
    }

    /// <summary>The canonical id an id or stand key maps to now — null when it is not known.</summary>
    public string? ObjectOf(string idOrKey) => _obj.TryGetValue(idOrKey, out var o) ? o : null;

    /// <summary>Stand keys that map to one of the given planes.</summary>
    public HashSet<string> StandKeysOf(IEnumerable<string> objects)
    {
        var found = new HashSet<string>(objects);
        var result = new HashSet<string>();
        foreach (var (from, to) in _obj)
            if (found.Contains(to) && _standKeys.Contains(from)) result.Add(from);
        return result;
    }

    public void Clear() { _obj.Clear(); _standKeys.Clear(); }

    private void Forget(string from)
    { _obj.Remove(from); _standKeys.Remove(from); }

    /// <summary>A copy with the plane's canonical id.</summary>
    private static TrafficItemDto WithId(TrafficItemDto item, string id)
    {
        var copy = item.Copy();
        copy.Id = id;
        return copy;
    }

    private readonly Dictionary<string, string> _obj = [];
    private readonly HashSet<string> _standKeys = [];
}

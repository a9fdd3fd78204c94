namespace ValdaTec.Sim;

/// <summary>
/// Cache of the last-read value for every L:var, keyed by name.
///
/// <para>
/// Accessors are thread-safe: one thread may write while another reads.
/// </para>
///
/// <para>
/// <b>Staleness window</b>. Every <see cref="Set"/> stamps the supplied UTC
/// time; <see cref="Snapshot"/> drops any value whose age is greater than
/// the stale window (<see cref="DefaultStaleAfter"/> unless another is
/// given). A value that stops being written therefore ages out of the
/// snapshot on its own, without the cache having to be cleared.
/// </para>
/// </summary>
internal sealed class LvarCache
{
    readonly object _lock = new();
    readonly Dictionary<string, (double Value, DateTime LastSeenUtc, LvarWrite Write)> _values = new();

    /// <summary>
    /// Default age past which a cached value stops being dispatched.
    /// </summary>
    public static readonly TimeSpan DefaultStaleAfter = TimeSpan.FromSeconds(15);

    readonly TimeSpan _staleAfter;
    DateTime? _onChangeAliveUtc;
    int _staleDrops;

    public LvarCache(TimeSpan? staleAfter = null)
    {
        // A null argument falls back to the 15 second default.
        _staleAfter = staleAfter ?? DefaultStaleAfter;
    }

    /// <summary>Entries left out of snapshots because they had aged out.</summary>
    public int StaleDrops { get { lock (_lock) return _staleDrops; } }

    /// <summary>Number of L:vars currently cached.</summary>
    public int Count { get { lock (_lock) return _values.Count; } }

    /// <summary>
    /// Records the latest value for <paramref name="name"/>.
    /// <paramref name="nowUtc"/> is injected so staleness is testable without
    /// sleeping; callers pass the same clock they read back with
    /// <see cref="Snapshot"/>.
    /// </summary>
    /// <param name="write">
    /// For <see cref="LvarWrite.OnChange"/> entries the age is measured from
    /// the later of their own last write and the last
    /// <see cref="NoteOnChangeSourceAlive"/> stamp.
    /// </param>
    public void Set(string name, double value, DateTime nowUtc, LvarWrite write = LvarWrite.EveryTick)
    {
        lock (_lock) _values[name] = (value, nowUtc, write);
    }

    /// <summary>
    /// Stamps the liveness time of the change-callback source, which keeps
    /// every OnChange-class entry fresh while the source is alive.
    /// </summary>
    public void NoteOnChangeSourceAlive(DateTime nowUtc)
    {
        lock (_lock) _onChangeAliveUtc = nowUtc;
    }

    /// <summary>
    /// Marks every cached entry as OnChange-class, keeping its value and its
    /// last write time.
    /// </summary>
    public void HandOverToOnChange()
    {
        lock (_lock)
        {
            // Keys are copied first because assigning through the indexer while enumerating the
            // live key collection would invalidate the enumerator.
            foreach (var key in _values.Keys.ToList())
            {
                var e = _values[key];
                // Only entries not already OnChange are rewritten, and the last write time is
                // carried over, so a handed-over entry keeps its own age until a liveness stamp is
                // later.
                if (e.Write != LvarWrite.OnChange)
                    _values[key] = (e.Value, e.LastSeenUtc, LvarWrite.OnChange);
            }
        }
    }

    /// <summary>
    /// Drops all cached values and the change-source liveness stamp.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _values.Clear();
            // The stamp is reset too, so a later OnChange entry is not kept fresh by liveness from
            // before the clear.
            _onChangeAliveUtc = null;
        }
    }

    /// <summary>
    /// The time an entry's age is measured from: its own last write, or for
    /// an OnChange-class entry the change-source liveness stamp when that is
    /// later.
    /// </summary>
    DateTime AgeFrom((double Value, DateTime LastSeenUtc, LvarWrite Write) e)
    {
        // A liveness stamp older than the entry's own write is ignored, so a stale stamp can never
        // make an entry look older than its last write.
        if (e.Write == LvarWrite.OnChange && _onChangeAliveUtc is { } alive && alive > e.LastSeenUtc)
            return alive;
        return e.LastSeenUtc;
    }

    /// <summary>
    /// Dispatch-ready snapshot: every cached value whose age is within the
    /// stale window at <paramref name="nowUtc"/>, as a fresh dictionary the
    /// caller owns. Returns null when nothing fresh is left instead of
    /// allocating an empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, double>? Snapshot(DateTime nowUtc)
    {
        lock (_lock)
        {
            if (_values.Count == 0)
                return null;

            Dictionary<string, double>? fresh = null;
            foreach (var (name, (value, lastSeen, write)) in _values)
            {
                // An entry aged exactly the window is still fresh; only a strictly greater age
                // drops it. Example: window 15 s, last write 10:00:00, now 10:00:15 keeps it,
                // 10:00:15.001 drops it.
                if (nowUtc - AgeFrom((value, lastSeen, write)) > _staleAfter)
                {
                    // Counted on every snapshot, so one entry that stays stale adds to the count
                    // each time it is left out.
                    _staleDrops++;
                    continue;
                }
                // Allocated only once a fresh entry turns up, so a cache holding nothing but stale
                // entries still returns null. Sized to the whole cache, which is the upper bound
                // on fresh entries.
                fresh ??= new Dictionary<string, double>(_values.Count);
                fresh[name] = value;
            }
            return fresh;
        }
    }

    /// <summary>
    /// The cached names whose age is past the stale window at
    /// <paramref name="nowUtc"/>, sorted ordinally.
    /// </summary>
    public IReadOnlyList<string> StaleNames(DateTime nowUtc)
    {
        lock (_lock)
        {
            var stale = new List<string>();
            foreach (var (name, (value, lastSeen, write)) in _values)
            {
                if (nowUtc - AgeFrom((value, lastSeen, write)) > _staleAfter)
                    stale.Add(name);
            }

            // Ordinal sort gives a stable order independent of dictionary order and culture.
            stale.Sort(StringComparer.Ordinal);
            return stale;
        }
    }
}

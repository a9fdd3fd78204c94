namespace ValdaTec.Sim.Traffic;

using ValdaTec.Api;

/// <summary>
/// How the traffic overlay is going — for us.
///
/// The traffic code counts what happens while an overlay runs and sends one short row a
/// minute to the site, whenever something changed. What is counted:
///   - <b>models</b> — how many were tried, which ones did not come out at all (by title and
///     type), how often no model was free, and how many were dropped;
///   - <b>frame rate</b> — the simulator's own figure, sampled once a second: each minute's average
///     is filed by how many boards were on screen — 0 boards, 1-5, 6-10, 11-20, over 20 — or apart
///     when no traffic ran, with the average and the worst minute of each. Nothing is measured
///     here: the simulator says how fast it ran;
///   - <b>how the taxi route came out</b> — how many routes were drawn on the ground graph, how
///     many fell back, and how many found no ground layout at all;
///   - <b>whether the engines had come off</b> when a plane is removed or moved on;
///   - <b>whether an aircraft's own set-up took</b> — how often each part was seen confirmed, and
///     how often the simulator refused;
///   - player go-arounds and stand swaps, and fleet tech stops, ground holds and missed approaches.
///
/// Versions are left out: the site has them.
/// </summary>
public sealed class TrafficJournal
{
    /// <summary>How often a row goes out.</summary>
    public static readonly TimeSpan ReportEvery = TimeSpan.FromMinutes(1);

    /// <summary>The least time between two samples.</summary>
    public static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(1);

    /// <summary>How long one minute's samples run before they are summarised.</summary>
    public static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    /// <summary>How long a gap in the measuring may be before it counts as paused.</summary>
    public static readonly TimeSpan SampleGap = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The lowest number of frame-rate samples a minute's mean is computed from.
    ///
    /// Samples come in at most once a second — around 60 a minute — and a minute is only
    /// summarised once it contains at least this many.
    /// </summary>
    public const int MinSamplesPerMinute = 45;

    /// <summary>
    /// Bucket floors by how many boards were on screen: a minute's average is filed under the
    /// highest floor its mean board count reaches.
    /// </summary>
    public static readonly int[] FpsBuckets = [0, 1, 6, 11, 21];

    /// <summary>The extra bucket after the last threshold, for minutes without traffic.</summary>
    private static readonly int OffBucket = FpsBuckets.Length;

    public const int MaxModels = 20;
    public const int MaxProblems = 5;
    private const int TitleMax = 160;
    private const int TypeMax = 8;
    private const int ProblemMax = 300;
    private const int TypesByIdMax = 2000;

    /// <summary>How many livery airlines and types go up — the most used either way.</summary>
    public const int MaxKeys = 20;

    /// <summary>The longest livery key sent.</summary>
    private const int KeyMax = 16;

    private readonly string _sim;

    public TrafficJournal(string sim) => _sim = sim;

    /// <summary>The traffic livery sniffer's findings — <see cref="LiveriesOf"/>.</summary>
    public Func<TrafficLiveriesReq?>? LiveriesSource { get; set; }

    private bool _dirty;
    private int _attempts, _failed, _noModel, _dropped;
    private int _shownMax;
    private int _shown;
    private int _fetchFailed;
    private int _taxiRoutes, _taxiFallbacks, _taxiNoGraph;
    private int _enginesOff, _enginesNotOff;
    private int _playerGoArounds, _playerStandSwaps;
    private bool _minuteTraffic;

    /// One minute's running totals: the mean is <c>Sum / N</c>, so every sample counts equally.
    private double _fpsSum;
    private double _boardsSum;
    private int _fpsN;

    private DateTime _startedAt = DateTime.MinValue;
    private DateTime _nextReport = DateTime.MinValue;
    private readonly SortedDictionary<string, int> _configConfirmed = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, int> _configGaveUp = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FleetActivity> _fleetActivity = new();
    private int _fleetTechStops, _fleetGroundHolds, _fleetMissedApproaches;
    private readonly Dictionary<string, string> _typeById = new();
    private readonly Dictionary<string, (string? Type, int Value)> _failedModels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _problems = [];
    private DateTime _minuteStart = DateTime.MinValue;
    private DateTime _lastSample = DateTime.MinValue;
    private readonly int[] _bucketMinutes = new int[FpsBuckets.Length + 1];
    private readonly double[] _bucketSum = new double[FpsBuckets.Length + 1];
    private readonly double[] _bucketMin = new double[FpsBuckets.Length + 1];

    public int Attempts => _attempts;

    public void Attempt(string id, string type)
    {
        _attempts++;
        // The id-to-type map is bounded by wiping it whole once it reaches TypesByIdMax; a later
        // Failed for an id seen before the wipe then records no type.
        if (_typeById.Count >= TypesByIdMax) _typeById.Clear();
        _typeById[id] = type;
        _dirty = true;
    }

    public void Failed(string id, string title)
    {
        _failed++;
        _dirty = true;
        title = Cut(title, TitleMax);
        // A title that is empty after trimming counts as a failure but gets no row of its own.
        if (title.Length == 0) return;
        // A title seen before only adds to its count, even once the table is full, so known
        // failures keep counting.
        if (_failedModels.TryGetValue(title, out var e)) { _failedModels[title] = e with { Value = e.Value + 1 }; return; }
        // New titles stop at 100, so a session full of distinct failures stays bounded; the
        // failure itself is still counted in _failed.
        if (_failedModels.Count >= 100) return; // a journal, not a dump
        _typeById.TryGetValue(id, out var type);
        _failedModels[title] = (type is null ? null : Cut(type, TypeMax), 1);
    }

    /// <summary>Every model the simulator had for a type was in use already.</summary>
    public void NoModel() { _noModel++; _dirty = true; }

    /// <summary>A plane that was left alone, not created.</summary>
    public void Dropped() { _dropped++; _dirty = true; }

    /// <summary>The server could not be asked: a failed call or answer.</summary>
    public void FetchFailed() { _fetchFailed++; _dirty = true; }

    // ----- How the taxi route came out -----

    /// <summary>The taxi counters so far.</summary>
    public int TaxiRoutes => _taxiRoutes;
    public int TaxiFallbacks => _taxiFallbacks;
    public int TaxiNoGraphs => _taxiNoGraph;

    public void TaxiRoute() { _taxiRoutes++; _dirty = true; }
    public void TaxiFallback() { _taxiFallbacks++; _dirty = true; }

    /// <summary>An airport that had no ground layout at all.</summary>
    public void TaxiNoGraph() { _taxiNoGraph++; _dirty = true; }

    // ----- Player-stand clearing -----

    /// <summary>How many player go-arounds were counted so far.</summary>
    public int PlayerGoArounds => _playerGoArounds;

    public void PlayerGoAround(int n = 1) { _playerGoArounds += n; _dirty = true; }

    /// <summary>How many times a player stand was swapped for another one.</summary>
    public int PlayerStandSwaps => _playerStandSwaps;

    public void PlayerStandSwap(int n = 1) { _playerStandSwaps += n; _dirty = true; }

    /// <summary>A remove or a move ran: whether the aircraft's engines had come off by then.</summary>
    public void EnginesParked(bool off) { if (off) _enginesOff++; else _enginesNotOff++; _dirty = true; }

    /// <summary>Set-up finished: switched the way it was asked for, or the simulator refused again.</summary>
    public void ConfigSettled(string part, bool ok)
    {
        var d = ok ? _configConfirmed : _configGaveUp;
        d[part] = d.GetValueOrDefault(part) + 1;
        _dirty = true;
    }

    private static List<TrafficKeyCountReq>? KeyCounts(SortedDictionary<string, int> d) => d.Count == 0 ? null
        : d.Select(kv => new TrafficKeyCountReq { Key = kv.Key, Count = kv.Value }).ToList();

    // ----- Fleet activity -----

    /// <summary>
    /// What this aircraft is doing — set only while it's doing something.
    ///
    /// Three facts, each of which can hold at once: parked off the field it belongs to
    /// (<paramref name="StopAirport"/>), held by a guard (<paramref name="Held"/>), and the ordinal
    /// of the last missed approach counted for it (<paramref name="MissedOrdinal"/>; the count adds
    /// once per new one). An aircraft with none of the three leaves no entry, and a later listing
    /// with none of them then forgets the one it had.
    /// </summary>
    private readonly record struct FleetActivity(string? StopAirport, bool Held, long MissedOrdinal);

    /// <summary>
    /// One sighting of a fleet aircraft, for the fleet-activity counters.
    ///
    /// One counter per <i>fact</i>, not one pass — a plane can be two at the same time, and an
    /// if/else here would quietly log the second one as the first.
    /// </summary>
    internal void FleetMove(TrafficItemDto item, TrafficPose pose, bool held, long missedOrdinal)
    {
        // A stop is kept only while on the ground, and not once the plane is at another field.
        var keep = _fleetActivity.GetValueOrDefault(item.Id).StopAirport;
        // The stop is forgotten in the air, or when the plane reports a field other than the one
        // it stopped at; a row with no airport keeps it.
        if (!pose.OnGround || item.AirportIcao is { } here && !string.Equals(keep, here, StringComparison.Ordinal))
            keep = null;

        // A tech stop counts once per stay: only when no stop is already kept, so repeated
        // sightings on the same field add nothing.
        if (item.TechnicalStop && pose.OnGround && keep is null &&
            item.AirportIcao is { Length: > 0 } ap) { keep = ap; _fleetTechStops++; _dirty = true; }

        // A hold counts on the change from not held to held on the ground; the stored Held flag
        // stops each later sighting adding again.
        if (held && pose.OnGround && !_fleetActivity.GetValueOrDefault(item.Id).Held)
        { _fleetGroundHolds++; _dirty = true; }

        var missed = _fleetActivity.GetValueOrDefault(item.Id).MissedOrdinal;
        // Ordinals only count upwards: a missed approach with an ordinal no higher than the last
        // one stored was counted already.
        if (!pose.OnGround && missedOrdinal > missed) { missed = missedOrdinal; _fleetMissedApproaches++; _dirty = true; }

        // With no stop, no hold and no missed approach the entry goes, so the table only holds
        // planes with something to remember.
        if (keep is null && !held && missed == 0) { _fleetActivity.Remove(item.Id); return; }
        // At the bound one other entry is evicted to make room; an id already present is
        // overwritten in place and evicts nothing.
        if (_fleetActivity.Count >= TypesByIdMax && !_fleetActivity.ContainsKey(item.Id))
            _fleetActivity.Remove(_fleetActivity.Keys.First());                     // bound it
        _fleetActivity[item.Id] = new(keep, held, missed);
    }

    /// <summary>
    /// Problems are trimmed and cut to ProblemMax; only the first MaxProblems distinct texts are
    /// kept, later known ones still count up, and new ones past the limit are dropped.
    /// </summary>
    public void Problem(string text) { text = Cut(text, ProblemMax); if (text.Length == 0) return; _dirty = true; if (_problems.TryGetValue(text, out var c)) _problems[text] = c + 1; else if (_problems.Count < MaxProblems) _problems[text] = 1; }


    /// <summary>
    /// How many boards were on screen, and how fast the simulator reported it ran.
    ///
    /// <paramref name="fps"/> is the simulator's own figure, passed in raw — it is <b>not</b> measured
    /// here. Minutes with no traffic are kept apart.
    /// </summary>
    public void Sample(DateTime now, bool traffic, int shown, double? fps)
    {
        if (_startedAt == DateTime.MinValue) Begin(now);
        // With traffic off the board count is forced to 0, so the shown figure and the minute's
        // board mean never carry stale boards.
        if (!traffic) shown = 0;

        if (shown != _shown) { _shown = shown; _dirty = true; }
        // ShownMax is a high-water mark for the whole session and is never reset by a report.
        if (shown > _shownMax) _shownMax = shown;

        // Throttled here to one sample per SampleEvery. A gap longer than SampleGap, a clock that
        // has gone backwards, or a switch between traffic and none starts a new minute.
        if (now - _lastSample < SampleEvery && now >= _lastSample) return;
        // A clock that went backwards skips the throttle above and lands here, restarting the
        // minute rather than mixing samples across the jump.
        if (_minuteStart == DateTime.MinValue || now - _lastSample > SampleGap || now < _lastSample
            || traffic != _minuteTraffic) StartMinute(now, traffic);
        _lastSample = now;

        // Only finite readings above 0 and below 1000 count; a missing or wild figure still
        // advances _lastSample but adds nothing to the mean.
        if (fps is { } f && double.IsFinite(f) && f is > 0 and < 1000)
        {
            _fpsSum += f; _boardsSum += shown; _fpsN++;
        }

        // A minute is summarised once it has run its span, and only if it gathered enough samples.
        if (now - _minuteStart < Minute) return;

        // A minute with fewer than MinSamplesPerMinute valid readings is thrown away, not filed;
        // the next minute starts either way.
        if (_fpsN >= MinSamplesPerMinute)
        {
            var fpsMean = _fpsSum / _fpsN;
            // The board mean is rounded half away from zero: a mean of 5.5 rounds to 6 and files
            // under the 6-10 bucket, 5.4 under 1-5.
            var bucket = _minuteTraffic ? Bucket((int)Math.Round(_boardsSum / _fpsN, MidpointRounding.AwayFromZero)) : OffBucket;
            // The first minute in a bucket sets its minimum outright, since the array starts at 0
            // and Math.Min would keep that 0.
            _bucketMin[bucket] = _bucketMinutes[bucket] == 0 ? fpsMean : Math.Min(_bucketMin[bucket], fpsMean);
            _bucketSum[bucket] += fpsMean; _bucketMinutes[bucket]++;
            _dirty = true;
        }
        StartMinute(now, traffic);
    }

    /// <summary>A pause: the minute under way is dropped, and the next sample starts a new one.</summary>
    public void Pause() => _minuteStart = DateTime.MinValue;

    public TrafficReportReq? TakeReport(DateTime now, bool includeFleetEvidence = false)
    {
        if (_startedAt == DateTime.MinValue) Begin(now);
        // Nothing goes out before the next report time or when nothing changed; both are re-armed
        // only when a row is built.
        if (now < _nextReport || !_dirty) return null;

        // Counters are never reset after a report: each row carries the totals since Begin, not
        // the change since the last row.
        _nextReport = now + ReportEvery;
        _dirty = false;

        var r = new TrafficReportReq
        {
            StartedAt = _startedAt, Sim = _sim,
            Attempts = _attempts, Failed = _failed, NoModel = _noModel, Dropped = _dropped, ShownMax = _shownMax, Shown = _shown, FetchFailed = _fetchFailed,
            TaxiRoutes = _taxiRoutes, TaxiFallbacks = _taxiFallbacks, TaxiNoGraph = _taxiNoGraph,
            EnginesOff = _enginesOff, EnginesNotOff = _enginesNotOff,
            PlayerGoArounds = _playerGoArounds, PlayerStandSwaps = _playerStandSwaps,
            // Sent only when asked for and not zero. The counters themselves keep counting —
            // only the upload is gated.
            FleetTechStops = includeFleetEvidence && _fleetTechStops > 0 ? _fleetTechStops : null,
            FleetGroundHolds = includeFleetEvidence && _fleetGroundHolds > 0 ? _fleetGroundHolds : null,
            FleetMissedApproaches = includeFleetEvidence && _fleetMissedApproaches > 0 ? _fleetMissedApproaches : null,
            // Which set-up parts the simulator confirmed, and which it refused — none when empty.
            ConfigConfirmed = KeyCounts(_configConfirmed), ConfigGaveUp = KeyCounts(_configGaveUp),
            Liveries = LiveriesSource?.Invoke(),
            FailedModels = _failedModels
            .OrderByDescending(kv => kv.Value.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(MaxModels)
            .Select(kv => new TrafficFailedModelReq { Title = kv.Key, Type = kv.Value.Type, Count = kv.Value.Value })
            .ToList(),
            Problems = _problems.Select(kv => new TrafficProblemReq { Text = kv.Key, Count = kv.Value }).ToList()
        };

        // Only buckets that collected at least one minute go up; the last one holds the minutes
        // without traffic.
        for (var i = 0; i <= OffBucket; i++)
            if (_bucketMinutes[i] > 0)
                r.Fps.Add(new TrafficFpsReq
                {
                    Traffic = i != OffBucket, Boards = i == OffBucket ? 0 : FpsBuckets[i], Minutes = _bucketMinutes[i],
                    Avg = Math.Round(_bucketSum[i] / _bucketMinutes[i], 1),
                    Min = Math.Round(_bucketMin[i], 1)
                });
        return r;
    }

    /// <summary>What the traffic livery sniffer knows right now — none while there is no traffic at all.</summary>
    public static TrafficLiveriesReq? LiveriesOf(TrafficLiverySnapshot s)
    {
        static List<TrafficKeyCountReq> Top(IReadOnlyList<TrafficLiveryCount> list)
            => list.Take(MaxKeys).Select(c => new TrafficKeyCountReq { Key = Cut(c.Key, KeyMax), Count = c.Count }).ToList();
        // A snapshot with no aircraft gives no livery block at all rather than an empty one.
        return s.Total == 0 ? null : new()
        {
            Total = s.Total, NotOwnLivery = s.NotOwnLivery, NotOwnType = s.NotOwnType, Stock = s.Stock,
            Airlines = Top(s.Airlines), Types = Top(s.Types)
        };
    }

    /// <summary>
    /// The bucket a board count falls in: the index of the last floor in <see cref="FpsBuckets"/>
    /// it reaches. Anything below the first floor lands in bucket 0.
    /// </summary>
    internal static int Bucket(int boards)
    {
        // The floors are ascending, so the last one reached is the highest; with floor 0 first,
        // any negative count also ends in bucket 0.
        var result = 0;
        for (var i = 0; i < FpsBuckets.Length; i++)
            if (boards >= FpsBuckets[i]) result = i;
        return result;
    }

    private void Begin(DateTime now) { _startedAt = now; _nextReport = now + ReportEvery; }

    private void StartMinute(DateTime now, bool traffic)
    { _minuteStart = now; _minuteTraffic = traffic; _fpsSum = 0; _boardsSum = 0; _fpsN = 0; }

    /// <summary>
    /// Trimming comes before the length check, so surrounding spaces never use up the limit.
    /// </summary>
    private static string Cut(string s, int max) { s = s.Trim(); return s.Length <= max ? s : s[..max]; }
}

using System.Collections.Concurrent;
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.Sim.Traffic.Taxi;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// Builds the nearby traffic feed: polls the server and shows the answer as AI aircraft in the sim.
/// Pauses while an online network client is running.
/// </summary>
public sealed class TrafficFeed : IDisposable
{
    public static readonly TimeSpan Step = TimeSpan.FromMilliseconds(50);

    /// <summary>Minimum interval between full move passes when the sink asks for throttled moves.</summary>
    public static readonly TimeSpan NpcMoveEvery = TimeSpan.FromMilliseconds(200);

    /// <summary>How long the latest local frame counts as the player's current position.</summary>
    private static readonly TimeSpan FrameFresh = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan NetworkCheckEvery = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ReconnectAfter = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RetryAfterError = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RetryAfterNotFound = TimeSpan.FromMinutes(5);
    public const int PollSecMin = 1;
    public const int PollSecMax = 60;
    /// <summary>Deadline for one server request.</summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(10);

    private const int MaxAttemptsPerAircraft = 8;

    public const double NpcEveryStepNm = 10;
    private const int MaxSimRecreates = 2;

    private readonly TrafficFetchWind _fetch;
    private readonly Func<ITrafficSink> _sinkFactory;
    private readonly Func<string?> _networkClient;
    private readonly Action<string> _log;
    private readonly TrafficReport? _report;
    private readonly TrafficJournal _journal;
    /// <summary>
    /// Upload for observed airport graphs. Null when no uploader was given or the sim is unknown.
    /// </summary>
    private readonly AirportGraphUploader? _airportLayouts;

    /// <summary>The report in flight; only one is sent at a time.</summary>
    private Task? _reportTask;
    private bool _reportOff;
    private int _reportFailSaid;
    private readonly Func<ITrafficSink, ITaxiPaths> _taxiOf;
    private ITaxiPaths? _taxiPaths;
    private readonly HashSet<string> _groundIds = new();

    public int Shown => _sink?.Shown ?? 0;

    private readonly TrafficPlanner _planner = new();
    private readonly StandAssigner _stands = new();
    private readonly TrafficLinks _links = new();
    private readonly Dictionary<string, TaxiState> _taxi = new();
    private readonly TrafficModelPicker _picker = new();
    public TrafficLiveryStats Liveries { get; } = new();
    private readonly ConcurrentQueue<(string Id, string Model)> _failures = new();
    private readonly ConcurrentQueue<string> _simRemoved = new();
    private readonly ConcurrentQueue<bool> _enginesParked = new();
    private readonly ConcurrentQueue<(string Part, bool Ok)> _configSettled = new();
    private readonly Dictionary<string, int> _recreates = new();
    private readonly Dictionary<string, int> _attempts = new();
    private readonly HashSet<string> _skip = new();
    private readonly object _optGate = new();

    /// <summary>Serialised ticks; <see cref="Dispose"/> never interleaves with one.</summary>
    private readonly object _tickGate = new();
    private readonly CancellationTokenSource _cts = new();

    private int _radiusNm = TrafficSettings.DefaultRadiusNm;
    private int _max = TrafficSettings.DefaultMaxAircraft;
    private DateTime _userAt = DateTime.MinValue;

    /// <summary>
    /// Radio altitude from the same frame as <see cref="_userAt"/> — NaN when the sim gives none.
    /// </summary>
    private double _userAglFt = double.NaN;
    /// <summary>
    /// Length of each go-around chain so far (<see cref="TrafficPlanner.PlayerGoAroundsOf"/>), so the
    /// journal counts new events rather than the total chain length.
    /// </summary>
    private readonly Dictionary<string, int> _playerGoArounds = new();
    /// <summary>Which part of the surface each taxiing aircraft is going through this round.</summary>
    private sealed class TaxiState
    {
        public required string Phase;
        public bool Resolved;
        public IGroundPath? Path;
        public DateTime Start;
        public ParkingSpot? Spot;
    }
    private DateTime _nextConnect = DateTime.MinValue;
    private bool _enabled;
    private double _userLat;
    private double _userLon;
    private bool _userOnGround;
    private bool _wasEnabled;
    /// <summary>
    /// <see cref="SimFrame.SimFps"/> of the latest local frame, sampled into the journal.
    /// </summary>
    private double? _simFps;
    private string? _ownTitle;
    private ITrafficSink? _sink;
    private DateTime _connectAt;
    /// <summary>Wind the sim measured where the player is now — for the next poll's wind answer.</summary>
    private TrafficWindFix? _localWind;
    /// <summary>Traffic from the previous answer; the local wind is attached to its nearest airport.</summary>
    private IReadOnlyList<TrafficItemDto> _nearbyForWind = [];
    /// <summary>
    /// Whether the server computes wind near the sim traffic — the previous answer's flag.
    /// </summary>
    private bool _supportsSimWind;

    private Task<TrafficAnswerDto>? _fetchTask;
    private bool _fetchWithWind;
    private bool _fetchFailing;
    private DateTime _nextPoll = DateTime.MinValue;
    private int _pollSec = 15;
    private DateTime _lastNpcMove = DateTime.MinValue;
    private string? _netClient;
    private DateTime _nextNetCheck = DateTime.MinValue;
    private bool _noModelsSaid;
    private int _lastShownSaid = -1;
    private string? _lastProblem;
    private Task? _loop;
    private bool _disposed;
    public TrafficFeed(
        TrafficFetch fetch,
        Func<ITrafficSink> sinkFactory,
        Func<string?> networkClient,
        Action<string> log,
        TrafficReport? report = null,
        string? sim = null,
        Func<ITrafficSink, ITaxiPaths>? taxi = null)
        : this(
            (lat, lon, r, max, shown, _, ct) => fetch(lat, lon, r, max, shown, ct),
            sinkFactory,
            networkClient,
            log,
            report,
            sim,
            taxi)
    {
    }

    /// <summary>Variant whose fetch also receives the number of shown ground aircraft.</summary>
    public TrafficFeed(
        TrafficFetchGround fetch,
        Func<ITrafficSink> sinkFactory,
        Func<string?> networkClient,
        Action<string> log,
        TrafficReport? report = null,
        string? sim = null,
        Func<ITrafficSink, ITaxiPaths>? taxi = null,
        Func<byte[], CancellationToken, Task>? airportLayoutUpload = null)
        : this(
            (lat, lon, r, max, shown, ground, _, ct) => fetch(lat, lon, r, max, shown, ground, ct),
            sinkFactory,
            networkClient,
            log,
            report,
            sim,
            taxi,
            airportLayoutUpload)
    {
    }

    /// <summary>
    /// The full wiring: the client's wind travels with the request. The two shorter shapes above are
    /// for callers that have none.
    /// </summary>
    internal TrafficFeed(
        TrafficFetchWind fetch,
        Func<ITrafficSink> sinkFactory,
        Func<string?> networkClient,
        Action<string> log,
        TrafficReport? report = null,
        string? sim = null,
        Func<ITrafficSink, ITaxiPaths>? taxi = null,
        Func<byte[], CancellationToken, Task>? airportLayoutUpload = null)
    {
        _fetch = fetch;
        _sinkFactory = sinkFactory;
        _networkClient = networkClient;
        _log = log;
        _taxiOf = taxi ?? TaxiPaths.Of;
        _report = report;
        // Graphs are captured only with an uploader and a known sim.
        _airportLayouts = airportLayoutUpload is null
            ? null
            : sim switch
            {
                "MSFS" => new AirportGraphUploader(AirportGraphSimulator.Msfs, airportLayoutUpload),
                "XPLANE" => new AirportGraphUploader(AirportGraphSimulator.XPlane, airportLayoutUpload),
                _ => null,
            };
        _journal = new TrafficJournal(sim) { LiveriesSource = () => TrafficJournal.LiveriesOf(Liveries.Snapshot()) };
    }

    /// <summary>The journal that records this feed's activity.</summary>
    internal TrafficJournal Journal => _journal;

    /// <summary>The model catalogue the picker chooses from.</summary>
    public void SetModelCatalog(ModelCatalog catalog) => _picker.Catalog = catalog;

    /// <summary>Turns observed-graph sharing on or off.</summary>
    internal void SetAirportLayoutSharing(bool enabled) => _airportLayouts?.SetParticipation(enabled);

    public void SetOptions(bool enabled, int radiusNm, int max)
    {
        lock (_optGate)
        {
            bool restart = radiusNm != _radiusNm || max != _max || enabled != _enabled;
            _enabled = enabled;
            _radiusNm = radiusNm;
            _max = max;
            // Moving the radius or the limit means the previous answer may look nothing like the area
            // the player wants — poll right away instead of making them wait out the old timer.
            if (restart) _nextPoll = DateTime.MinValue;
        }
    }

    public void OnFrame(SimFrame f)
    {
        // A non-finite position would otherwise be taken as a fresh location.
        if (!double.IsFinite(f.Lat) || !double.IsFinite(f.Lon)) return;

        lock (_optGate)
        {
            _userLat = f.Lat; _userLon = f.Lon; _userAt = DateTime.UtcNow;
            _userOnGround = f.OnGround; _userAglFt = f.AltitudeAglFt;
            _localWind = TrafficWindFix.FromFrame(f, _userAt);
            _simFps = f.SimFps;
            if (!string.IsNullOrWhiteSpace(f.AircraftTitle)) _ownTitle = f.AircraftTitle;
        }
    }

    /// <summary>Sets the player's position directly.</summary>
    internal void SetUser(double lat, double lon, DateTime at, string? ownTitle = null, double? fps = null, bool onGround = false, double aglFt = double.NaN)
    {
        lock (_optGate) { _userLat = lat; _userLon = lon; _userAt = at; _ownTitle = ownTitle ?? _ownTitle; _simFps = fps; _userOnGround = onGround; _userAglFt = aglFt; }
    }

    public void Start()
    {
        if (_loop is not null) return;
        // Captured once: Dispose owns the source and may release it while this loop still runs on the pool.
        var ct = _cts.Token;
        _loop = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { Tick(DateTime.UtcNow); }
                catch (Exception ex) { CrashLog.Write("Traffic", ex); }
                try { await Task.Delay(Step, ct); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    /// <summary>One control tick; the loop calls it, and a host or test may drive it directly.</summary>
    internal void Tick(DateTime now)
    {
        lock (_tickGate)
        {
        if (_disposed) return;

        bool enabled; int radius, max; double lat, lon, aglFt; DateTime userAt; string? title; double? fps; bool onGround; TrafficWindFix? localWind;
        lock (_optGate) { enabled = _enabled; radius = _radiusNm; max = _max; lat = _userLat; lon = _userLon; userAt = _userAt; title = _ownTitle; fps = _simFps; onGround = _userOnGround; aglFt = _userAglFt; localWind = _localWind; }

        // The network client is checked while the feed is on, or while a report may still go out.
        bool fresh = now - userAt < FrameFresh;
        // Turning the feed on forgets the last network-client result and forces a check on this
        // tick, so a client started while the feed was off pauses it at once.
        if (enabled && !_wasEnabled) { _netClient = null; _nextNetCheck = DateTime.MinValue; }
        _wasEnabled = enabled;

        // The check also runs while the feed is off but a report may still be sent, so the report
        // reflects a running network client.
        if (enabled || (fresh && _report is not null))
        {
            if (now >= _nextNetCheck)
            {
                _nextNetCheck = now + NetworkCheckEvery;
                string? net = _networkClient();
                if (net != _netClient && enabled)
                {
                    if (net is not null) _log(Loc.T("traffic.pausedNetwork", ("client", net)));
                    else if (_netClient is not null) _log(Loc.T("traffic.resumed"));
                }
                _netClient = net;
            }
        }
        // Traffic is shown only when the feed is on, no network client is running and the player's
        // frame is at most FrameFresh old.
        var allowed = enabled && _netClient is null && fresh;
        // Recorded only while fresh: a stale pose must not be sampled as the player's position.
        if (fresh && _netClient is null)
            _journal.Sample(now, allowed, allowed ? _sink?.Shown ?? 0 : 0, fps);
        else
            _journal.Pause();
        if (fresh) SendReportIfDue(now);

        // A disabled feed closes the sim connection; a feed paused by a network client or a stale
        // frame only clears its aircraft and keeps the connection.
        if (!allowed) { Stand(dropSink: !enabled); return; }
        // cannot connect yet / too early — not an error
        if (!EnsureSink(now)) return;
        var sink = _sink!;

        while (_enginesParked.TryDequeue(out var off)) _journal.EnginesParked(off);
        while (_configSettled.TryDequeue(out var settled)) _journal.ConfigSettled(settled.Part, settled.Ok);

        while (_failures.TryDequeue(out var f))
        {
            _picker.MarkMissing(f.Model);
            Liveries.Forget(f.Id);
            _journal.Failed(f.Id, f.Model);
            _attempts[f.Id] = _attempts.GetValueOrDefault(f.Id) + 1;
            // After MaxAttemptsPerAircraft (8) failed creations the aircraft is skipped. The Add
            // check makes sure each aircraft is counted as dropped only once.
            if (_attempts[f.Id] >= MaxAttemptsPerAircraft && _skip.Add(f.Id)) _journal.Dropped();
        }
        // Aircraft the sim removed on its own; one removed too often is skipped for the session.
        while (_simRemoved.TryDequeue(out var removedId))
        {
            Liveries.Forget(removedId);
            _recreates[removedId] = _recreates.GetValueOrDefault(removedId) + 1;
            // The sim may remove an aircraft MaxSimRecreates (2) times. The third removal puts it
            // on the skip list.
            if (_recreates[removedId] > MaxSimRecreates && _skip.Add(removedId)) _journal.Dropped();
        }

        // ONE request at a time, owned by this thread: a slow or failing answer backs the loop off
        // instead of stacking calls against the server.
        PollIfDue(now, lat, lon, radius, max, sink, localWind);

        try
        {
            // The player counts as airborne traffic or on the ground only with a frame at most 4
            // seconds old, which is stricter than FrameFresh.
            bool recent = now - userAt <= TimeSpan.FromSeconds(4);
            var userAir = recent && !onGround && double.IsFinite(aglFt)
                ? new PlayerAir(lat, lon, Math.Max(0, aglFt)) : (PlayerAir?)null;
            var plan = _planner.Tick(now, lat, lon, sink.Ids.ToList(), max,
                canCreate: !sink.Busy,
                skip: _skip,
                poseAt: now + sink.Lead,
                playerOnGround: onGround && recent,
                occupiedGround: sink.Parking?.GroundOthers,
                playerAir: userAir);
            foreach (var id in plan.Remove) sink.Remove(id);

            // When the sink asks for throttled moves, a full pass runs at most once every
            // NpcMoveEvery (200 ms, so every fourth 50 ms step). Between passes only aircraft that
            // MovesEveryStep accepts are moved.
            bool fullPass = !sink.WantsFastMoves || now - _lastNpcMove >= NpcMoveEvery;
            if (fullPass) _lastNpcMove = now;
            foreach (var (item, pose) in plan.Move)
            {
                if (!fullPass && !MovesEveryStep(item, pose, lat, lon)) continue;
                sink.Move(item, pose);
                // Fleet moves are journaled only for a server that reads sim wind, and only for
                // NPCs the sink has confirmed on screen.
                if (_supportsSimWind && item.Npc && sink.ConfirmsShown(item.Id))
                {
                    var ev = _planner.EvidenceOf(item.Id);
                    _journal.FleetMove(item, pose, ev.Held, ev.MissedOrdinal);
                }
                if (item.Npc) CountPlayerGoArounds(item.Id);
            }

            foreach (var (item, pose) in plan.Create)
            {
                ModelMatch match = ModelMatch.Own;
                // The player's own title is optional — stale telemetry can make it unknown.
                var model = sink.PicksOwnModels ? "" :
                    _picker.Pick(item.TypeCode, item.IconClass, title, item.Live ? item.SimTitle : null, item.AirlineIcao, item.Id, out match);
                if (model is null)
                {
                    // An aircraft with no matching model is skipped for the rest of the session
                    // and counted once. The log line is written only once per feed.
                    if (_skip.Add(item.Id)) _journal.NoModel();
                    if (!_noModelsSaid)
                    {
                        _noModelsSaid = true;
                        _log(Loc.T("traffic.noModels"));
                    }
                    continue;
                }
                _journal.Attempt(item.Id, item.TypeCode);
                // The pose rides in with the creation.
                sink.Create(item, model, Tail(item), pose);
                // Models the sink picks itself have no catalogue entry, so there is nothing to attribute.
                if (!sink.PicksOwnModels) Liveries.Record(item.Id, item.TypeCode, item.AirlineIcao, match);
            }
        }
        catch (Exception ex)
        {
            // Any sink exception drops the whole connection and waits ReconnectAfter before trying
            // again. Planner, stand and link state are cleared along with it.
            CrashLog.Write("Traffic sink", ex);
            DropSink();
            _nextConnect = now + ReconnectAfter;
            return;
        }

        int shown = sink.Shown;
        // The count is logged only when aircraft appear after a period with none, or right after a
        // Stand, which resets the value to -1.
        if (shown > 0 && _lastShownSaid <= 0) _log(Loc.T("traffic.shown", ("count", shown)));
        _lastShownSaid = shown;

        // A problem the sink reports is said once when it appears, not on every tick.
        string? problem = sink.Problem;
        if (problem != _lastProblem)
        {
            if (problem is not null) { _log(problem); _journal.Problem(problem); }
            _lastProblem = problem;
        }
        }
    }

    /// <summary>Creates the sim connection when due. False means "not yet", not "broken".</summary>
    private bool EnsureSink(DateTime now)
    {
        if (_sink is { IsReady: true }) return true;
        if (_sink is not null)
        {
            // A sink that is not ready gets OpenTimeout (15 s) from its connect time before it is
            // discarded and the reconnect delay starts.
            if (now - _connectAt < OpenTimeout) return false;
            DropSink();
            _nextConnect = now + ReconnectAfter;
            return false;
        }
        if (now < _nextConnect) return false;

        try
        {
            var sink = _sinkFactory();
            sink.CreateFailed += OnCreateFailed;
            sink.RemovedBySim += OnRemovedBySim;
            sink.EnginesParked += OnEnginesParked;
            sink.ConfigSettled += OnConfigSettled;
            _sink = sink;
            // A taxi source that fails to build leaves the sink usable. Taxiing aircraft then fall
            // back to stand poses through Resolve.
            try { _taxiPaths = _taxiOf(sink); }
            catch (Exception ex) { CrashLog.Write("Traffic taxi", ex); _taxiPaths = null; }
            _connectAt = now;
            sink.Connect();
            // Connect may finish later. In that case this tick returns false, and later ticks wait
            // for IsReady up to OpenTimeout.
            return sink.IsReady;
        }
        catch (Exception ex)
        {
            CrashLog.Note("Трафик: соединение с симом не открылось — " + ex.Message);
            DropSink();
            _nextConnect = now + ReconnectAfter;
            return false;
        }
    }

    /// <summary>
    /// Starts and collects one answer. <c>await</c> is deliberately not used: the state a completed
    /// answer may change is owned by this thread, and a continuation on a pool thread would change
    /// it out from under the loop.
    /// </summary>
    private void PollIfDue(DateTime now, double lat, double lon, int radius, int max, ITrafficSink sink, TrafficWindFix? localWind)
    {
        // This is the shown count before this tick's plan is applied. It goes out as the request's
        // current-count figure.
        int shown = sink.Shown;

        if (_fetchTask is { IsCompleted: true } done)
        {
            _fetchTask = null;
            // Provisional next time, so a throw while the answer is handled cannot leave polling blocked.
            _nextPoll = now + TimeSpan.FromSeconds(_pollSec);
            if (done.IsCompletedSuccessfully)
            {
                var dto = done.Result;
                var items = dto.Traffic ?? [];
                _supportsSimWind = dto.SupportsSimWind;
                _nearbyForWind = _supportsSimWind ? items : [];
                // Observed graphs are offered with every answer; the uploader throttles its own work.
                _airportLayouts?.Observe(items, lat, lon, sink.Taxi, sink.Parking);

                // Stands are assigned before links and taxi planning, because PlanTaxi looks up
                // each aircraft's spot through _stands.SpotOf.
                var placed = _stands.Apply(items, sink.Parking, lat, lon, _links.StandKeysOf(_planner.GroundInView));
                int swaps = _stands.TakePlayerSwaps();
                if (swaps > 0) _journal.PlayerStandSwap(swaps);
                var orphans = new List<string>();
                var aircraft = _links.Apply(placed, _planner.Ids, orphans);
                // Ids that were merged by the link step lose their planner and taxi state, so no
                // stale track survives under the old id.
                foreach (var id in orphans) { _planner.Forget(id); _taxi.Remove(id); }
                var plans = PlanTaxi(aircraft, now);
                _groundIds.Clear();
                // Ground-bound NPCs, counted in the next request.
                foreach (var a in aircraft) if (a.Npc && a.Ground is not null) _groundIds.Add(a.Id);
                _planner.Update(aircraft, now);
                // Paths are set after Update, so the planner already holds each aircraft when its
                // taxi path is attached.
                foreach (var (id, path, start) in plans) _planner.SetPath(id, path, start, now);

                // A server value of zero or less falls back to 15 s. Any value is then clamped to
                // 1–60; for example, 120 becomes 60.
                _pollSec = Math.Clamp(dto.PollSec <= 0 ? 15 : dto.PollSec, PollSecMin, PollSecMax);
                _nextPoll = now + TimeSpan.FromSeconds(_pollSec);

                if (_fetchFailing)
                {
                    _fetchFailing = false;
                    _log(Loc.T("traffic.resumed"));
                }
            }
            else
            {
                var err = done.Exception?.GetBaseException();
                // A server that refuses the wind field: ask again at once WITHOUT it rather than backing off.
                if (_fetchWithWind && err is ApiException { StatusCode: 400 })
                {
                    _supportsSimWind = false;
                    _nearbyForWind = [];
                    _nextPoll = now;
                    return;
                }
                // A server without this API waits longer than an ordinary failure.
                bool notDeployed = err is ApiException { StatusCode: 404 };
                // For example, a 404 retries in 5 minutes, while any other failure retries in 60
                // s. The log and crash note are written only on the first failure of a run.
                _nextPoll = now + (notDeployed ? RetryAfterNotFound : RetryAfterError);
                _journal.FetchFailed();
                if (!_fetchFailing)
                {
                    _fetchFailing = true;
                    _log(Loc.T("traffic.fetchFailed"));
                    CrashLog.Note("Трафик: опрос не удался — " + err?.Message);
                }
            }
        }

        if (_fetchTask is null && now >= _nextPoll)
        {
            // The request's own deadline: a response that never comes must not wedge single-flight
            // forever — the completion above is the only thing that clears _fetchTask.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            cts.CancelAfter(FetchTimeout);
            // This counts only the ground NPCs from the last answer that the sink still shows.
            int ground = _groundIds.Count == 0 ? 0 : sink.Ids.Count(_groundIds.Contains);
            // Only for a server that reads wind, and only while the sim has measured it.
            TrafficSimWind? wind = _supportsSimWind && localWind is { } w
                ? w.AtNearestAirport(_nearbyForWind, lat, lon, now)
                : null;
            _fetchWithWind = wind is not null;
            _fetchTask = _fetch(lat, lon, radius, max, shown, ground, wind, cts.Token);
            // Disposed on the pool once the task is done, however it ends.
            _ = _fetchTask.ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
            // MaxValue blocks new polls until the completion branch above sets the next time.
            _nextPoll = DateTime.MaxValue; // one outstanding request at a time
        }
    }

    /// <summary>Sends the journal's report when one is due, one in flight at a time; errors are logged, never thrown.</summary>
    private void SendReportIfDue(DateTime now)
    {
        if (_report is null || _reportOff) return;
        // Single-flight: a still-running send also holds anything the next one would carry.
        if (_reportTask is { IsCompleted: false }) return;
        // A 404 ends reporting for the session. Other failures just let the next due report go
        // out.
        if (_reportTask is { IsFaulted: true } failed
            && failed.Exception?.GetBaseException() is ApiException { StatusCode: 404 })
        {
            // A server without the API: stop reporting for this session.
            _reportOff = true;
            return;
        }

        // Returning null means nothing is due, and no request or token source is created.
        var req = _journal.TakeReport(now, _supportsSimWind);
        if (req is null) return;

        var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        cts.CancelAfter(FetchTimeout);
        Task task;
        try
        {
            task = _report(req, cts.Token);
        }
        catch (Exception syncEx)
        {
            // A callback that throws before it returns must not take the feed with it.
            task = Task.FromException(syncEx);
        }
        _ = task.ContinueWith(t =>
        {
            cts.Dispose();
            if (t.IsFaulted)
            {
                // A 404 is handled on the next attempt, not logged as a failure.
                if (t.Exception?.GetBaseException() is ApiException { StatusCode: 404 })
                    return;
                // Only the first report failure of the session is noted. The flag is set with
                // Interlocked because this continuation runs on the pool.
                if (Interlocked.Exchange(ref _reportFailSaid, 1) == 0)
                    CrashLog.Note("Трафик: сводка не ушла — " + t.Exception?.GetBaseException().Message);
            }
        }, TaskScheduler.Default);
        _reportTask = task;
    }

    /// <summary>Plans every taxiing aircraft and returns the path and start time of each one that
    /// has a route; the others are stopped, placed at their stand or dropped.</summary>
    private List<(string Id, IGroundPath Path, DateTime Start)> PlanTaxi(List<TrafficItemDto> items, DateTime now)
    {
        var plans = new List<(string Id, IGroundPath Path, DateTime Start)>();
        var taxiing = new HashSet<string>();
        // The loop runs backwards because items may be removed while it iterates.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var item = items[i];
            if (item.OnTaxi && (item.TaxiOut || item.TaxiIn))
            {
                taxiing.Add(item.Id);
                var spot = _stands.SpotOf(item.StandKey);
                // A different ground phase counts as a fresh round for the same aircraft.
                if (!_taxi.TryGetValue(item.Id, out var st) || st.Phase != item.GroundPhase)
                    _taxi[item.Id] = st = new TaxiState { Phase = item.GroundPhase };

                // An arrival whose stand changed after its route was resolved starts again from its
                // last known pose, carrying its heading and speed.
                if (item.TaxiIn && st.Resolved && st.Spot is { } prev && spot is { } cleared && !SameSpot(prev, cleared))
                {
                    var lastPose = _planner.LastPoseOf(item.Id);
                    _taxi[item.Id] = st = new TaxiState { Phase = item.GroundPhase };
                    if (lastPose is { } fixedAt)
                    {
                        var moved = item.Copy();
                        moved.Lat = fixedAt.Lat;
                        moved.Lon = fixedAt.Lon;
                        moved.TrackDeg = fixedAt.HeadingDeg;
                        // A negative ground speed from the last pose is clamped to 0 before
                        // routing.
                        moved.GsKt = Math.Max(0, fixedAt.GsKt);
                        Resolve(st, moved, spot, now, fromHere: true);
                    }
                }
                if (!st.Resolved) Resolve(st, item, spot, now);

                if (st.Path is { } path)
                {
                    // Leaving: the taxi starts so that it ends when the scheduled taxi time runs out.
                    if (item.TaxiOut && now < st.Start && item.TaxiSec is { } t && double.IsFinite(t))
                        st.Start = now + TimeSpan.FromSeconds(Math.Max(0, t - path.DurationSec));
                    plans.Add((item.Id, path, st.Start));
                    continue;
                }
                // Arrival still waiting for its graph: hold it still; otherwise park on the stand.
                if (!st.Resolved && item.TaxiIn)
                {
                    // A copy is changed so the caller's item is left untouched. With zero speeds
                    // the aircraft is not extrapolated while its graph is loading.
                    var stopped = item.Copy();
                    stopped.GsKt = 0; stopped.VsFpm = 0;
                    items[i] = stopped;
                }
                else if (spot is { } s) items[i] = StandAssigner.Place(item, s);
                else items.RemoveAt(i);
            }
        }
        // No longer taxiing: forget the round.
        foreach (var id in _taxi.Keys.Where(id => !taxiing.Contains(id)).ToList())
            _taxi.Remove(id);
        return plans;
    }

    private static bool SameSpot(ParkingSpot a, ParkingSpot b)
        => a.Name == b.Name && Math.Abs(a.Lat - b.Lat) < 1e-7 && Math.Abs(a.Lon - b.Lon) < 1e-7;

    /// <summary>
    /// Pathfind for one aircraft — locally, once per taxi round.
    /// </summary>
    /// <param name="fromHere">
    /// An arrival round that starts at the aircraft's current position rather than back in its
    /// scheduled time.
    /// </param>
    private void Resolve(TaxiState st, TrafficItemDto i, ParkingSpot? spot, DateTime now, bool fromHere = false)
    {
        st.Spot = spot;
        // A missing or non-finite taxi time counts as 0, which sends the aircraft to the stand
        // fallback.
        double total = i.TaxiSec is { } v && double.IsFinite(v) ? v : 0;

        // No spot, no airport or no taxi time: stand pose, nothing to resolve.
        if (spot is not { } stand || string.IsNullOrWhiteSpace(i.AirportIcao) || total <= 0)
        {
            st.Resolved = true;
            _journal.TaxiFallback();
            return;
        }

        // No taxi graph source at all: the aircraft stays at its stand.
        if (_taxiPaths is null)
        {
            st.Resolved = true;
            _journal.TaxiNoGraph();
            return;
        }

        string icao = i.AirportIcao.Trim().ToUpperInvariant();
        bool light = TaxiPaths.IsLight(i.WingspanM, i.IconClass);
        TaxiLookup result;
        IGroundPath? route;
        try
        {
            result = i.TaxiOut
                ? _taxiPaths.Departure(icao, stand, i.Lat, i.Lon, i.TrackDeg, i.WingspanM, light, total, out route)
                : _taxiPaths.Arrival(icao, i.Lat, i.Lon, i.TrackDeg, Math.Max(0, i.GsKt), stand, i.WingspanM, light, total, out route);
        }
        catch (Exception ex)
        {
            // A failing graph lookup falls back to the stand pose.
            CrashLog.Write("Traffic taxi", ex);
            result = TaxiLookup.NoRoute;
            route = null;
        }

        switch (result)
        {
            case TaxiLookup.Loading:
                // Resolved stays false, so the next answer tries this aircraft again.
                return; // This airport's graph has not arrived yet — not the same as having one with no route
            case TaxiLookup.NoGraph:
                st.Resolved = true;
                _journal.TaxiNoGraph();
                return;
            case TaxiLookup.Route when route is not null && double.IsFinite(route.DurationSec) && route.DurationSec >= 0:
                {
                    st.Resolved = true;
                    st.Path = route;
                    _journal.TaxiRoute();
                    // For example, TaxiTotalSec 600 and TaxiSec 420 give 180 s already taxied. An
                    // arrival then starts min(180, route duration) seconds in the past, so it
                    // appears partway along its route.
                    double schedule = i.TaxiTotalSec is { } sch && double.IsFinite(sch)
                        ? Math.Max(0, sch - total) : 0;
                    st.Start = i.TaxiOut
                        ? now + TimeSpan.FromSeconds(Math.Max(0, total - route.DurationSec))
                        : fromHere ? now : now - TimeSpan.FromSeconds(Math.Min(schedule, route.DurationSec));
                    return;
                }
        }
        // No usable route: fall back to the stand pose.
        st.Resolved = true;
        _journal.TaxiFallback();
    }

    /// <summary>
    /// Logs new go-arounds the moment an aircraft's counter advances, and forgets the aircraft when
    /// its counter is back to zero.
    /// </summary>
    private void CountPlayerGoArounds(string id)
    {
        int count = _planner.PlayerGoAroundsOf(id);
        int before = _playerGoArounds.GetValueOrDefault(id);
        // A lower count means a new chain has started, so every event in it counts as new.
        if (count < before) before = 0;   // the chain started over
        if (count > before) _journal.PlayerGoAround(count - before);
        if (count == 0) _playerGoArounds.Remove(id);
        else _playerGoArounds[id] = count;
    }

    // These arrive on the sink's receive thread — queued until the tick handles them.
    private void OnCreateFailed(string id, string model) => _failures.Enqueue((id, model));

    private void OnRemovedBySim(string id) => _simRemoved.Enqueue(id);
    private void OnEnginesParked(bool off) => _enginesParked.Enqueue(off);
    private void OnConfigSettled(string part, bool ok) => _configSettled.Enqueue((part, ok));

    internal static bool MovesEveryStep(TrafficItemDto item, TrafficPose pose, double userLat, double userLon)
        // Live and ground aircraft, those on the ground and those near the player move on every step.
        => item.Live
            || item.Ground is not null
            || pose.OnGround
            || TrafficPlanner.DistanceNm(userLat, userLon, pose.Lat, pose.Lon) < NpcEveryStepNm;

    private void Stand(bool dropSink)
    {
        _airportLayouts?.Pause();
        _supportsSimWind = false;
        _nearbyForWind = [];
        _planner.Clear();
        _stands.Clear();
        _links.Clear();
        _taxi.Clear();
        _nextPoll = DateTime.MinValue;
        _lastShownSaid = -1;

        if (_sink is null) return;
        if (dropSink)
        {
            DropSink();
            return;
        }

        // Paused but still enabled: clear the aircraft and keep the connection.
        try
        {
            // RemoveAll is skipped when nothing is shown, so a paused feed makes no needless calls
            // to the sink.
            if (_sink.Ids.Count > 0) _sink.RemoveAll();
        }
        catch (Exception ex)
        {
            CrashLog.Write("Traffic sink", ex);
            DropSink();
        }
    }

    private void DropSink()
    {
        _airportLayouts?.Pause();
        var sink = _sink;
        _sink = null;
        _taxiPaths = null;
        _planner.Clear();
        _stands.Clear();
        _links.Clear();
        _taxi.Clear();
        if (sink is null) return;
        // Handlers are removed before disposal, so late callbacks from the old sink cannot queue
        // work for a new one.
        sink.CreateFailed -= OnCreateFailed;
        sink.RemovedBySim -= OnRemovedBySim;
        sink.EnginesParked -= OnEnginesParked;
        sink.ConfigSettled -= OnConfigSettled;
        // Cleanup errors are ignored, because the sink is being thrown away anyway.
        try { if (sink.IsReady) sink.RemoveAll(); } catch { }
        try { sink.Dispose(); } catch { }
    }

    /// <summary>A sim callsign from the callsign or the registration: upper case, letters, digits and dashes, at most 10.</summary>
    internal static string Tail(TrafficItemDto item)
    {
        string raw = item.Callsign ?? item.Registration ?? "AVA";
        var sb = new System.Text.StringBuilder(10);
        foreach (char ch in raw.ToUpperInvariant())
        {
            if (sb.Length == 10) break;
            // Characters other than A–Z, 0–9 and '-' are dropped. For example, "ab 12/c" becomes
            // "AB12C".
            if (ch is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-') sb.Append(ch);
        }
        return sb.Length > 0 ? sb.ToString() : "AVA";
    }

    public void Dispose()
    {
        // Cancel runs before taking the lock, so the loop's Delay ends. A tick already running
        // finishes before disposal continues.
        _cts.Cancel();
        lock (_tickGate)
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;
            _airportLayouts?.Dispose();
            DropSink();
        }
    }
}

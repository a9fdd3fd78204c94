/*
 * Connects to a sim connector and follows its telemetry. Each full frame updates the flight phase,
 * the rule evaluator and the landing analyzer under one lock, and is written to a debug log.
 * Updated is raised after that lock is released. Burst frames feed only the landing analyzer, and
 * they take position, ground speed and the sim's touchdown figures from the last full frame.
 * StartAsync sets the sim-specific landing options, subscribes, starts the clock and the log, and
 * then awaits the connection. Stop detaches the frame handlers, closes the log and disconnects.
 * The landing properties read the analyzer under the same lock.
 */
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>Follows telemetry from a sim and builds a preview of the flight.</summary>
public sealed class TelemetryMonitor : IDisposable
{
    private readonly PhaseTracker _phase = new();
    private readonly RuleEvaluator _rules = new();
    private readonly LandingAnalyzer _landing = new();
    /// <summary>
    /// Guards the phase tracker, the rule evaluator and the landing analyzer between connector
    /// callbacks and the locked property readers.
    /// </summary>
    private readonly object _lock = new();
    private ISimConnector? _connector;
    private DebugFlightLog? _debugLog;
    /// <summary>
    /// Every elapsed time passed to the trackers is _now() minus this value, so a test clock
    /// controls all timing.
    /// </summary>
    private DateTime _startedUtc;
    private readonly Func<DateTime> _now;
    private readonly CheckJournal _checkJournal;

    public Phase CurrentPhase => _phase.Current;
    public SimFrame? Latest { get; private set; }
    public RuleEvaluator Rules => _rules;
    public int FrameCount { get; private set; }
    public bool Active { get; private set; }

    /// <summary>
    /// Prefers the analyzer's worst touchdown, reported as a magnitude, for example -412 fpm gives
    /// 412. When the analyzer has none, it falls back to the rule evaluator's figure.
    /// </summary>
    public int? LandingFpm { get { lock (_lock) { return _landing.Worst is { } w ? Math.Abs(w.Fpm) : _rules.LandingRateFpm; } } }
    public double? LandingG { get { lock (_lock) { return _landing.Worst is { } w ? w.G : _rules.LandingGforce; } } }
    /// <summary>Group around the last landing.</summary>
    public LandingGroup? LastLanding { get { lock (_lock) return _landing.LastLanding; } }
    public TouchdownDto? WorstFinal { get { lock (_lock) return _landing.WorstFinal; } }

    public string? SimName => _connector?.Name;
    public string? DebugLogPath => _debugLog?.FilePath;

    public event Action? Updated;
    public event Action<string>? Log;

    public TelemetryMonitor() : this(() => DateTime.UtcNow) { }

    /// <summary>Test seam: injectable clock.</summary>
    internal TelemetryMonitor(Func<DateTime> now)
    {
        _now = now;
        // The lambda reads Log when it is called, so handlers added after construction still
        // receive journal messages.
        _checkJournal = new CheckJournal(_rules, s => Log?.Invoke(s));
        Board = new CheckBoard(_rules, null);
    }

    public CheckBoard Board { get; }

    public async Task StartAsync(ISimConnector connector, CancellationToken ct = default)
    {
        _connector = connector;
        lock (_lock)
        {
            // Set before the frame handlers are attached, so the first frame already sees them.
            // Any sim key other than these two leaves both options off.
            _landing.CorrectXPlaneVsLag = connector.SimKey == "XPLANE";
            _landing.ValidateMsfsTouchdownLoad = connector.SimKey == "MSFS";
        }
        _connector.FrameReceived += OnFrame;
        _connector.BurstFrameReceived += OnBurst;
        _connector.Status += s => Log?.Invoke(s);
        // The clock starts before ConnectAsync is awaited, so frames that arrive while connecting
        // already get elapsed times, even though Active is still false.
        _startedUtc = _now();
        _debugLog = new DebugFlightLog("mon");
        if (_debugLog.FilePath is { } path) Log?.Invoke(Loc.T("monitor.debugLog", ("path", path)));
        await _connector.ConnectAsync(ct);
        Active = true;
        Log?.Invoke(Loc.T("monitor.started", ("sim", connector.Name)));
    }

    private void OnFrame(SimFrame f)
    {
        lock (_lock)
        {
            Latest = f;
            FrameCount++;
            var elapsed = (_now() - _startedUtc).TotalSeconds;
            // The phase is updated first, so the rules and the debug log see the phase that
            // includes this frame.
            _phase.Update(f, elapsed);
            _rules.Feed(_phase.Current, f, elapsed);
            _landing.FeedFrame(RollSample.From(elapsed, f));
            _debugLog?.Write(elapsed, _phase.Current, f);
        }
        // Handlers run after the lock is released, so a slow handler does not hold up the next
        // callback's locked work.
        Updated?.Invoke();
    }

    private void OnBurst(BurstFrame b)
    {
        lock (_lock)
        {
            // Latest is null if a burst arrives before any full frame; then position, ground speed
            // and touchdown figures are sent as 0 and Slew as false.
            var f = Latest;
            // Position, ground speed and the sim's touchdown figures come from the latest frame;
            // the sample's own AGL/G/VS/pitch/bank/IAS are used for the landing.
            _landing.Feed(new BurstSample
            {
                T = (_now() - _startedUtc).TotalSeconds,
                AglFt = b.AltitudeAglFt,
                VsFpm = b.VerticalSpeedFpm,
                G = b.GForce,
                PitchDeg = b.PitchDeg,
                BankDeg = b.BankDeg,
                IasKt = b.IasKt,
                OnGround = b.OnGround,
                Lat = f?.Lat ?? 0,
                Lon = f?.Lon ?? 0,
                GsKt = f?.GroundSpeedKt ?? 0,
                TdFpmAuth = f?.TouchdownFpm ?? 0,
                TdPitchAuth = f?.TouchdownPitchDeg ?? 0,
                TdBankAuth = f?.TouchdownBankDeg ?? 0,
                SimT = b.SimTimeSec,
                Suspended = b.Suspended,
                ExternalPose = b.ExternalPose,
                PauseFlags = b.PauseFlags,
                FrameLat = b.LatDeg,
                FrameLon = b.LonDeg,
                Slew = f?.Slew ?? false,
                Segment = b.Segment,
                SegmentReason = b.SegmentReason,
                SegmentMoved = b.SegmentMoved,
                SegmentRelocated = b.SegmentRelocated,
            });
        }
    }

    public void Stop()
    {
        Active = false;
        _debugLog?.Dispose();
        // Cleared, so a later Stop, for example from Dispose, does not dispose the log a second
        // time.
        _debugLog = null;
        if (_connector is not null)
        {
            _connector.FrameReceived -= OnFrame;
            _connector.BurstFrameReceived -= OnBurst;
            _connector.Disconnect();
        }
        Log?.Invoke(Loc.T("monitor.stopped", ("count", FrameCount)));
    }
    /// <summary>
    /// Stops first, so the frame handlers are detached before the connector itself is disposed.
    /// </summary>
    public void Dispose() { Stop(); _connector?.Dispose(); }
}

/*
 * Tracks whether the server has closed the flight's session, gates telemetry on that, and holds
 * the recorder's state and lock-guarded views of a flight. NoteTelemetryRefusalAsync counts
 * refused posts and calls ConfirmClosureAsync after a SESSION_CLOSED code or a run of refusals.
 * ConfirmClosureAsync fetches the session state, and Decide maps that state to a closure, a
 * recoverable throttle or a reopen. HoldTelemetryForClosureAsync is asked before posting and
 * rechecks a standing closure once its recheck time has passed. NoteTelemetryAccepted clears the
 * refusal state. AlignRecordingClock anchors the recorder's wall time so local timestamps share an
 * axis with the server's events.
 */
using System.Diagnostics;
using System.Globalization;
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.Sim;
using ValdaTec.Sim.Traffic;

namespace ValdaTec.Flight;

public sealed partial class FlightRecorder : IDisposable
{
    /// <summary>
    /// Consecutive refusals without a SESSION_CLOSED code that trigger a state check: the third
    /// such refusal in a row runs the check, because ++ then reaches 3, which is not &lt; 3.
    /// </summary>
    internal const int RefusalsBeforeCheck = 3;

    /// <summary>
    /// Null while the session is open. It is volatile because ServerClosure reads it from other
    /// threads.
    /// </summary>
    private volatile SessionClosure? _serverClosure;
    /// <summary>The one closure notice's text, kept where a test can pin the
    /// ruling under it.</summary>
    internal static string ClosureText(ClosureKind kind) => kind switch
    {
        ValdaTec.Flight.ClosureKind.BookingCancelled => Loc.T("rec.closed.booking"),
        ValdaTec.Flight.ClosureKind.Filed => Loc.T("rec.closed.filed"),
        ValdaTec.Flight.ClosureKind.Restarted => Loc.T("rec.closed.restarted"),
        _ => Loc.T("rec.closed.other"),
    };

    public SessionClosure? ServerClosure => _serverClosure;
    /// <summary>A confirmed close, a close that looked confirmed but was not,
    /// or the server back up. Fires off the caller's thread — the handler
    /// crosses to the UI thread itself.</summary>
    public event Action? ServerClosureChanged;

    /// <summary>
    /// A 0/1 flag taken with Interlocked, so only one closure check runs at a time; a second caller
    /// returns at once instead of waiting.
    /// </summary>
    private int _closureCheckBusy;
    private int _refusalsInRow;
    private bool _closedRecoverable;
    /// <summary>
    /// Earliest time a non-forced check may run. It is set to now + ClosureRecheck before each
    /// request and cleared after a transient failure while the session is still open.
    /// </summary>
    private DateTime _nextClosureCheckUtc;
    /// <summary>
    /// While a closed-but-recoverable session is throttled, telemetry is held until this time; the
    /// default value never holds.
    /// </summary>
    private DateTime _telemetryNotBeforeUtc;
    /// <summary>
    /// The server's wording from the last refusal, carried into any closure notice that Decide
    /// sets.
    /// </summary>
    private string _lastRefusalMessage = "";

    /// <summary>
    /// Drives throttling and rechecks only. SetClosure stamps the notice with DateTime.UtcNow, not
    /// with this clock.
    /// </summary>
    internal Func<DateTime> ClosureClock { get; set; } = () => DateTime.UtcNow;

    /// <summary>True while telemetry must not be posted: the server closed the
    /// session, or a closed-but-recoverable session is still inside its throttle.</summary>
    private async Task<bool> HoldTelemetryForClosureAsync()
    {
        // With a closure standing, telemetry stays held unless a due recheck clears the closure.
        if (_serverClosure != null)
        {
            // ConfirmClosureAsync may return early if another check holds the busy flag, so the
            // answer is read from _serverClosure afterwards rather than assumed.
            if (ClosureClock() >= _nextClosureCheckUtc)
                await ConfirmClosureAsync();
            return _serverClosure != null;
        }
        // With no closure, only the recoverable throttle holds telemetry; after
        // NoteTelemetryAccepted resets it to default, nothing holds.
        return ClosureClock() < _telemetryNotBeforeUtc;
    }

    /// <summary>
    /// An accepted post shows the session is live, so the refusal count, the recoverable flag and
    /// the throttle are all cleared.
    /// </summary>
    private void NoteTelemetryAccepted()
    {
        _refusalsInRow = 0;
        _closedRecoverable = false;
        _telemetryNotBeforeUtc = default;
    }

    private async Task NoteTelemetryRefusalAsync(ApiException ex)
    {
        // Saved before any check so that a closure set by Decide shows this refusal's message.
        _lastRefusalMessage = ex.Message;
        // Each refusal while recoverable pushes the throttle out to now + RecoverableThrottle, so
        // repeated refusals keep extending the hold.
        if (_closedRecoverable)
            _telemetryNotBeforeUtc = ClosureClock() + RecoverableThrottle;
        // SESSION_CLOSED short-circuits past the increment and checks at once. For other codes,
        // refusals 1 and 2 return here and refusal 3 falls through.
        if (ex.Code != "SESSION_CLOSED" && ++_refusalsInRow < RefusalsBeforeCheck)
            return;
        // Reset before the check, so the next run of refusals counts from zero even when the check
        // is skipped by the throttle or the busy flag.
        _refusalsInRow = 0;
        await ConfirmClosureAsync();
    }

    /// <summary>
    /// Checks the server's view of the session and applies it through Decide. force bypasses the
    /// recheck throttle but not the busy flag, and without a session id nothing happens.
    /// </summary>
    internal async Task ConfirmClosureAsync(bool force = false, CancellationToken ct = default)
    {
        var sessionId = _sessionId;
        if (sessionId == null)
            return;
        // The flag is taken before the throttle is read, so two callers cannot both pass the
        // throttle and issue two requests.
        if (Interlocked.CompareExchange(ref _closureCheckBusy, 1, 0) != 0)
            return;
        try
        {
            var now = ClosureClock();
            if (!force && now < _nextClosureCheckUtc)
                return;
            // The next check time is set before the await, so slow or failing requests are still
            // spaced ClosureRecheck apart; only the transient case below undoes this.
            _nextClosureCheckUtc = now + ClosureRecheck;
            SessionStateDto state;
            try
            {
                state = await _api.GetSessionStateAsync(sessionId, ct);
            }
            catch (ApiException e) when (e.StatusCode is 403 or 404)
            {
                // 403 or 404 closes the session outright with the generic Closed kind, and the
                // reason names the status.
                SetClosure(ClosureKind.Closed, e.Message, $"HTTP {e.StatusCode}");
                return;
            }
            catch (Exception e) when (ApiFailure.IsTransient(e) || e is OperationCanceledException)
            {
                // On a transient failure or cancellation of an open session, the throttle is
                // cleared so the next refusal can check at once. A standing closure keeps its
                // throttle, so HoldTelemetryForClosureAsync retries at the recheck interval.
                if (_serverClosure == null)
                    _nextClosureCheckUtc = default;
                return;
            }
            catch (Exception e)
            {
                // Any other failure is only logged, and the throttle stays set.
                CrashLog.Write("SessionClosure", e);
                return;
            }
            Decide(state);
        }
        finally
        {
            // Released in finally so every return path, including the early ones inside try, frees
            // the flag.
            Volatile.Write(ref _closureCheckBusy, 0);
        }
    }

    /// <summary>
    /// Applies one server state in a fixed order: a changed start time means Restarted, a cancelled
    /// booking closes, then Status picks reopen, filed or the ABANDONED rules.
    /// </summary>
    private void Decide(SessionStateDto state)
    {
        var serverStart = state.StartedAt?.ToUniversalTime();
        // The server's start is compared in UTC with the local _startedUtc; this test is skipped
        // while RecoveryIdentityUnconfirmed is set.
        if (serverStart.HasValue && !RecoveryIdentityUnconfirmed
            && serverStart != _startedUtc.ToUniversalTime())
        {
            SetClosure(ClosureKind.Restarted, _lastRefusalMessage, "RESTARTED");
            return;
        }

        // Booking status counts only for paid flights; a free session is closed for cancellation
        // only through EndReason BOOKING_CANCELLED.
        if ((!_isFree && state.BookingStatus == "CANCELLED") || state.EndReason == "BOOKING_CANCELLED")
        {
            SetClosure(ClosureKind.BookingCancelled, _lastRefusalMessage, "BOOKING_CANCELLED");
            return;
        }

        switch (state.Status)
        {
            // A live session clears the recoverable flag and reopens with track true, which also
            // reopens the track uploader.
            case "ACTIVE":
                _closedRecoverable = false;
                Reopen(true);
                return;
            case "COMPLETED":
                SetClosure(ClosureKind.Filed, _lastRefusalMessage, "COMPLETED");
                return;
            case "ABANDONED":
                break;
            // Unknown statuses leave every closure field as it was.
            default:
                return;
        }

        // ABANDONED is recoverable if RecoveryService says so, or if it has no end reason and is
        // free or still BOOKED. Telemetry is then throttled and reopened without touching the
        // uploader.
        if (RecoveryService.ClosedButRecoverable(state, _isFree)
            || (state.EndReason == null && (_isFree || state.BookingStatus == "BOOKED")))
        {
            _closedRecoverable = true;
            _telemetryNotBeforeUtc = ClosureClock() + RecoverableThrottle;
            Reopen(false);
            return;
        }
        // Anything else ABANDONED is a plain closure, with the end reason or ABANDONED as the
        // logged reason.
        SetClosure(ClosureKind.Closed, _lastRefusalMessage, state.EndReason ?? "ABANDONED");
    }

    private void SetClosure(ClosureKind kind, string serverMessage, string reason)
    {
        // A repeat of the same kind is ignored, so the trace entry and event fire once per kind; a
        // different kind replaces the notice.
        if (_serverClosure?.Kind == kind)
            return;
        _serverClosure = new SessionClosure(kind, serverMessage, DateTime.UtcNow);
        // A standing closure supersedes the recoverable state and the refusal count, so both are
        // reset.
        _closedRecoverable = false;
        _refusalsInRow = 0;
        _link.Ok();
        _trace.Add(Elapsed, "auto", "сервер закрыл сессию: " + reason
            + "; телеметрия остановлена, копия рейса пишется дальше");
        // Raised on the thread that ran the check; handlers marshal it themselves.
        ServerClosureChanged?.Invoke();
    }

    private void Reopen(bool track)
    {
        // With track true, the uploader is reopened even when no closure was standing.
        if (track)
            _uploader?.Reopen();
        // Only an actual change from closed to open writes the trace entry and raises the event.
        if (_serverClosure == null)
            return;
        _serverClosure = null;
        _trace.Add(Elapsed, "auto", "сервер снова принимает сессию: телеметрия и трек возобновлены");
        ServerClosureChanged?.Invoke();
    }

    /// <summary>
    /// Reads _captureStopped under _lock so an already stopped capture is not stopped twice;
    /// StopCapture is called after the lock is released.
    /// </summary>
    internal void StopAfterServerClosure()
    {
        lock (_lock)
        {
            if (_captureStopped)
                return;
        }
        StopCapture();
    }

    private const double StaleFrameSec = 20.0;

    private readonly ApiClient _api;
    private SopSnapshotDto? _sopSnapshot;
    private SopLiveEvaluator? _sopLive;
    private bool _sopEnabled;
    private bool _sopLimitReported;
    private bool _rotorNoted;
    private ISimConnector? _connector;
    private string? _sessionId;
    private SimFrame? _latest;
    private SimFrame? _attemptedFuelFrame;
    private DateTime _startedUtc;
    private int _resumeSeq;
    /// <summary>Whether [_simClock] was seeded from the server. A seed wins over
    /// the wall clock.</summary>
    private bool _simClockSeeded;
    private readonly SimClock _simClock = new();
    private bool _blockOff;
    /// <summary>Anything above idle drift — see [IsBlockOff].</summary>
    public const double BlockOffGroundSpeedKt = 5.0;
    /// <summary>A rejoined flight is already at altitude — without this the first
    /// live frames would register as airborne and take-off as having happened.</summary>
    private bool _seedPhaseOnResume;
    private bool _seedAfterFlight;
    /// <summary>Climb the session's altitude profile must show before the session
    /// counts as having flown.</summary>
    internal const double ResumedFlightClimbFt = 500.0;
    private DateTime _lastFrameUtc;
    private int _stubFrames;
    private double? _lastLiveFrameT;
    internal const double FrameHoleSec = 10.0;

    private string? _runwaysIcao;
    private int _runwaysAsked;
    private volatile SimRunwaysDto? _simRunways;

    private int _touchdownSentFpm;
    private double _touchdownSentG;
    private double _touchdownSentN;
    private bool _titleSent, _icaoSent, _categoryAsked;
    private SimAircraftIdent? _identSent;
    private string? _bookedTypeCode;
    private bool _simSent, _simVersionSent, _simExpFmSent;
    private DebugFlightLog? _debugLog;
    private FlightBackup? _backup;
    private RecoveryJournal? _recovery;
    internal Func<Action<string>, DeviceStick>? DeviceFactoryForTest;
    private RecoveryJournalWriter? _recoveryWriter;
    private LandingInputSegments? _recoveryInputs;
    private LandingInputWriter? _unconfirmedInputs;
    private DateTime? _unconfirmedStartAnchor;
    private string? _unconfirmedSimulator;
    internal static Func<Task>? UnconfirmedBeforeWriteForTest;
    internal static Action? BeforeStartGateForTest;

    private RecoveryJournal.EvidenceCommit? _completedEvidence;
    private string? _approvedGapProof;
    private bool _replayingInputs;
    private double? _lastEvidenceFrameTime;
    private bool _recordInputs;
    private bool _captureStopped;
    private volatile bool _recoveryFailed;
    private string? _recoveryFailCause;
    private volatile bool _journalAbandoned;
    /// <summary>Set after an answer says this report will never be accepted.</summary>
    private volatile bool _submissionRefusedForGood;
    private bool _completionJournaled;
    private string? _bookingId;
    private string? _sessionOwnerId;
    private long _sessionAuthenticationGeneration;
    private volatile bool _active;
    private bool _isFree;
    public ValdaTec.Api.FreeSessionDto? FreeSession { get; private set; }
    private int _telemetryBusy;
    private CompleteDto? _completeDto;
    private DeviceStick? _device;
    private TrackUploader? _uploader;
    private bool _crashed;

    private RecoveryInputRouter<RecoveryInput> _inputRouter;
    private bool _staging;
    private FlightRecorder _routingOwner;
    private FlightRecorder _pump;
    private bool _retiredPump;
    private int _disposeStarted;
    internal Func<FlightRecorder, FlightRecorder, Action, bool>? ReplaceRecorder;
    internal Action? RecorderReplaced;

    /// <summary>
    /// Per-thread routing state. Elapsed uses _routedElapsed only when this thread's
    /// _routedClockOwner is this very instance, so other recorders and threads keep their own
    /// clock.
    /// </summary>
    [ThreadStatic] private static FlightRecorder? _routedClockOwner;
    [ThreadStatic] private static double _routedElapsed;
    [ThreadStatic] private static long _routedSequence;
    [ThreadStatic] private static RecoveryInput? _routedInput;
    [ThreadStatic] private static List<RecoveryInput>? _routedInputGroup;
    [ThreadStatic] private static bool _routedInputGroupFailed;
    [ThreadStatic] private static Exception? _routedInputGroupError;

    private DateTime _clockAnchorUtc;
    private long _clockStamp;
    private bool _clockAnchored;
    internal Func<long>? TimestampForTest;

    /// <summary>
    /// Uses a recovery buffer of 4096 inputs and no staging, then lets a test observe the new
    /// instance.
    /// </summary>
    public FlightRecorder(ApiClient api) : this(api, 4096, false)
    {
        ConstructedForTest?.Invoke(this);
    }

    internal FlightRecorder(ApiClient api, int recoveryBufferCapacity, bool staging = false)
    {
        _api = api;
        _staging = staging;
        _routingOwner = this;
        _pump = this;
        // The router passes each input to DispatchRecoveryInput and holds at most
        // recoveryBufferCapacity of them.
        _inputRouter = new RecoveryInputRouter<RecoveryInput>(DispatchRecoveryInput, recoveryBufferCapacity,
            RecoveryInput.Snapshot, Stamped, RecoveryInput.CompleteSnapshot);
        // The one-second telemetry timer drives OnTelemetryTick once started.
        _telemetry.Elapsed += OnTelemetryTick;
        _checkJournal = new CheckJournal(_rules, ReplayLog);
        Board = new CheckBoard(_rules, null);
    }

    internal static Action<FlightRecorder>? ConstructedForTest;

    internal bool DisposedForTest => Volatile.Read(ref _disposeStarted) != 0;

    /// <summary>
    /// A routed replay supplies its own elapsed time; otherwise elapsed is RecorderUtcNow minus the
    /// flight's start.
    /// </summary>
    private double Elapsed => ReferenceEquals(_routedClockOwner, this)
        ? _routedElapsed
        : (RecorderUtcNow - _startedUtc).TotalSeconds;
    private long ClockTimestamp() => TimestampForTest?.Invoke() ?? Stopwatch.GetTimestamp();
    /// <summary>Wall time attached to recorder events.</summary>
    internal DateTime RecorderUtcNow => _clockAnchored
        ? _clockAnchorUtc + Stopwatch.GetElapsedTime(_clockStamp, ClockTimestamp())
        : DateTime.UtcNow;
    /// <summary>How long the current recorder instance has been flying.</summary>
    public TimeSpan? RecordedFor => _startedUtc == default
        ? null
        : RecorderUtcNow - _startedUtc;
    /// <summary>
    /// Keeps the local recording's timestamps on one axis with the server's
    /// events. A fresh start with the computer clock far off anchors at the
    /// session's start; a resume is raised past the server's newest telemetry
    /// point when the computer runs behind.
    /// </summary>
    private void AlignRecordingClock(SessionStateDto? state)
    {
        // Compared against _startedUtc: ahead is how far the computer's clock sits past the
        // session start.
        var now = DateTime.UtcNow;
        var anchor = now;
        var ahead = (now - _startedUtc).TotalSeconds;
        // The fresh-start rule needs a first connection with no server points, no local files and
        // a skew beyond 120 s. Example: ahead = 300 s, so the anchor moves back to the start and
        // the trace notes a 300 s difference.
        if (state?.StartedAt != null && !_seedPhaseOnResume
            && _resumeSeq == 0 && state.PointsCount == 0 && !HasLocalEvidence()
            && (ahead < 0 || ahead > FreshStartSkewSec))
        {
            anchor = _startedUtc;
        }

        // On a resume the axis is pushed past the server's newest track second. Example: latest =
        // 1800, ahead = 1750, so the anchor is start + 1801 s, a change of +51 s.
        if (_resumeSeq > 0 && LastKnownTrackSec(state) is { } latest
            && ahead < latest)
            anchor = _startedUtc.AddSeconds(latest + 1.0);

        // From here RecorderUtcNow returns the anchor plus monotonic stopwatch time since this
        // stamp, so later changes to the system clock do not shift the axis.
        _clockAnchorUtc = anchor;
        _clockStamp = ClockTimestamp();
        _clockAnchored = true;
        var changeSec = (anchor - now).TotalSeconds;
        // Shifts under one second are applied but not logged.
        if (Math.Abs(changeSec) >= 1.0)
        {
            var text = string.Create(CultureInfo.InvariantCulture,
                $"часы компьютера расходятся с сервером на {-changeSec:F0} с — ось записи выровнена");
            _trace.Add(Elapsed, "sim", text);
            CrashLog.Note("запись: " + text);
        }
    }

    /// <summary>
    /// Returns true, which blocks the fresh-start re-anchor, when there is no session id, when a
    /// backup or journal file for this session and start exists, or when the check throws.
    /// </summary>
    private bool HasLocalEvidence()
    {
        if (_sessionId == null)
            return true;
        try
        {
            return File.Exists(Path.Combine(FlightBackup.Dir,
                       FlightBackup.FileName(_sessionId, _startedUtc)))
                || File.Exists(Path.Combine(FlightBackup.Dir,
                       RecoveryJournal.FileName(_sessionId, _startedUtc)));
        }
        catch (Exception)
        {
            return true;   // evidence cannot be proven absent; keep the original rule
        }
    }

    /// <summary>
    /// Takes the largest finite first column across the profile rows. Rows that are empty or
    /// non-finite are skipped, and with none left the result is null.
    /// </summary>
    private static double? LastKnownTrackSec(SessionStateDto? state)
    {
        var profile = state?.AltProfile;
        if (profile is not { Count: > 0 })
            return null;
        double? latest = null;
        foreach (var values in profile)
            if (values is { Length: >= 1 } && double.IsFinite(values[0]))
                latest = Math.Max(latest ?? values[0], values[0]);
        return latest;
    }

    private DiagTrace _trace = new();
    /// <summary>Short event log of this flight's own recorder — no files, and
    /// cleared with the instance.</summary>
    public DiagTrace Trace => _trace;
    /// <summary>Start-to-stop offset (seconds) of the trace entries — the
    /// recorder's own clock.</summary>
    public double ElapsedSec => Elapsed;

    private readonly PhaseTracker _phase = new();
    public Phase CurrentPhase => _phase.Current;
    private readonly RuleEvaluator _rules = new();
    internal RuleEvaluator RulesForTest => _rules;
    public RuleEvaluator Rules => _rules;
    private SopSampler _sopSampler = new(0);
    private readonly RunwayExitTracker _runway = new();
    private readonly TeleportWatch _teleport = new();
    private readonly PausedFrameHold _hold = new();
    private readonly object _lock = new();
    private readonly System.Timers.Timer _telemetry = new(1000.0);
    private readonly LivePoseBuilder _livePose = new();
    private readonly HashSet<string> _sentViolations = [];
    internal TimeSpan TelemetryTimeout { get; set; } = TimeSpan.FromSeconds(10);
    private readonly HashSet<string> _fallbackReported = [];
    private bool _ownsConnection = true;
    private TrackSampler _sampler = new();
    private EventDetector _detector = new();
    private LandingAnalyzer _landing = new();
    private RolloutRecorder _rollout = new();
    private readonly FuelBurnMeter _fuel = new();
    private readonly SimWeightSampler _weights = new();
    private readonly AltitudeProfile _altProfile = new();
    private readonly string _captureId = Guid.NewGuid().ToString("N");
    private HashSet<string> _sessionViolations = [];
    private readonly LinkState _link = new(3);

    internal TimeSpan CatchupBackoffUnit { get; set; } = TimeSpan.FromSeconds(1);
    private int _catchupBusy;
    internal const int MaxCatchupFailures = 6;
    private int _catchupFailures;
    private DateTime _nextCatchupUtc;
    private RecoveryAnchorStore.Anchor? _cachedAnchor;
    internal Action<FlightRecorder, string>? YieldRecording;
    internal Action<FlightRecorder, Exception>? HeldSubmissionStopped;
    internal Action<RecoveryService.UndeliveredReport>? Undelivered;
    private bool _captureBelongsToInterruptedImport;
    private bool _cachedAwaitingConnection;
    private int _emptyCaptureCleanupStarted;
    private Action? _stagedChildren;
    private ReplayDeviceAxesSource? _stagedDeviceSource;

    /// <summary>
    /// At least one minute. A resumed flight whose sim clock was never seeded falls back to wall
    /// minutes since start. Example: sim clock 0, resumed, unseeded, 42.6 wall minutes, giving 43.
    /// </summary>
    public int FlownMinutes => Math.Max(_simClock.Minutes, _resumeSeq > 0 && !_simClockSeeded ? WallClockMinutes : 1);
    /// <summary>
    /// Rounded to the nearest minute and never below 1; it counts from _startedUtc, not from the
    /// resume.
    /// </summary>
    private int WallClockMinutes => Math.Max(1, (int)Math.Round((DateTime.UtcNow - _startedUtc).TotalMinutes));

    public DateTime? StartedUtc => _startedUtc == default ? null : _startedUtc;

    internal static bool IsBlockOff(SimFrame f) => f.GroundSpeedKt > BlockOffGroundSpeedKt || !f.OnGround;

    public bool ResumedAfterFlight { get; private set; }

    /// <summary>Whether the server's session already holds flown time and an
    /// altitude profile spanning at least [ResumedFlightClimbFt].</summary>
    internal static bool SessionAlreadyFlew(SessionStateDto? state)
    {
        // Requires positive flown seconds and a non-empty profile; otherwise the answer is false.
        var profile = state?.AltProfile;
        if (state?.FlownSec is not > 0.0 || profile is not { Count: > 0 })
            return false;
        double low = double.PositiveInfinity, high = double.NegativeInfinity;
        // The second column of each row is the altitude. Example: 1200, 1650 and 900 give a span
        // of 750 ft, which is at least 500, so the session counts as flown.
        foreach (var values in profile)
        {
            if (values is { Length: >= 2 } && double.IsFinite(values[1]))
            {
                low = Math.Min(low, values[1]);
                high = Math.Max(high, values[1]);
            }
        }
        return high - low >= ResumedFlightClimbFt;
    }

    internal SimRunwaysDto? SimRunwaysForTest => _simRunways;
    internal RecoveryJournal? JournalForTest => _recovery;
    internal string? UnconfirmedInputPath { get; private set; }

    public bool RecoveryEvidenceGap { get; private set; }
    /// <summary>
    /// The proof is drawn from the journal and the prior evidence, so it changes when that evidence
    /// changes.
    /// </summary>
    internal string? RecoveryGapApprovalProof => RecoveryEvidenceGap && _recovery != null
        ? _recovery.GapApprovalProof(_recoveryInputs?.PriorEvidence())
        : null;
    /// <summary>Whether the pilot approved the gap in the CURRENT evidence — any
    /// newly persisted frame changes the proof and lapses this.</summary>
    internal bool HasApprovedRecoveryGap => _approvedGapProof != null
        && _approvedGapProof == RecoveryGapApprovalProof;
    /// <summary>True once the recovery evidence stopped receiving events after a
    /// write or flush failure.</summary>
    public bool RecoveryStorageFailed => !_journalAbandoned && (_recoveryFailed
        || (_recoveryInputs?.Writer.Failed ?? false)
        || (_unconfirmedInputs?.Failed ?? false));
    public bool RecoveryIdentityUnconfirmed { get; private set; }

    /// <summary>The flight's evidence/submission condition changed. Off the
    /// caller's thread; handlers own marshalling.</summary>
    public event Action? RecoveryStatusChanged;
    internal RecoveryService.RejectionKind? RecoveryTrackRejection => _recovery != null
        ? _uploader?.SkipInspectable
        : null;
    internal bool SubmissionRefusedForGood => _submissionRefusedForGood;

    /// <summary>
    /// Marks the report as never to be accepted and records it in the backup as undelivered; a
    /// non-API exception records status 0 and no code.
    /// </summary>
    internal void NoteSubmissionRefusedForGood(Exception ex)
    {
        var apiError = ex as ApiException;
        _backup?.Undelivered(_completeDto, apiError?.StatusCode ?? 0, apiError?.Code, ex.Message);
        _submissionRefusedForGood = true;
    }

    internal int CatchupFailuresForTest => _catchupFailures;

    /// <summary>
    /// The pilot's own record of which checks held and which did not, one line
    /// per rule.
    /// </summary>
    public CheckBoard Board { get; }

    public DateTime? ResumedAt { get; private set; }

    /// <summary>Checks collected during an earlier connection of this same flight —
    /// non-empty only on a resumed flight.</summary>
    public IReadOnlyCollection<string> PriorViolations
    {
        // Copied under the lock so callers can enumerate while frames keep adding violations.
        get { lock (_lock) return _sessionViolations.ToArray(); }
    }

    /// <summary>
    /// True before any touchdown, so the check only bites after a landing.
    /// </summary>
    public bool RunwayVacated => !_runway.HasTouchdown || _runway.Vacated;
    public SimFrame? Latest => _latest;
    public SopSnapshotDto? SopSnapshot => _sopSnapshot;
    public SopAssessmentDto? SopAssessment
    {
        get { lock (_lock) return _sopLive?.Assessment; }
    }

    /// <summary>
    /// SOP capture needs version 1 of both the session telemetry and the snapshot schema, a known
    /// start, NextSeq of 0 or more, and an enabled policy with at least one rule.
    /// </summary>
    internal static bool CanCaptureSop(SessionStateDto? state, SopSnapshotDto? snapshot)
        => state is { SopTelemetryVersion: 1, StartedAt: not null, NextSeq: >= 0 }
           && snapshot is { SchemaVersion: 1, Policy: { SchemaVersion: 1, Enabled: true } }
           && snapshot.Policy.Rules.Count > 0;

    public bool Active => _active;
    public string? SessionId => _sessionId;
    public bool Crashed => _crashed;
    public bool IsFree => _isFree;

    /// <summary>True while the tracker cannot reach the server.</summary>
    public bool ServerUnreachable => _link.Lost || (_uploader?.LinkLost ?? false);
    internal TrackUploader? Uploader => _uploader;
    /// <summary>The debug-flight log's own path — null until the log has been
    /// opened.</summary>
    internal string? DebugLogPath => _debugLog?.FilePath;
    public string? BackupPath => _backup?.FilePath;

    private bool FallbackAllowed => _landing.FallbackAllowed && !_landing.Settling;

    public int? LandingFpm
    {
        get
        {
            lock (_lock)
            {
                // The worst final touchdown wins. Without one, the rule evaluator's rate is used
                // only while fallback is allowed and the landing is not settling, else the value
                // is null.
                var worst = _landing.WorstFinal;
                if (worst != null)
                    return Math.Abs(worst.Fpm);
                return FallbackAllowed ? _rules.LandingRateFpm : null;
            }
        }
    }

    public double? LandingG
    {
        get
        {
            lock (_lock)
            {
                var worst = _landing.WorstFinal;
                if (worst != null)
                    return worst.G;
                return FallbackAllowed ? _rules.LandingGforce : null;
            }
        }
    }

    public double? LandingLoadFactor
    {
        get { lock (_lock) return _landing.WorstFinal?.N; }
    }

    public LandingGroup? LastLanding
    {
        get { lock (_lock) return _landing.LastLanding; }
    }

    public GateCall? LastGateCall
    {
        get { lock (_lock) return _rules.LastGateCall; }
    }

    public event Action? CrashDetected;

    public double? FuelStartKg => _fuel.StartKg;
    public double? FuelNowKg => _latest?.FuelKg;
    public double? FuelBurnedKg
    {
        get
        {
            var latest = _latest;
            // A missing or paused frame passes null, so the meter does not count fuel read during
            // a pause.
            return _fuel.BurnedKg(latest == null || latest.Paused ? null : (double?)latest.FuelKg);
        }
    }

    public IReadOnlyList<double> AltProfile
    {
        get { lock (_lock) return _altProfile.Values; }
    }

    public double? ArrivalElevationFt => _rules.ArrivalElevationFt;

    public event Action? Updated;
    public event Action<string>? Log;
    public bool StartedOver { get; private set; }
    public int ViolationsCount
    {
        get
        {
            // Counts the union, not the sum. Example: server {A, B} and local {B, C} give 3, not
            // 4.
            lock (_lock)
                return CountViolations(_sessionViolations, _rules.Violations);
        }
    }

    /// <summary>
    /// What a pilot counts as violations: the ones the server already has, plus
    /// ones checked locally and not yet posted. Not the sum — they overlap.
    /// </summary>
    internal static int CountViolations(IEnumerable<string> session, IEnumerable<string> local)
        => session.Union(local).Count();

    private long _nextInputSequence;
    private bool _needsServerSeq;
    private static string? _anchorFailureNoted;

    private const string SessionMismatchMark = "session-mismatch";
    private int _deviceReadsDroppedNoted;

    private const double TeleportFlightKm = 50.0;

    /// <summary>
    /// Skew bound for the fresh-start rule in AlignRecordingClock; a computer clock within 120 s of
    /// the session start is left unanchored to it.
    /// </summary>
    internal const double FreshStartSkewSec = 120.0;

    internal Func<Task>? TelemetryTickForTest;
    private int _telemetryOddFailureLogged;

    private readonly CheckJournal _checkJournal;
}

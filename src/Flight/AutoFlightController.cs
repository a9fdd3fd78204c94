using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.Sim;
using ValdaTec.Update;

namespace ValdaTec.Flight;

/// <summary>Where auto mode stands: no simulator frame yet, a booked flight found at its
/// departure airport, the simulator heard with no flight found, a flight being recorded, or a
/// finished flight waiting to be filed.</summary>
public enum AutoState { Idle, Armed, Connected, Recording, AwaitingSubmit }

/// <summary>
/// Auto mode: watches the simulator's frames, finds the booked flight at its departure airport,
/// starts a <see cref="FlightRecorder"/> at engine start or movement (a free flight at a take-off
/// without a booking), follows it to the arrival, fetches the preliminary result and files the
/// flight. A recording found on disk or on the server is resumed. Frames arrive on the
/// connector's thread; <see cref="Log"/> and <see cref="Changed"/> fire on whatever thread made
/// the change, so handlers cross to the UI themselves.
/// </summary>
public sealed class AutoFlightController : IDisposable
{
    /// <summary>A flight the server holds unfiled for one of the pilot's bookings.</summary>
    public sealed record UnfiledSelection(BookingDto Booking, string SessionId, DateTime? StartedAtUtc, bool Landed);

    /// <summary>On the ground this close to a booking's departure, the flight is found.</summary>
    internal const double DepartureKm = 5;
    /// <summary>A landing farther than this from the planned arrival is a diversion.</summary>
    internal const double ArrivalKm = 10;
    internal static TimeSpan RetryEvery = TimeSpan.FromSeconds(30);

    private readonly ApiClient _api;
    private readonly bool _freeFlights;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly HashSet<string> _announced = [];
    private ISimConnector _connector;
    private List<BookingDto> _bookings = [];
    private FlightRecorder? _rec;
    private int _busy;
    private bool _previewBusy;
    private SimFrame? _lastGround;
    private bool _wasAirborne, _waitsTakeoff, _needMove, _manual, _waitsRest;
    private string? _freeDeparture, _closedBookingId, _bookingsNotice;
    private DateTime _retryAt;

    /// <param name="freeFlights">Record a free flight at a take-off without a booking.</param>
    public AutoFlightController(ApiClient api, ISimConnector connector, bool freeFlights = true)
    {
        _api = api;
        _connector = connector;
        _freeFlights = freeFlights;
        connector.FrameReceived += OnFrame;
    }

    /// <summary>A line for the pilot's log; the recorder's own lines come through here too.</summary>
    public event Action<string>? Log;
    /// <summary>State, flight, preview or filing status changed.</summary>
    public event Action? Changed;
    /// <summary>A flight was filed on the controller's own (a queued filing, the next flight),
    /// with its result and whether it was free; the pilot's and the countdown's filings return
    /// their result to the caller instead.</summary>
    public event Action<PirepResultDto, bool>? FiledOnItsOwn;

    public FlightRecorder? Recorder => _rec;
    public SimFrame? Latest { get; private set; }
    public BookingDto? Active { get; private set; }
    public PreviewDto? Preview { get; private set; }
    public AutoState State { get; private set; }
    public bool IsFree { get; private set; }
    public string? FreeRouteText { get; private set; }
    /// <summary>The flight waits to be filed while its simulator is gone.</summary>
    public bool HeldWithoutSim { get; private set; }
    /// <summary>After the arrival the engines were seen shut down at a standstill.</summary>
    public bool EnginesShutDownAnnounced { get; private set; }
    public bool DivertedArrival { get; private set; }
    public string? SubmitError { get; private set; }
    public bool IsSubmitting { get; private set; }
    /// <summary>Filing waits for the server to come back; it is retried on its own.</summary>
    public bool SubmitQueued { get; private set; }
    public FiledChecks? LastFiledChecks { get; private set; }
    /// <summary>The server closed the last recording's session; shown until dismissed.</summary>
    public SessionClosure? Closure { get; private set; }
    public UnfiledSelection? Unfiled { get; private set; }
    public bool IsInSession => _rec != null;
    public bool CanStartByBooking => _rec == null && _busy == 0 && SimLive;

    private bool SimLive => _connector.IsConnected && Latest != null && !HeldWithoutSim;
    private string Flight => Active?.FlightNumber ?? (IsFree ? Loc.T("auto.heldFlightFree") : "—");

    public string StateText => State switch
    {
        AutoState.Armed when Active is { } b => Loc.T("auto.state.armed",
            ("flight", b.FlightNumber), ("dep", b.DepartureIcao), ("arr", b.ArrivalIcao)),
        AutoState.Recording when IsFree => Loc.T("auto.state.recordingFree",
            ("route", FreeRouteText ?? Loc.T("flight.routeUnknown"))),
        AutoState.Recording => Loc.T("auto.state.recording",
            ("flight", Flight), ("dep", Active?.DepartureIcao ?? "—"), ("arr", Active?.ArrivalIcao ?? "—")),
        AutoState.AwaitingSubmit when IsFree => Loc.T("auto.state.awaitingFree"),
        AutoState.AwaitingSubmit => Loc.T("auto.state.awaiting", ("flight", Flight)),
        AutoState.Idle when Latest is null => Loc.T("auto.waitingSim"),
        _ => Loc.T(_freeFlights ? "auto.state.idleFree" : "auto.state.idle"),
    };

    /// <summary>What waits for the server or the simulator; null when nothing does.</summary>
    public string? OfflineText =>
        SubmitQueued ? Loc.T("auto.offline.submitQueued")
        : HeldWithoutSim ? Loc.T("auto.offline.simClosed")
        : _rec is not { ServerUnreachable: true } ? null
        : State == AutoState.Recording ? Loc.T("auto.offline.recording")
        : State == AutoState.AwaitingSubmit && Preview == null ? Loc.T("auto.offline.awaiting")
        : null;

    /// <summary>The pilot's bookings; a booking that went away or became unflyable disarms.</summary>
    public void SetBookings(List<BookingDto> list)
    {
        lock (_gate)
        {
            _bookings = list.ToList();
            var notice = list.Count == 0 ? "auto.noBookings" : list.All(b => !b.Flyable) ? "auto.onlyWaitingBookings" : null;
            // Each notice is logged once when it comes to hold, not at every refresh.
            if (notice != _bookingsNotice && notice != null) Say(Loc.T(notice));
            _bookingsNotice = notice;
            if (Active != null && _rec == null && _busy == 0)
            {
                Active = list.FirstOrDefault(b => b.Id == Active.Id && b.Flyable);
                if (Active == null && State == AutoState.Armed) State = AutoState.Connected;
            }
            Unfiled = list.FirstOrDefault(b => b.UnfiledSession != null) is { UnfiledSession: { } u } withUnfiled
                ? new UnfiledSelection(withUnfiled, u.Id, u.StartedAt?.UtcDateTime, u.Landed) : null;
            if (Unfiled is { Booking: var ub } s && _announced.Add(s.SessionId))
                Say(Loc.T("auto.resumeFound", ("flight", ub.FlightNumber), ("dep", ub.DepartureIcao),
                    ("arr", ub.ArrivalIcao), ("when", s.StartedAtUtc?.ToLocalTime().ToString("g", Loc.Culture) ?? "—")));
        }
        Changed?.Invoke();
    }

    /// <summary>Starts recording the booking now, without waiting for engine start or movement.
    /// False, with the reason logged, while a flight runs, the booking waits for its aircraft or
    /// no simulator is connected.</summary>
    public bool StartByBooking(BookingDto booking)
    {
        lock (_gate)
        {
            if (_rec != null || _busy != 0) { Say(Loc.T("auto.manualStartBusy")); return false; }
            if (!booking.Flyable) { Say(Loc.T("auto.manualStartNotFlyable")); return false; }
            if (!SimLive) { Say(Loc.T("auto.manualStartNoSim")); return false; }
            Active = booking;
            _manual = true;
            BeginBooked(booking, Latest!, booking.ActiveSessionId != null && !BookedStartRequest.WaitForTakeoff(Latest, booking));
        }
        return true;
    }

    /// <summary>Adds an auto-mode decision to the flight's trace, the one the server receives.</summary>
    public void NoteDecision(string text)
    {
        if (_rec is { } rec) rec.Trace.Add(rec.ElapsedSec, "auto", text);
    }

    /// <summary>The simulator went away. A landed flight is held for filing without it (true);
    /// otherwise false, and the recording stays on disk and on the server to be resumed.</summary>
    public bool SimLost()
    {
        lock (_gate)
        {
            if (State == AutoState.Recording && _rec is { LastLanding: not null })
            {
                Arrive(Latest);
                Say(Loc.T("auto.simLostLanded"));
            }
            else if (State == AutoState.AwaitingSubmit) Say(Loc.T("auto.simClosedAwaiting"));
            else return false;
            HeldWithoutSim = true;
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>The simulator is back on <paramref name="next"/>: a running recording follows it,
    /// a held flight keeps waiting to be filed.</summary>
    public void SimBack(ISimConnector next)
    {
        lock (_gate)
        {
            _connector.FrameReceived -= OnFrame;
            next.FrameReceived += OnFrame;
            _connector = next;
            var reattached = _rec?.ReattachConnector(next) ?? false;
            if (HeldWithoutSim) Say(Loc.T("auto.simBackToHeld"));
            else if (reattached && State == AutoState.Recording) Say(Loc.T("auto.simReconnected"));
            HeldWithoutSim = false;
        }
        Changed?.Invoke();
    }

    /// <summary>Periodic work while no frames arrive: retries of the preview and of a queued filing.</summary>
    public void PulseWithoutSim() => Pulse();

    /// <summary>
    /// Files the finished flight; the result, or null when it was not filed (the reason is
    /// logged, a server away queues it in <see cref="SubmitQueued"/>). <paramref name="executive"/>
    /// is the pilot's own command: during the recording it ends the flight by hand instead of
    /// filing, so the result is computed and waits for confirmation like an arrival. An aircraft
    /// airborne with no landing, or stopped on the runway, is not filed.
    /// </summary>
    public async Task<PirepResultDto?> SubmitAsync(bool executive, CancellationToken ct = default)
    {
        FlightRecorder rec;
        lock (_gate)
        {
            if (_rec == null || IsSubmitting) return null;
            rec = _rec;
            var live = HeldWithoutSim ? null : Latest;
            if (State == AutoState.Recording)
            {
                if (!executive) return null;
                if (live != null && AirborneGate.LooksAirborne(live) && rec.LastLanding == null)
                {
                    Say(Loc.T("auto.finishAirborneNoLanding"));
                    return null;
                }
            }
            if (live is { OnGround: true } && !rec.RunwayVacated)
            {
                Say(Loc.T("auto.stoppedOnRunway"));
                return null;
            }
            if (State == AutoState.Recording)
            {
                Say(Loc.T("auto.finishedManually"));
                Arrive(live);
                return null;
            }
        }
        return await FileAsync(rec, executive ? SubmitSource.Manual : SubmitSource.ConfiguredAuto, ct);
    }

    /// <summary>Deletes the current recording for good (server and disk); the booking stays.</summary>
    public Task<bool> DiscardAsync() => DropAsync(false);

    /// <summary>Deletes the current recording and arms the same flight again: a booked flight
    /// starts once the aircraft moves at its departure, a free one at the next take-off.</summary>
    public Task<bool> RestartAsync() => DropAsync(true);

    /// <summary>On exit: the unfiled flight stays on the server, to be filed at the next start.</summary>
    public async Task KeepForLaterAsync()
    {
        var rec = Detach();
        if (rec == null) return;
        rec.PauseCapture();
        try { await rec.AbandonAsync(_cts.Token); }
        finally { rec.Dispose(); }
        Say(Loc.T("auto.keptForLater"));
        Reset(AutoState.Idle);
    }

    /// <summary>Continues the unfiled flight of <paramref name="selection"/> on the server.</summary>
    public bool ResumeUnfiled(UnfiledSelection selection)
    {
        lock (_gate)
        {
            if (_rec != null || _busy != 0 || !SimLive) return false;
            Active = selection.Booking;
            BeginBooked(selection.Booking, Latest!, true);
        }
        return true;
    }

    /// <summary>Hides the server's closure notice; the closed flight may be auto-detected again.</summary>
    public Task DismissClosedAsync()
    {
        lock (_gate) { Closure = null; _closedBookingId = null; }
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Stops watching; a recording stays on disk and on the server to be resumed.</summary>
    public void Dispose()
    {
        _connector.FrameReceived -= OnFrame;
        _cts.Cancel();
        Detach()?.Dispose();
    }

    private void OnFrame(SimFrame f)
    {
        if (AirborneGate.IsLoaderStub(f)) return;
        var changed = false;
        lock (_gate)
        {
            var first = Latest == null;
            Latest = f;
            var airborne = AirborneGate.LooksAirborne(f);
            var tookOff = airborne && !_wasAirborne && _lastGround != null;
            if (first)
            {
                Say(Loc.T("auto.attached", ("sim", _connector.Name)));
                changed = ResumeFromDisk() || Detect(f, airborne);
            }
            else if (_busy == 0)
                changed = State switch
                {
                    AutoState.Recording => Follow(f),
                    AutoState.AwaitingSubmit => AfterArrival(f, tookOff),
                    _ => Detect(f, airborne),
                };
            if (f.OnGround && !airborne) _lastGround = f;
            _wasAirborne = airborne;
        }
        if (changed) Changed?.Invoke();
        Pulse();
    }

    private bool Detect(SimFrame f, bool airborne)
    {
        var moving = f.GroundSpeedKt > FlightRecorder.BlockOffGroundSpeedKt;
        // After a flight filed on the move, the next one starts once the aircraft has been at rest.
        if (_waitsRest) _waitsRest = !airborne && (Running(f) || !f.OnGround);
        if (DateTime.UtcNow < _retryAt) return false;
        var booking = Active ?? (airborne
            ? _bookings.FirstOrDefault(b => b.Flyable && b.ActiveSessionId != null && b.Id != _closedBookingId)
            : _bookings.FirstOrDefault(b => b.Flyable && b.Id != _closedBookingId && AtDeparture(f, b)));
        if (booking == null)
        {
            if (_freeFlights && airborne && _lastGround != null) { BeginFree(_lastGround); return true; }
            return Set(AutoState.Connected);
        }
        if (!airborne && !AtDeparture(f, booking)) { Active = null; return Set(AutoState.Connected); }
        if (Active == null)
        {
            Active = booking;
            Say(Loc.T("auto.detected", ("flight", booking.FlightNumber), ("dep", booking.DepartureIcao), ("arr", booking.ArrivalIcao)));
            _waitsTakeoff = booking.ActiveSessionId != null && BookedStartRequest.WaitForTakeoff(f, booking);
            if (_waitsTakeoff) Say(Loc.T("auto.resumeWaitsTakeoff", ("flight", booking.FlightNumber)));
            Set(AutoState.Armed);
        }
        if (!_waitsRest && (_needMove ? moving && !airborne : moving || airborne || EngineOn(f)))
            BeginBooked(booking, f, booking.ActiveSessionId != null && (airborne || !_waitsTakeoff));
        return true;
    }

    private bool Follow(SimFrame f)
    {
        if (_rec is not { CurrentPhase: Phase.TaxiIn or Phase.Done }) return false;
        Arrive(f);
        return true;
    }

    private bool AfterArrival(SimFrame f, bool tookOff)
    {
        var moving = Running(f);
        if (!EnginesShutDownAnnounced && !moving && f.OnGround)
        {
            EnginesShutDownAnnounced = true;
            return true;
        }
        if (IsSubmitting || !tookOff && !(EnginesShutDownAnnounced && moving && _bookings.Any(b => b.Flyable && AtDeparture(f, b))))
            return false;
        _ = NextFlightAsync(_rec!);
        return false;
    }

    /// <summary>A new flight began with the last one unfiled: it is filed first, or left on the
    /// server when that fails, and the new flight is found by the following frames.</summary>
    private async Task NextFlightAsync(FlightRecorder rec)
    {
        if (IsSubmitting || Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        try
        {
            Say(Loc.T("auto.nextFlightDetected"));
            if (rec.ApproveRejectedTrackLoss(nextFlight: true)) Say(Loc.T("auto.nextFlightWithoutSegment"));
            if (await FileAsync(rec, SubmitSource.InternalAutoFile, _cts.Token) != null || Detach() is not { } left) return;
            Say(Loc.T("auto.autoFileFailed"));
            try { await left.AbandonAsync(_cts.Token); } finally { left.Dispose(); }
            Reset(AutoState.Idle);
        }
        catch (Exception ex) { CrashLog.Write("AutoNextFlight", ex); }
        finally { Volatile.Write(ref _busy, 0); }
    }

    /// <summary>The flight is over: AwaitingSubmit, the arrival announced, the preview asked for.</summary>
    private void Arrive(SimFrame? f)
    {
        var rec = _rec!;
        Set(AutoState.AwaitingSubmit);
        if (IsFree)
        {
            var arrival = f == null ? null : NearestIcao(f.Lat, f.Lon);
            if (arrival != null)
            {
                FreeRouteText = Route(_freeDeparture, arrival);
                Say(Loc.T("auto.freeRoute", ("route", FreeRouteText), ("source", Loc.T("auto.freeRouteSource"))));
            }
            Say(Loc.T("auto.freeLanded"));
        }
        else if (Active is { } b)
        {
            DivertedArrival = f != null && b is { ArrivalLat: { } lat, ArrivalLon: { } lon }
                && Geo.DistanceKm(f.Lat, f.Lon, lat, lon) > ArrivalKm;
            Say(Loc.T(DivertedArrival ? "auto.arrivedDiverted" : "auto.arrived", ("icao", b.ArrivalIcao)));
        }
        _previewBusy = true;
        _ = Task.Run(() => FetchPreviewAsync(rec, settle: true));
    }

    /// <summary>Asks the server for the preliminary result; the caller has set _previewBusy.</summary>
    private async Task FetchPreviewAsync(FlightRecorder rec, bool settle)
    {
        try
        {
            if (settle) await rec.FlushLandingAsync();
            if (rec != _rec || rec.SessionId is null) return;
            var body = rec.PreviewRequest();
            var p = IsFree
                ? await _api.PreviewFreeAsync(rec.SessionId, body, _cts.Token)
                : await _api.PreviewAsync(rec.SessionId, body, _cts.Token);
            rec.TracePreview(p, body);
            lock (_gate) if (rec == _rec) Preview = p;
            Say(Loc.T("auto.previewLog", ("score", p.ScoreTotal), ("grade", p.Grade), ("fpm", p.LandingRateFpm),
                ("violations", Loc.T("violations.count", ("count", p.ViolationsCount)))));
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            _retryAt = DateTime.UtcNow + RetryEvery;
            Say(Loc.T("auto.previewFailed", ("message", ex.Message)));
        }
        finally { lock (_gate) _previewBusy = false; }
        Changed?.Invoke();
    }

    private async Task<PirepResultDto?> FileAsync(FlightRecorder rec, SubmitSource source, CancellationToken ct)
    {
        lock (_gate)
        {
            if (IsSubmitting) return null;
            IsSubmitting = true;
            SubmitError = null;
        }
        Changed?.Invoke();
        try
        {
            var result = await rec.StopAndComplete(source, ct);
            var b = Active;
            var free = IsFree;
            var live = HeldWithoutSim ? null : Latest;
            var onTheMove = !EnginesShutDownAnnounced && live != null && Running(live);
            LastFiledChecks = new FiledChecks(rec.Board.Read(), b?.FlightNumber ?? rec.FreeSession?.FlightNumber ?? "",
                b?.DepartureIcao ?? "", b?.ArrivalIcao ?? "", b?.AircraftTypeCode ?? rec.Latest?.AircraftTitle ?? "",
                IsFree, FreeRouteText);
            Say(Loc.T(IsFree ? "auto.submittedFree" : "auto.submitted",
                ("score", result.ScoreTotal), ("grade", result.Grade), ("xp", result.XpAwarded)));
            lock (_gate) _bookings.RemoveAll(x => x.Id == b?.Id);
            if (Detach() is { } done) done.Dispose();
            lock (_gate) { Reset(AutoState.Idle); _waitsRest = onTheMove; }
            if (source == SubmitSource.InternalAutoFile) FiledOnItsOwn?.Invoke(result, free);
            return result;
        }
        catch (Exception ex) when ((ApiFailure.IsTransient(ex) || ex is SubmissionPendingException) && !ct.IsCancellationRequested)
        {
            _retryAt = DateTime.UtcNow + RetryEvery;
            if (!SubmitQueued) Say(Loc.T("auto.submitQueued", ("message", ex.Message)));
            SubmitQueued = true;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            SubmitQueued = false;
            SubmitError = ex.Message;
            Say(Loc.T("auto.submitFailed", ("message", ex.Message)));
        }
        finally
        {
            IsSubmitting = false;
            Changed?.Invoke();
        }
        return null;
    }

    private void Pulse()
    {
        FlightRecorder? rec;
        bool submit;
        lock (_gate)
        {
            if (State != AutoState.AwaitingSubmit || _rec == null || IsSubmitting || DateTime.UtcNow < _retryAt) return;
            rec = _rec;
            submit = SubmitQueued;
            if (!submit && (Preview != null || _previewBusy)) return;
            _previewBusy = !submit;
            _retryAt = DateTime.UtcNow + RetryEvery;
        }
        _ = submit ? FileAsync(rec, SubmitSource.InternalAutoFile, _cts.Token) : FetchPreviewAsync(rec, settle: false);
    }

    private async Task<bool> DropAsync(bool restart)
    {
        FlightRecorder? rec;
        lock (_gate)
        {
            if (_rec is not { SessionId: { } } || _busy != 0 || IsSubmitting) return false;
            rec = _rec;
        }
        var booking = Active;
        var free = IsFree;
        Detach();
        rec.PauseCapture();
        rec.Dispose();
        var done = true;
        try
        {
            await FlightDiscard.DiscardAttemptAsync(_api, FlightBackup.Dir, rec.SessionId!,
                free ? null : booking?.Id, rec.StartedUtc ?? default);
            Say(Loc.T(!restart ? "auto.discarded" : free ? "auto.restartedFree" : "auto.restarted"));
        }
        catch (Exception ex)
        {
            // The recording has stopped here; the server's session stays open and can be resumed.
            Say(Loc.T("auto.unfiledDiscardFailed", ("message", ex.Message)));
            done = false;
        }
        lock (_gate)
        {
            Reset(AutoState.Idle);
            // A new free flight waits for the next take-off, not the one under way.
            _lastGround = null;
            if (done && restart && !free && booking != null)
            {
                Active = booking;
                _needMove = true;
                State = AutoState.Armed;
            }
        }
        Changed?.Invoke();
        return done;
    }

    private void BeginBooked(BookingDto booking, SimFrame f, bool resume)
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        var manual = _manual;
        _manual = false;
        _ = StartAsync("auto.recordStartFailed", async rec =>
        {
            await rec.StartAsync(booking.Id, _connector, false, _cts.Token, booking.AircraftTypeCode,
                BookedStartRequest.From(booking.Id, f, resume, TrackerVersion.CurrentString));
            Active = booking;
            IsFree = false;
            Say(rec.StartedOver ? Loc.T("auto.startedOver", ("flight", booking.FlightNumber))
                : resume ? Loc.T("auto.resuming", ("flight", booking.FlightNumber))
                : Loc.T(manual ? "auto.manualStart" : "auto.recordingStarted", ("flight", booking.FlightNumber),
                    ("dep", booking.DepartureIcao), ("arr", booking.ArrivalIcao)));
        });
    }

    private void BeginFree(SimFrame ground)
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        _ = StartAsync("auto.freeStartFailed", async rec =>
        {
            await rec.StartFreeAsync(FreeStartRequest.FromFrame(ground, TrackerVersion.CurrentString), _connector, false, _cts.Token);
            Active = null;
            IsFree = true;
            _freeDeparture = rec.FreeSession?.DepartureIcao ?? NearestIcao(ground.Lat, ground.Lon);
            FreeRouteText = Route(_freeDeparture, rec.FreeSession?.ArrivalIcao);
            Say(Loc.T("auto.freeStarted"));
        });
    }

    /// <summary>A recording left on disk for this simulator (the tracker closed or the simulator
    /// lost mid-flight) is continued where it stopped.</summary>
    private bool ResumeFromDisk()
    {
        var found = RecoveryAnchorResolver.Find(_api, FlightBackup.Dir, _connector.SimKey);
        if (found is not { Status: RecoveryAnchorSelection.SelectionStatus.Unique, Anchor: { } anchor }) return false;
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return false;
        Active = _bookings.FirstOrDefault(b => b.Id == anchor.BookingId);
        IsFree = anchor.IsFree;
        Say(Loc.T("auto.resuming", ("flight", Flight)));
        _ = StartAsync("auto.resumeFailed", async rec =>
        {
            await rec.StartFromConfirmedAnchorAsync(anchor, _connector, _cts.Token);
            rec.ActivateCachedCapture();
        });
        return true;
    }

    /// <summary>Runs one recorder start; on success the recorder is the flight's, on failure it
    /// is let go with the reason logged under <paramref name="failedKey"/>.</summary>
    private async Task StartAsync(string failedKey, Func<FlightRecorder, Task> start)
    {
        var rec = NewRecorder();
        try
        {
            await start(rec);
            lock (_gate)
            {
                _rec = rec;
                _needMove = false;
                Set(AutoState.Recording);
            }
        }
        catch (Exception ex)
        {
            rec.Dispose();
            Say(ex switch
            {
                FlightFiledAtStartException => Loc.T("auto.filedAtStart", ("flight", Flight)),
                SubmissionPendingException => Loc.T("auto.submissionPending", ("flight", Flight)),
                _ => Loc.T(failedKey, ("message", ex.Message)),
            });
            Reset(AutoState.Connected);
            _retryAt = DateTime.UtcNow + RetryEvery;
        }
        finally { Volatile.Write(ref _busy, 0); }
        Changed?.Invoke();
    }

    private FlightRecorder NewRecorder()
    {
        var rec = new FlightRecorder(_api);
        rec.Log += Say;
        rec.ServerClosureChanged += OnClosure;
        rec.YieldRecording = (r, _) => Yield(r);
        rec.HeldSubmissionStopped = (r, ex) =>
        {
            Say(Loc.T(ex is FlightFiledAtStartException ? "auto.filedAtStart" : "auto.submissionPending", ("flight", Flight)));
            if (r == _rec) { Detach()?.Dispose(); Reset(AutoState.Idle); }
        };
        rec.ReplaceRecorder = (old, next, commit) =>
        {
            lock (_gate)
            {
                if (old != _rec) return false;
                old.Log -= Say;
                next.Log += Say;
                _rec = next;
                commit();
            }
            Changed?.Invoke();
            return true;
        };
        return rec;
    }

    /// <summary>A cached recording could not be confirmed: it is let go and the flight continues
    /// the usual way, through the server.</summary>
    private void Yield(FlightRecorder rec)
    {
        if (rec != _rec) return;
        Say(Loc.T("auto.cachedYield"));
        var booking = Active;
        var free = IsFree;
        Detach()?.Dispose();
        lock (_gate)
        {
            Reset(AutoState.Connected);
            if (Latest is not { } f) return;
            if (free) BeginFree(_lastGround ?? f);
            else if (booking != null) { Active = booking; BeginBooked(booking, f, true); }
        }
    }

    private void OnClosure()
    {
        lock (_gate)
        {
            if (_rec is not { ServerClosure: { } closure } rec) return;
            Closure = closure;
            _closedBookingId = Active?.Id;
            rec.StopAfterServerClosure();
            Detach()?.Dispose();
            Reset(AutoState.Idle);
        }
        Changed?.Invoke();
    }

    private FlightRecorder? Detach()
    {
        lock (_gate)
        {
            var rec = _rec;
            _rec = null;
            if (rec != null)
            {
                rec.Log -= Say;
                rec.ServerClosureChanged -= OnClosure;
            }
            return rec;
        }
    }

    /// <summary>No flight any more: back to <paramref name="state"/> with the flight's facts cleared.</summary>
    private void Reset(AutoState state)
    {
        lock (_gate)
        {
            Active = null;
            Preview = null;
            IsFree = HeldWithoutSim = EnginesShutDownAnnounced = DivertedArrival = SubmitQueued = false;
            _waitsTakeoff = _needMove = false;
            _retryAt = default;
            _freeDeparture = FreeRouteText = null;
            Set(state);
        }
        Changed?.Invoke();
    }

    private bool Set(AutoState state)
    {
        if (State == state) return false;
        State = state;
        return true;
    }

    private void Say(string line) => Log?.Invoke(line);

    /// <summary>An engine runs or the aircraft rolls: not at rest.</summary>
    private static bool Running(SimFrame f) => EngineOn(f) || f.GroundSpeedKt > FlightRecorder.BlockOffGroundSpeedKt;

    private static bool EngineOn(SimFrame f) =>
        f.EngineRunning || f.EngineAt(1) || f.EngineAt(2) || f.EngineAt(3) || f.EngineAt(4);

    private static bool AtDeparture(SimFrame f, BookingDto b) =>
        f.OnGround && b is { DepartureLat: { } lat, DepartureLon: { } lon } && Geo.DistanceKm(f.Lat, f.Lon, lat, lon) <= DepartureKm;

    /// <summary>The booked airport (either end of any booking) within <see cref="DepartureKm"/>.</summary>
    private string? NearestIcao(double lat, double lon) => _bookings
        .SelectMany(b => new[] { (b.DepartureIcao, b.DepartureLat, b.DepartureLon), (b.ArrivalIcao, b.ArrivalLat, b.ArrivalLon) })
        .Where(a => a.Item2 != null && a.Item3 != null)
        .Select(a => (Icao: a.Item1, Km: Geo.DistanceKm(lat, lon, a.Item2!.Value, a.Item3!.Value)))
        .Where(a => a.Km <= DepartureKm).OrderBy(a => a.Km).Select(a => a.Icao).FirstOrDefault();

    private static string? Route(string? dep, string? arr) =>
        dep != null && arr != null ? $"{dep} → {arr}" : dep ?? arr;
}

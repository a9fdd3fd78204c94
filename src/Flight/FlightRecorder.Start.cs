/*
 * Starts and resumes the recording of one flight session on the backend. Booked and free starts
 * ask the server for a session; then, under a per-session recovery lock, they adopt the server's
 * state, wait for earlier journal files to close, deliver any held submission and wire up capture.
 * A cached start resumes a locally confirmed anchor with no server call and starts uploads only
 * once the connector is up. StartCapture chooses between a confirmed recovery journal and an
 * unconfirmed input capture, and StartUploads wires the uploader to the samplers, the detector and
 * the journal. Later helpers abandon journals, reattach a restarted simulator and report each
 * fallback once.
 */
using System.IO;
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.Sim;
using ValdaTec.Update;

namespace ValdaTec.Flight;

/// <summary>
/// Держит активный сеанс полёта на бэкенде: запускает сеанс, читает данные симулятора,
/// гонит их через детектор событий и батчами отправляет по HTTP.
/// </summary>
public sealed partial class FlightRecorder : IDisposable
{
    /// <summary>
    /// Booked start. The server creates or returns the session, and the authentication generation
    /// is rechecked after every await. Session fields are set before the recovery lock; the journal
    /// is adopted and a held submission delivered inside the lock. The connector is connected and
    /// uploads started only after capture is wired.
    /// </summary>
    public async Task StartAsync(string bookingId, ISimConnector connector,
                                 bool ownsConnection = true, CancellationToken ct = default,
                                 string? bookedTypeCode = null, StartBookedReq? startReq = null)
    {
        // The snapshot is taken before the request. If the account changes while any later await
        // is pending, the stored number differs and the start throws instead of tying the session
        // to another account.
        var sessionAuthenticationGeneration = _api.AuthenticationGeneration;
        var session = await _api.StartSessionAsync(
            startReq ?? new StartBookedReq { BookingId = bookingId, ClientVersion = TrackerVersion.CurrentString }, ct);
        if (_api.AuthenticationGeneration != sessionAuthenticationGeneration)
            throw new InvalidOperationException("Account changed during session start");
        // A recovery start must get back the same session id and the same start instant, compared
        // in UTC. Otherwise the server answered with another attempt of the flight and the start
        // is refused. Two missing start times compare equal.
        if (startReq?.RecoverySessionId != null &&
            (session.Id != startReq.RecoverySessionId ||
             session.StartedAt?.ToUniversalTime() != startReq.RecoveryStartedAt?.ToUniversalTime()))
            throw new InvalidDataException("The selected flight attempt changed during start");
        // The generation is stored only after the server answer is accepted, so the recorder's
        // later checks compare against the account that actually started this session.
        _sessionAuthenticationGeneration = sessionAuthenticationGeneration;
        StartedOver = session.StartedOver;
        _sessionId = session.Id;
        _bookingId = bookingId;
        _isFree = false;
        _bookedTypeCode = bookedTypeCode;   // эталон типа этого сеанса
        FreeSession = null;
        BeforeStartGateForTest?.Invoke();
        // The lock key is the server URL plus the session id. Everything that reads or takes over
        // this session's journal runs inside it, and the lock is released right after StartCapture
        // has claimed the files.
        using (await RecoveryService.LockSessionAsync(_api.BaseUrl, session.Id, ct))
        {
            if (_api.AuthenticationGeneration != sessionAuthenticationGeneration)
                throw new InvalidOperationException("Account changed while waiting for recovery");
            var state = await AdoptSessionAsync(session.Id, ct);
            if (_api.AuthenticationGeneration != sessionAuthenticationGeneration)
                throw new InvalidOperationException("Account changed while adopting session");
            // A journal path can only be derived when the server reports a start time. The start
            // then waits until both the input segments and the journal writer for that path report
            // closed, so a recorder that is still flushing the same file is not overlapped.
            if (state?.StartedAt is DateTime owned)
            {
                var journalPath = Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(session.Id, owned));
                await LandingInputSegments.WaitClosedAsync(journalPath, ct);
                await RecoveryJournalWriter.WaitClosedAsync(journalPath, ct);
            }
            if (_api.AuthenticationGeneration != sessionAuthenticationGeneration)
                throw new InvalidOperationException("Account changed while waiting for recovery segments");
            // Блокировка берётся до этой проверки: выдача не оказывается между проверкой и
            // владением.
            state = await DeliverHeldSubmissionAsync(session.Id, state,
                sessionAuthenticationGeneration, ct);
            // The start response's SOP snapshot is passed in so it takes precedence over the one
            // inside the adopted state.
            StartCapture(connector, ownsConnection, state, sessionSop: session.SopSnapshot,
                journalStartedAtUtc: session.StartedAt);
        }
        // StartCapture has already subscribed the handlers to this connector, so frames that
        // arrive during connection are captured.
        if (ownsConnection) await _connector.ConnectAsync(ct);   // после лока, не перед ним
        StartUploads();
        // Only the first eight characters of the session id go into the log line.
        Log?.Invoke(Loc.T("rec.sessionStarted", ("id", session.Id[..8])));
    }

    /// <summary>Свободный полёт: старт по позиции на земле, тип и пункты назначения — от клиента.</summary>
    public async Task StartFreeAsync(StartFreeReq req, ISimConnector connector,
                                     bool ownsConnection = true, CancellationToken ct = default)
    {
        // Free-flight start. It follows the same order as the booked start, but has no
        // recovery-attempt check. It keeps the server's free-session answer in FreeSession and
        // leaves StartedOver and the booked type code unchanged.
        var sessionAuthenticationGeneration = _api.AuthenticationGeneration;
        var session = await _api.StartFreeSessionAsync(req, ct);
        if (_api.AuthenticationGeneration != sessionAuthenticationGeneration)
            throw new InvalidOperationException("Account changed during session start");
        _sessionAuthenticationGeneration = sessionAuthenticationGeneration;
        _sessionId = session.Id;
        _bookingId = null;
        _isFree = true;
        FreeSession = session;
        BeforeStartGateForTest?.Invoke();
        using (await RecoveryService.LockSessionAsync(_api.BaseUrl, session.Id, ct))
        {
            if (_api.AuthenticationGeneration != sessionAuthenticationGeneration)
                throw new InvalidOperationException("Account changed while waiting for recovery");
            var state = await AdoptSessionAsync(session.Id, ct);
            if (_api.AuthenticationGeneration != sessionAuthenticationGeneration)
                throw new InvalidOperationException("Account changed while adopting session");
            if (state?.StartedAt is DateTime owned)
            {
                var journalPath = Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(session.Id, owned));
                await LandingInputSegments.WaitClosedAsync(journalPath, ct);
                await RecoveryJournalWriter.WaitClosedAsync(journalPath, ct);
            }
            if (_api.AuthenticationGeneration != sessionAuthenticationGeneration)
                throw new InvalidOperationException("Account changed while waiting for recovery segments");
            state = await DeliverHeldSubmissionAsync(session.Id, state,
                sessionAuthenticationGeneration, ct);
            // No session SOP is passed here, so SOP capture depends only on the snapshot inside
            // the adopted state.
            StartCapture(connector, ownsConnection, state, journalStartedAtUtc: session.StartedAt);
        }
        if (ownsConnection) await _connector.ConnectAsync(ct);
        StartUploads();
        Log?.Invoke(Loc.T("rec.freeStarted", ("id", session.Id[..8])));
    }

    /// <summary>
    /// Начать запись, возобновив уже выбранный анкер — без обращения к серверу: полёт уже
    /// начат, а журнал под блокировкой сеанса ещё раз сверяется с анкером.
    /// </summary>
    internal async Task StartFromConfirmedAnchorAsync(RecoveryAnchorStore.Anchor anchor,
                                                      ISimConnector connector,
                                                      CancellationToken ct = default)
    {
        // The generation snapshot here guards the whole cached start. The anchor must belong to
        // the server this client now talks to and to the simulator of the given connector.
        var generation = _api.AuthenticationGeneration;
        if (anchor.ServerUrl != _api.BaseUrl || anchor.Simulator != connector.SimKey)
            throw new InvalidDataException("Cached recovery context changed");
        // Прежде чем брать журнал на запись: второй экземпляр на том же симе иначе
        // разобрал бы уже занятый этой записью файл как запись другого экземпляра.
        using (await RecoveryService.LockSessionAsync(anchor.ServerUrl, anchor.SessionId, ct))
        {
            if (_api.AuthenticationGeneration != generation)
                throw new InvalidOperationException("Account changed during recovery");
            // Блокировка занята долго; до владения повторно проверяем, что выбор не пропал
            // выдачей или иной заменой: идентичность файла и шапка вместе.
            var reread = RecoveryAnchorResolver.Find(_api, FlightBackup.Dir, connector.SimKey);
            if (reread.Status != RecoveryAnchorSelection.SelectionStatus.Unique ||
                reread.Anchor != anchor)
                throw new InvalidDataException("Cached recovery selection changed");
            var path = Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(
                anchor.SessionId, anchor.StartedAtUtc));
            // The journal is opened with the identity read from its own header, so opening it does
            // not rebind it to other values.
            var (journalSession, journalUrl, journalFree, journalSeq, journalOwner) =
                RecoveryJournal.ReadHeader(path);
            using var journal = RecoveryJournal.Open(path, journalSession, journalUrl, journalFree,
                journalSeq, journalOwner);
            // The journal must still describe a live capture: not terminal, capture active, no
            // completion, identity bound, and owner, session, server, free flag, start, booking
            // and simulator all equal to the anchor.
            if (journal.Terminal || !journal.CaptureActive || journal.Completion != null ||
                journal.Identity is not { } identity ||
                journal.OwnerId != anchor.OwnerId ||
                journal.SessionId != anchor.SessionId ||
                journal.BaseUrl != anchor.ServerUrl ||
                journal.IsFree != anchor.IsFree ||
                identity.StartedAtUtc != anchor.StartedAtUtc ||
                identity.BookingId != anchor.BookingId ||
                identity.Simulator != anchor.Simulator)
                throw new InvalidDataException("Cached recovery attempt is no longer active");
            // The import flag is read before the journal is closed. The cached capture does not
            // keep the journal open: StartCapture with cached set writes to an unconfirmed input
            // file instead.
            var importOpen = journal.ImportOpen;
            journal.Dispose();
            _sessionAuthenticationGeneration = generation;
            _sessionId = anchor.SessionId;
            _bookingId = anchor.BookingId;
            _isFree = anchor.IsFree;
            // A cached free flight has no server answer, so a minimal free-session record is built
            // from the anchor's id and start.
            FreeSession = anchor.IsFree
                ? new FreeSessionDto { Id = anchor.SessionId, StartedAt = anchor.StartedAtUtc }
                : null;
            // Positional arguments: the recorder does not own the connection, there is no server
            // state and no session SOP, the start time and owner come from the anchor, and cached
            // is true. The resume sequence therefore stays 0, but the phase is still seeded as a
            // flight under way.
            StartCapture(connector, false, null, null, anchor.StartedAtUtc,
                         anchor.OwnerId, importOpen, true);
            // Uploads are not started here. The flag stays set until ActivateCachedCapture runs
            // after the connector has connected.
            _cachedAnchor = anchor;
            _cachedAwaitingConnection = true;
        }   // блокировка отдаётся: журнал к тому времени уже принадлежит работающей записи
    }

    /// <summary>
    /// Коннектор подключён: кэшированная запись объявляет свои файлы и заводит
    /// отправку ровно как обычный старт.
    /// </summary>
    internal void ActivateCachedCapture()
    {
        // Clears the waiting flag, logs the debug-log and backup paths that StartCapture skipped
        // for a cached start, and then starts uploads as a normal start does.
        _cachedAwaitingConnection = false;
        if (_debugLog?.FilePath is { } log)
            Log?.Invoke(Loc.T("rec.debugLog", ("path", log)));
        if (_backup?.FilePath is { } backupPath)
            Log?.Invoke(Loc.T("rec.backup", ("path", backupPath)));
        StartUploads();
    }

    /// <summary>
    /// Заводит один захват: часы и контекст сеанса, файлы рейса (debug-лог, резервная копия,
    /// журнал восстановления с сегментом ввода или, пока сервер запись не подтвердил,
    /// неподтверждённый ввод), ручку и слушателей, затем подписку на коннектор. Ступень догонки
    /// (_staging) получает только состояние — без файлов и подписки.
    /// </summary>
    private void StartCapture(ISimConnector connector, bool ownsConnection, SessionStateDto? state,
        SopSnapshotDto? sessionSop = null, DateTime? journalStartedAtUtc = null, string? ownerId = null,
        bool importOpen = false, bool cached = false)
    {
        // Capture needs the session id set by one of the start methods; without it this throws
        // before any state is touched.
        var sessionId = _sessionId ?? throw new InvalidOperationException("No session to capture");
        _connector = connector;
        _ownsConnection = ownsConnection;
        // The start time is taken from the journal's start, then the server's start, then the
        // current time, and is always converted to UTC. Journal file names, the backup and anchors
        // are all derived from this one instant.
        _startedUtc = (journalStartedAtUtc ?? state?.StartedAt ?? DateTime.UtcNow).ToUniversalTime();
        // A resume sequence of 0 means the server holds no track batches yet, so the capture
        // counts as a fresh flight.
        _resumeSeq = state?.NextSeq ?? 0;
        // The owner id is normalised to the hyphenated "D" form of Guid. An owner that is missing
        // or not a GUID becomes null, which later forces an unconfirmed capture.
        _sessionOwnerId = Guid.TryParse(ownerId ?? state?.UserId, out var owner) ? owner.ToString("D") : null;
        _captureBelongsToInterruptedImport = importOpen;
        // The lock guards the state that frame handlers read and write concurrently.
        lock (_lock)
        {
            _sessionViolations = [.. state?.Violations ?? []];
            _runwaysIcao = state?.ArrivalIcao;
            // ResumedAfterFlight is set only when the server already has batches and the state
            // shows the flight was flown.
            ResumedAfterFlight = _resumeSeq > 0 && SessionAlreadyFlew(state);
            // A cached start has no server state, but is by its nature a flight already under way.
            _seedPhaseOnResume = _resumeSeq > 0 || cached;
            _seedAfterFlight = ResumedAfterFlight;
            // Example: NextSeq 3 with FlownSec 1200 starts the sim clock at 1200 and marks it
            // seeded. With NextSeq 0 the clock is not seeded, whatever FlownSec says.
            if (_resumeSeq > 0 && state?.FlownSec is { } flown && flown > 0)
            {
                _simClock.Seed(flown);
                _simClockSeeded = true;
            }
            // Touchdown corrections are switched on by the connector's simulator key, so each one
            // applies only to its matching key.
            _landing.CorrectXPlaneVsLag = connector.SimKey == "XPLANE";
            _landing.ValidateMsfsTouchdownLoad = connector.SimKey == "MSFS";
            _landing.Log = TouchdownLog;
            _landing.TouchdownCaptured = TouchdownRecord;
            _rules.Runway = _runway;
            _rules.Teleport = _teleport;
            _rules.Trace = _trace;
            // This first context carries only the arrival and departure data, with zero seconds
            // and all flags false. OpenRecoveryJournal builds a full context later for the
            // confirmed journal.
            ApplyRecoveryContext(new LandingInputSegments.SessionContext(state?.ArrivalElevationFt,
                state?.DepartureIcao, state?.ArrivalLat, state?.ArrivalLon, state?.PlannedCruiseAltFt, 0, false, false));
            _fuel.Seed(state);
            var sop = sessionSop ?? state?.SopSnapshot;
            // SOP capture runs only when CanCaptureSop accepts the state and snapshot. The
            // snapshot is frozen, and the sampler counts on from the server's sample count.
            _sopEnabled = CanCaptureSop(state, sop);
            _sopSnapshot = _sopEnabled ? sop!.Freeze() : null;
            _sopSampler = new SopSampler(state?.SopSamplesCount ?? 0);
            // The live evaluator is told whether this is a resume, so an existing server
            // assessment is carried on rather than restarted.
            _sopLive = _sopEnabled ? new SopLiveEvaluator(_sopSnapshot!, state?.SopAssessment, _resumeSeq > 0) : null;
            if (_sopLive != null) _sopLive.Departure = _rules.DepartureRunway;
        }
        // These subscriptions are made for staging captures too. Only files and connector
        // subscriptions are skipped for them.
        _teleport.Jumped += OnTeleport;
        _teleport.Moved += OnMoved;
        _phase.Changed += OnPhaseChanged;
        // Before any file of this flight exists: the clock's fresh-start rule looks for them.
        AlignRecordingClock(state);
        // A staging capture stops here with its state loaded, and creates no files and no
        // connector subscriptions.
        if (_staging) return;

        _debugLog = new DebugFlightLog("main");
        _backup = new FlightBackup(sessionId, _startedUtc);
        var journalPath = Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(sessionId, _startedUtc));
        // A cached start, a missing server start time or an owner that could not be parsed sends
        // input to an unconfirmed capture. Only a fully identified session opens the confirmed
        // journal.
        if (cached || state?.StartedAt is null || _sessionOwnerId is null)
            StartUnconfirmedCapture(journalPath, connector.SimKey);
        else
            OpenRecoveryJournal(journalPath, state, connector.SimKey);
        ConfigureLiveCallbacks(_backup);
        // A test factory takes precedence. Otherwise a device stick is created only when the axes
        // file is enabled and the WinMM axis source starts.
        var device = DeviceFactoryForTest?.Invoke(ControlsLog)
            ?? (DeviceAxesFile.Load() is { Enabled: true } axes && WinMmDeviceAxes.Start() is { } source
                ? new DeviceStick(source, axes, ControlsLog, ControlsWarn, false)
                : null);
        if (device != null) SetDevice(device);

        // Connector handlers are attached last, after the backup, the journal and the live
        // callbacks exist, so the first frame already has somewhere to go.
        connector.FrameReceived += OnFrame;
        connector.BurstFrameReceived += OnBurst;
        connector.ControlsReceived += OnControls;
        connector.RunFrameReceived += OnRun;
        connector.CrashDetected += OnCrash;

        // Resumed captures note the local resume time. The minutes and points message is logged
        // only when server state exists.
        if (_seedPhaseOnResume)
        {
            ResumedAt = DateTime.UtcNow;
            if (state != null) Log?.Invoke(Loc.T("rec.resumed", ("minutes", FlownMinutes), ("points", state.PointsCount)));
        }
        if (RecoveryIdentityUnconfirmed) Log?.Invoke(Loc.T("rec.identityPending"));
        // A cached start announces its files once the connector is up (ActivateCachedCapture).
        if (cached) return;
        if (_debugLog.FilePath is { } log) Log?.Invoke(Loc.T("rec.debugLog", ("path", log)));
        if (_backup.FilePath is { } backupPath) Log?.Invoke(Loc.T("rec.backup", ("path", backupPath)));
    }

    /// <summary>
    /// Confirmed start: the attempt's journal is opened (or created), bound to this flight and
    /// cut to what the server still lacks; a resume marks its restart gap. Anything that does not
    /// fit starts the recording without a journal.
    /// </summary>
    private void OpenRecoveryJournal(string journalPath, SessionStateDto state, string simulator)
    {
        // Any IO, data, access or JSON failure in this method lands in the catch below and the
        // flight records without a journal. Other exceptions propagate to the start.
        var sessionId = _sessionId!;
        RecoveryJournal? journal = null;
        try
        {
            // An existing file may carry another recording's values, so the opened journal's
            // session, server, free flag and owner are checked against this recording.
            journal = RecoveryJournal.Open(journalPath, sessionId, _api.BaseUrl, _isFree, _resumeSeq, _sessionOwnerId);
            if (journal.SessionId != sessionId || journal.BaseUrl != _api.BaseUrl || journal.IsFree != _isFree
                || journal.OwnerId != _sessionOwnerId)
                throw new InvalidDataException("Recovery journal belongs to another recording");
            journal.BindFlightIdentity(_startedUtc, _bookingId, simulator);
            // UndeliveredAtStart returns null when the journal's numbering cannot be reconciled
            // with the server's NextSeq, and that is treated as a mismatch.
            var (points, events, sop) = UndeliveredAtStart(journal, _resumeSeq)
                ?? throw new InvalidDataException("Recovery journal does not match the server's track");
            // Capture is marked as begun only after identity binding and the sequence check have
            // succeeded.
            journal.BeginCapture();
            // The full context adds the sim clock seconds, block-off, whether the clock can be
            // trusted (a fresh flight or a seeded clock), the resume sequence, fuel and SOP state.
            var context = new LandingInputSegments.SessionContext(state.ArrivalElevationFt, state.DepartureIcao,
                state.ArrivalLat, state.ArrivalLon, state.PlannedCruiseAltFt, _simClock.Seconds, _blockOff,
                _resumeSeq == 0 || _simClockSeeded, _resumeSeq, state.FuelStartKg, _sopSnapshot, _sopEnabled,
                state.SopSamplesCount, state.SopAssessment, state.FuelEndKg, ResumedAfterFlight);
            var inputs = LandingInputSegments.Open(journalPath, sessionId, _startedUtc, simulator, context);
            // An earlier segment or a server already holding track means the evidence has a hole
            // where the tracker was not running.
            if (inputs.HasGap || _resumeSeq > 0)
            {
                // The gap starts at the journal's last observed second and is stamped with the
                // time it was seen, so the interval where no tracker ran is recorded.
                journal.AddGap(new RecoveryGapIntervalDto
                {
                    Id = Guid.NewGuid(), Reason = "restart", FromSec = journal.LastObservedSec,
                    ObservedAtSec = GapObservedAt(journal.LastObservedSec, _startedUtc),
                });
                RecoveryEvidenceGap = true;
            }
            inputs.Writer.FailedChanged += OnRecoveryInputFailed;
            lock (_lock)
            {
                // The undelivered points, events and SOP samples are put back into the queues the
                // uploader drains, so they are sent again before new data.
                _sampler.Requeue(points);
                _detector.Requeue(events);
                if (_sopEnabled) _sopSampler.Requeue(sop);
                _recovery = journal;
                _recoveryWriter = new RecoveryJournalWriter(journal, RecoveryWriteFailed);
                _recoveryInputs = inputs;
                _recordInputs = true;
            }
            // The anchor is saved only after the journal is owned and wired, so a cached start
            // never finds an anchor for a journal this recorder did not claim.
            SaveConfirmedAnchor(_startedUtc, simulator);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                                       or System.Text.Json.JsonException)
        {
            // The journal may or may not have been opened when the failure happened;
            // SkipJournalAtStart handles both cases.
            SkipJournalAtStart(journal, ex);
        }
    }

    /// <summary>
    /// Unconfirmed start: sim input goes to a capture of its own, named in the attempt's journal
    /// when there is one, until a catch-up proves the recording against the server.
    /// </summary>
    private void StartUnconfirmedCapture(string journalPath, string simulator)
    {
        // A random file name keeps each unconfirmed capture separate from any other capture in the
        // same directory.
        var name = "unconfirmed-" + Guid.NewGuid().ToString("N") + ".jsonl";
        var path = Path.Combine(FlightBackup.Dir, name);
        var writer = new LandingInputWriter(path, 4096, 64, UnconfirmedBeforeWriteForTest);
        writer.FailedChanged += OnRecoveryInputFailed;
        // The header is the file's first record, with no previous file.
        writer.TryAppend(UnconfirmedHeader(simulator, null));
        lock (_lock)
        {
            // These fields are set together under the lock, because frame handlers check
            // _unconfirmedInputs and _recordInputs.
            RecoveryIdentityUnconfirmed = true;
            _unconfirmedStartAnchor = _startedUtc;
            _unconfirmedSimulator = simulator;
            UnconfirmedInputPath = path;
            _unconfirmedInputs = writer;
            _recordInputs = true;
        }
        try
        {
            // If the attempt's journal exists and is still live, this capture id and file name are
            // registered as pending in it. A missing journal simply leaves the capture
            // unregistered.
            if (!File.Exists(journalPath)) return;
            var (session, url, free, seq, owner) = RecoveryJournal.ReadHeader(journalPath);
            using var journal = RecoveryJournal.Open(journalPath, session, url, free, seq, owner);
            if (journal.Identity is not null && journal.CaptureActive && !journal.Terminal && journal.Completion is null)
                journal.RegisterPendingCapture(_captureId, name);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A journal that cannot be read only gets logged; the unconfirmed capture keeps
            // running.
            CrashLog.Write("RecoveryJournal", ex);
        }
    }

    /// <summary>The first record of every unconfirmed capture file: whose recording it is and,
    /// after a rotation, the file before it.</summary>
    private object UnconfirmedHeader(string simulator, string? previous) => new
    {
        unconfirmed = new
        {
            formatVersion = LandingInputSegments.InputFormatVersion,
            rulesBehavior = LandingInputSegments.RulesBehaviorVersion,
            expectedStart = _startedUtc,
            ownerId = _sessionOwnerId,
            captureId = _captureId,
            isFree = _isFree,
            bookingId = _bookingId,
            sessionId = _sessionId,
            baseUrl = _api.BaseUrl,
            simulator,
            previous,
        },
    };

    /// <summary>
    /// Кэшированная запись прерванного импорта, так и не получившая данных: захват
    /// останавливается, а её пустой ввод забывается в журнале и удаляется с диска.
    /// </summary>
    internal async Task ForgetEmptyCachedCaptureAsync(CancellationToken ct)
    {
        // Runs only for a cached capture of an interrupted import that still has its unconfirmed
        // writer, path, session and start. Anything else returns without action.
        if (!_captureBelongsToInterruptedImport || _unconfirmedInputs is not { } writer ||
            UnconfirmedInputPath is not { } path || _sessionId is not { } sessionId ||
            _unconfirmedStartAnchor is not { } started) return;
        // The exchange lets only the first caller run the cleanup; later and concurrent calls
        // return at once.
        if (System.Threading.Interlocked.Exchange(ref _emptyCaptureCleanupStarted, 1) != 0)
            return;
        // Capture is stopped before the writer is detached, so no new input is queued to a file
        // that is about to be deleted.
        StopCapture();
        _unconfirmedInputs = null;
        await ForgetEmptyCachedCaptureCoreAsync(writer, path, sessionId, started, ct);
    }

    private async Task ForgetEmptyCachedCaptureCoreAsync(
        LandingInputWriter writer, string path, string sessionId, DateTime started, CancellationToken ct)
    {
        // The writer is closed first. If closing failed, an IOException is thrown before the
        // journal is touched, so the file is neither forgotten nor deleted.
        await writer.DisposeAsync();
        if (writer.Failed) throw new IOException("Cached capture could not be closed");
        // Under the session lock the journal is reopened from its own header, the pending capture
        // is forgotten by id and file name, and only then is the file deleted.
        using var ownership = await RecoveryService.LockSessionAsync(_api.BaseUrl, sessionId, ct);
        var (session, url, free, seq, owner) = RecoveryJournal.ReadHeader(
            Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(sessionId, started)));
        using var journal = RecoveryJournal.Open(
            Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(sessionId, started)),
            session, url, free, seq, owner);
        journal.ForgetEmptyPendingCapture(_pump._captureId, Path.GetFileName(path));
        RecoveryCleanup.DeleteForgottenCapture(path);
    }

    /// <summary>
    /// Прежде чем сеанс объявляется активным: если журнал держит недоставленную выдачу,
    /// она подаётся. Принятая выдача или завершённый сеанс останавливают старт,
    /// неясный исход — тоже.
    /// </summary>
    private async Task<SessionStateDto?> DeliverHeldSubmissionAsync(
        string sessionId, SessionStateDto? state, long sessionAuthenticationGeneration,
        CancellationToken ct)
    {
        // Delivery runs only when the adopted state has a start time and that attempt's journal
        // holds an undelivered submission.
        if (state?.StartedAt is DateTime owned &&
            RecoveryService.HoldsUndeliveredSubmission(
                Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(sessionId, owned))))
        {
            var delivery = await RecoveryService.DeliverHeldAsync(
                _api, Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(sessionId, owned)),
                ct, undelivered: Undelivered);
            if (_api.AuthenticationGeneration != sessionAuthenticationGeneration)
                throw new InvalidOperationException("Account changed while delivering the journaled submission");
            // The note uses at most eight characters of the session id, plus the reason when there
            // is one.
            CrashLog.Note($"подача из журнала {sessionId[..Math.Min(8, sessionId.Length)]} " +
                          $"при старте записи: {delivery.Status}" +
                          (delivery.Why != null ? " — " + delivery.Why : ""));
            // A pending outcome and a filed outcome both stop the start with their own exceptions.
            // Any other outcome re-reads the server state before capture begins.
            if (delivery.Status == RecoveryService.DeliveryStatus.Pending)
                throw new SubmissionPendingException(delivery.Why);
            if (delivery.Status == RecoveryService.DeliveryStatus.Filed)
                throw new FlightFiledAtStartException(delivery.Pirep);
            state = await AdoptSessionAsync(sessionId, ct);   // состояние после доставки
        }
        // A session the server already reports as COMPLETED is treated as filed, with no report
        // attached.
        if (state?.Status == "COMPLETED")
            throw new FlightFiledAtStartException(null);
        return state;
    }

    /// <summary>
    /// Состояние сеанса для захвата. Ошибка или недоступность сервера — не отказ, а
    /// отсутствие состояния (null): захват стартует без состояния сервера.
    /// </summary>
    private async Task<SessionStateDto?> AdoptSessionAsync(string sessionId, CancellationToken ct)
    {
        try
        {
            // Cancellation is rethrown only when it comes from this start's own token. Any other
            // exception, including a cancellation not caused by ct, is logged and turns into null
            // state.
            return await _api.GetSessionStateAsync(sessionId, ct);
        }
        // Токен захвата отменён закрытием окна — это отказ старта, не сетевая деградация.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Log?.Invoke(Loc.T("rec.resumeStateFailed", ("message", ex.Message)));
            return null;   // захват стартует без состояния сервера
        }
    }

    /// <summary>Старт без журнала: пишется не вырез, а весь полёт с самого начала.</summary>
    private void SkipJournalAtStart(RecoveryJournal? broken, Exception reason,
        (List<double[]> Points, List<TrackEventDto> Events, List<double?[]> Sop)? unsent = null)
    {
        // The cause is wrapped so the log records that the journal was skipped at start.
        CrashLog.Write("RecoveryJournal", new IOException("Recovery journal skipped at start: " + reason.Message, reason));
        if (broken != null)
        {
            // A journal without a completion is discarded. A failure to discard is only logged,
            // and the journal is disposed in every case.
            if (broken.Completion == null)
            {
                try
                {
                    broken.Discard();
                }
                catch (Exception cleanup) { CrashLog.Write("RecoveryJournal", cleanup); }
            }
            broken.Dispose();
        }
        // Input recording and the evidence gap are turned off, because without a journal the whole
        // flight is sent from the start.
        _journalAbandoned = true;
        _recordInputs = false;
        RecoveryEvidenceGap = false;
        // The drains remove anything already requeued from the journal. Unsent data is then
        // requeued only when the caller passes it.
        _sampler.Drain();
        _detector.Drain();
        _sopSampler.Drain();
        if (unsent is var (points, events, sop))
        {
            _sampler.Requeue(points);
            _detector.Requeue(events);
            if (_sopEnabled) _sopSampler.Requeue(sop);
        }
        // The reason code tells an open failure (no journal object) apart from a journal that
        // opened but did not match.
        ReportRecoveryFallback("start", broken == null ? "journal_open_failed" : "start_mismatch", reason);
    }

    /// <summary>
    /// Неотправленное из журнала при старте. Если сервер на одну копию впереди журнала,
    /// подготовленная копия им уже принята и из неотправленного вырезается; иное
    /// расхождение — null.
    /// </summary>
    internal static (List<double[]> Points, List<TrackEventDto> Events, List<double?[]> Sop)? UndeliveredAtStart(
        RecoveryJournal journal, int serverSeq)
    {
        // Example: with journal NextSeq 5 and server 5 all pending data is returned. With server 6
        // and a prepared batch of 100 points, 100 points are cut from the front of 120 pending,
        // leaving 20. Server 4, or 6 without a prepared batch, gives null.
        if (journal.Terminal || journal.ImportOpen) return null;
        var unsent = journal.Pending();
        if (serverSeq == journal.NextSeq) return unsent;
        if (serverSeq != journal.NextSeq + 1 || journal.Prepared is not { } candidate) return null;
        unsent.Points.RemoveRange(0, Math.Min(candidate.Points.Count, unsent.Points.Count));
        unsent.Events.RemoveRange(0, Math.Min(candidate.Events.Count, unsent.Events.Count));
        unsent.Sop.RemoveRange(0, Math.Min(candidate.Sop?.Samples.Count ?? 0, unsent.Sop.Count));
        return unsent;
    }

    /// <summary>Первый отказ в каждом месте с причиной; повторы не рапортуются.</summary>
    private void ReportRecoveryFallback(string where, string reason,
                                               Exception? cause = null)
    {
        lock (_lock)
        {
            // The key is place plus reason. A key that is already in the set is dropped, so the
            // detector gets each fallback only once.
            if (!_fallbackReported.Add(where + ":" + reason)) return;
            _detector.ForceRecoveryFallback(Elapsed, where, reason, TrackerVersion.CurrentString,
                                            cause is null ? null : RecoveryFallbackDetail.Describe(cause));
        }
    }

    /// <summary>
    /// Отказ от восстановления записи с неподтверждённой идентичностью: журнал
    /// покидается, ввод закрывается, отправка берёт номер батча у сервера.
    /// </summary>
    internal bool AbandonUnconfirmedRecovery(string reason, string? code = null)
    {
        // Returns false for staging, for a recording whose identity is already confirmed, or when
        // the pump is retired. Otherwise it leaves the unconfirmed capture and reports true.
        if (_staging) return false;
        LandingInputWriter? writer;
        lock (_lock)
        {
            if (!RecoveryIdentityUnconfirmed || _retiredPump) return false;
            writer = _unconfirmedInputs;
            _unconfirmedInputs = null;
            _recordInputs = false;
            _journalAbandoned = true;
            _recoveryFailed = false;
            _recoveryFailCause = null;
            RecoveryEvidenceGap = false;
            // Once the journal is left, batch numbering has to come from the server, so the
            // uploader is told to fetch it.
            _needsServerSeq = true;
            _uploader?.RequireServerSeq(FetchServerNextSeqAsync);
            RecoveryIdentityUnconfirmed = false;
        }
        if (code != null) ReportRecoveryFallback("unconfirmed", code);
        CrashLog.Write("RecoveryJournal", new IOException(
            "Recovery abandoned for an unconfirmed recording: " + reason));
        // The writer is unhooked and then disposed without awaiting. The result of that task is
        // ignored.
        if (writer != null)
        {
            writer.FailedChanged -= OnRecoveryInputFailed;
            _ = writer.DisposeAsync().AsTask();
        }
        Log?.Invoke(Loc.T("track.journalAbandoned"));
        // Handler exceptions are swallowed so that abandoning still returns true.
        try { RecoveryStatusChanged?.Invoke(); } catch { }
        return true;
    }

    /// <summary>Следующий номер батча по серверу; null, если сеанса нет или сервер вернул другой.</summary>
    private async Task<int?> FetchServerNextSeqAsync(CancellationToken ct)
    {
        if (_sessionId is not { } sessionId) return null;
        var state = await _api.GetSessionStateAsync(sessionId, ct);
        // An answer for another session id gives null instead of its sequence.
        return state.Id == sessionId ? state.NextSeq : null;
    }

    /// <summary>
    /// Перецепка захвата на новый коннектор симулятора без остановки записи: пилот перезапустил
    /// симулятор посреди полёта. Подписки снимаются со старого коннектора и ставятся на новый
    /// под тем же замком.
    /// </summary>
    internal bool ReattachConnector(ISimConnector next)
    {
        var pump = _pump;
        lock (_lock)
        {
            // Reattaching needs a live, non-staging capture on a connection the recorder does not
            // own, with the same simulator key as the new connector.
            if (_captureStopped || _staging || _ownsConnection || _connector is not { } current ||
                current.SimKey != next.SimKey)
                return false;
            if (!ReferenceEquals(current, next))
            {
                // Handlers are removed from the connector the pump actually subscribed to, which
                // can differ from _connector, before they are attached to the new one.
                var subscribedConnector = pump._connector ?? current;
                subscribedConnector.FrameReceived -= pump.OnFrame;
                subscribedConnector.BurstFrameReceived -= pump.OnBurst;
                subscribedConnector.ControlsReceived -= pump.OnControls;
                subscribedConnector.RunFrameReceived -= pump.OnRun;
                subscribedConnector.CrashDetected -= pump.OnCrash;
                next.FrameReceived += pump.OnFrame;
                next.BurstFrameReceived += pump.OnBurst;
                next.ControlsReceived += pump.OnControls;
                next.RunFrameReceived += pump.OnRun;
                next.CrashDetected += pump.OnCrash;
                pump._connector = next;
                _connector = next;
            }
            // The trace entry is written even when the same connector instance is passed again.
            _trace.Add(Elapsed, "sim", "сим переподключился новым коннектором — запись та же, подписка перецеплена");
        }
        return true;
    }

    /// <summary>
    /// Выдача уже подана: запись передаётся подписчику. Без подписчика — прежнее
    /// локальное закрытие.
    /// </summary>
    private void StopForHeldSubmission(Exception outcome)
    {
        // Moving the next catch-up time to the maximum date keeps catch-up from running again
        // after the submission.
        _nextCatchupUtc = DateTime.MaxValue;
        if (HeldSubmissionStopped is { } stopped)
            stopped(this, outcome);
        else
            StopCapture();
    }

    /// <summary>
    /// Отказ от восстановления: кэшированная запись забывает свой анкер и уступает
    /// подписчику; иначе восстановление покидается на месте.
    /// </summary>
    private void GiveUpRecovery(string code, string reason)
    {
        // Only a cached recording with a yield subscriber yields. Its fallback is queued for
        // StartUploads to report, and the anchor is forgotten with the API's anchor key.
        if (_cachedAnchor is { } anchor && YieldRecording is { } yield)
        {
            CarriedFallbacks.Enqueue(("unconfirmed", code));
            CrashLog.Write("RecoveryJournal", new IOException("Cached recording yields: " + reason));
            try
            {
                _api.WithRecoveryAnchorKey<int>(key =>
                {
                    new RecoveryAnchorStore(Path.GetFullPath(Path.Combine(FlightBackup.Dir, "anchors")))
                        .Forget(anchor, key);
                    return 0;
                });
            }
            catch (Exception ex) { CrashLog.Write("RecoveryAnchor", ex); }
            _cachedAnchor = null;
            yield(this, reason);
        }
        else AbandonUnconfirmedRecovery(reason, code);
    }

    /// <summary>
    /// Connects the sampler, SOP sampler and detector outputs to the backup and recovery listeners.
    /// </summary>
    private void ConfigureLiveCallbacks(FlightBackup backup)
    {
        var callbacks = MakeLiveCallbacks(backup);
        _sampler.Saved = callbacks.Point;
        _sopSampler.Saved = callbacks.Sop;
        _detector.Emitted = callbacks.Event;
    }

    /// <summary>Слушатели записи: резервная копия, журнал восстановления и неподтверждённый ввод.</summary>
    private (Action<double[]> Point, Action<double?[]> Sop, Action<TrackEventDto> Event) MakeLiveCallbacks(FlightBackup backup)
    {
        // Each sample always goes to the backup. It goes to the journal writer unless recovery has
        // failed, and to the unconfirmed input while that writer exists. The fields are read on
        // every call, so abandoning recovery takes effect at once.
        void point(double[] p)
        {
            backup.Point(p);
            if (!_recoveryFailed) _recoveryWriter?.TryPoint(p);
            if (_unconfirmedInputs != null) QueueRecoveryInput(new LandingInputRecord.Point(p), false);
        }
        void sop(double?[] p)
        {
            backup.SopPoint(p);
            if (!_recoveryFailed) _recoveryWriter?.TrySop(p);
            if (_unconfirmedInputs != null) QueueRecoveryInput(new LandingInputRecord.Sop(p), false);
        }
        void evt(TrackEventDto e)
        {
            backup.Event(e);
            if (!_recoveryFailed) _recoveryWriter?.TryEvent(e);
            if (_unconfirmedInputs != null) QueueRecoveryInput(new LandingInputRecord.Event(e), false);
        }
        return (point, sop, evt);
    }

    private void StartUploads()
    {
        // The uploader drains and requeues the track through this recorder, so data it cannot send
        // goes back into the same queues.
        _uploader = new TrackUploader(_api,
            DrainTrack,
            RequeueTrack);
        _uploader.StatusChanged += () => RecoveryStatusChanged?.Invoke();
        _uploader.Trace = msg => _trace.Add(Elapsed, "track", msg);
        _uploader.Journal = _recovery;
        // While identity is unconfirmed the uploader gets no recovery start time.
        _uploader.RecoveryStartedAt = RecoveryIdentityUnconfirmed ? null : _startedUtc;
        _uploader.JournalBarrier = _recoveryWriter is { } recoveryWriter
            ? recoveryWriter.BarrierAsync : null;
        // An unconfirmed identity counts as a failed journal for the uploader.
        _uploader.JournalFailed = () => _recoveryFailed || RecoveryIdentityUnconfirmed;
        if (_needsServerSeq) _uploader.RequireServerSeq(FetchServerNextSeqAsync);
        _uploader.JournalWriteFailed = (ex) =>
        {
            // The first failure cause is kept; later write failures do not overwrite it.
            _recoveryFailCause ??= "storage_failed";
            _recoveryFailed = true;
            CrashLog.Write("RecoveryJournal", ex);
            RecoveryStatusChanged?.Invoke();
        };
        _uploader.AbandonJournal = AbandonRecoveryJournal;
        // Rejected batches are saved to disk every time, but the fallback is reported only for the
        // first rejection.
        _uploader.Rejected = (held, first) =>
        {
            SaveHeldRejection(held);
            if (first) ReportRecoveryFallback("track", "rejected_batch");
            RecoveryStatusChanged?.Invoke();
        };
        // A rejection held from an earlier run is seeded into the new uploader.
        if (LoadHeldRejection() is { } heldOnDisk) _uploader.SeedHeld(heldOnDisk);
        if (_sopEnabled)
        {
            _uploader.DrainSop = () => { lock (_lock) return _sopSampler.Drain(); };
            _uploader.RequeueSop = samples => { lock (_lock) _sopSampler.Requeue(samples); };
        }
        _uploader.Log += s => Log?.Invoke(s);
        // Fallbacks carried over from a yielding cached recording are reported now, into this
        // recorder's detector.
        while (CarriedFallbacks.TryDequeue(out var carried))
            ReportRecoveryFallback(carried.Where, carried.Reason);
        // Batch numbering continues from the journal's next sequence, or from the server's resume
        // sequence when there is no journal.
        _uploader.Start(_sessionId!, _recovery?.NextSeq ?? _resumeSeq);
        _active = true;
        _telemetry.Start();
    }

    /// <summary>
    /// Постоянный отказ журнала восстановления: журнал покидается, дальше полёт
    /// отправляется без него. Писатель и ввод закрываются, журнал сбрасывается в фоне.
    /// </summary>
    private bool AbandonRecoveryJournal(Exception reason)
    {
        // Only a confirmed, non-staging recording that still holds a journal can abandon it; any
        // other case returns false.
        if (_staging || RecoveryIdentityUnconfirmed || _recovery is not { } journal) return false;
        RecoveryJournalWriter? writer;
        LandingInputSegments? inputs;
        lock (_lock)
        {
            writer = _recoveryWriter;
            _recoveryWriter = null;
            inputs = _recoveryInputs;
            _recoveryInputs = null;
            _recovery = null;
            _recordInputs = false;
            _journalAbandoned = true;
            string code;
            // A prefix-incomplete message gives the prefix_mismatch code. Any other reason uses
            // the stored failure cause, or storage_failed when none is stored.
            if (!reason.Message.StartsWith("Recovery journal prefix is incomplete", StringComparison.Ordinal))
                code = _recoveryFailCause ?? "storage_failed";
            else code = "prefix_mismatch";
            _recoveryFailed = false;
            _recoveryFailCause = null;
            RecoveryEvidenceGap = false;
            ReportRecoveryFallback("journal", code, reason);
        }
        CrashLog.Write("RecoveryJournal", reason);
        // Closing runs in the background in order: writer, then inputs, then discard. The journal
        // is disposed even if an earlier step throws.
        _ = Task.Run(async () =>
        {
            try
            {
                if (writer != null) await writer.CloseAsync();
                if (inputs != null) await inputs.CloseAsync();
                journal.Discard();
            }
            catch (Exception ex) { CrashLog.Write("RecoveryJournal", ex); }
            finally { journal.Dispose(); }
        });
        try { RecoveryStatusChanged?.Invoke(); } catch { }
        return true;
    }

    /// <summary>
    /// Отказ от журнала перед подачей: через отправку, если она запущена, иначе напрямую.
    /// </summary>
    private async Task AbandonJournalForSubmitAsync(Exception reason, CancellationToken ct)
    {
        // When uploads are running, the uploader performs the abandonment; otherwise the journal
        // is dropped directly.
        if (_uploader is { } uploader)
            await uploader.AbandonJournalAsync(reason, ct);
        else AbandonRecoveryJournal(reason);
    }

    /// <summary>
    /// Запись без журнала, чей трек отклонён сервером: отправка держит отклонённые
    /// точки или не доставила их из-за постоянной ошибки.
    /// </summary>
    internal bool LegacyTrackRejected =>
        _recovery == null && _uploader is { Disabled: false, RejectedLossApproved: false } uploader &&
        (uploader.HoldsRejected ||
         (uploader.Undelivered && uploader.LastError is { } error && !ApiFailure.IsTransient(error)));
}

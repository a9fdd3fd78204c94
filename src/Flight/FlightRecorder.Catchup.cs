/*
 * Brings a recording whose session identity the server had not yet confirmed into a confirmed
 * recovery import. Under a session lock it either delivers a submission held in the journal and
 * stops, or it rotates the unconfirmed capture at a router boundary, validates the closed files,
 * and opens or resumes an import in the recovery journal. A stage recorder restores prior state
 * and replays earlier registered captures and the closed file into a fresh canonical segment,
 * while its sampler, detector and SOP outputs are imported under a manifest. The router then
 * publishes the stage as routing owner, the replace callback hands it control, and journal
 * activation is approved only if the account generation is unchanged. RetryRecoveryAsync starts a
 * catch-up only when no other one is running.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using ValdaTec.Api;
using ValdaTec.Sim;
using System.Text.Json;
using ValdaTec.Localization;

namespace ValdaTec.Flight;

public sealed partial class FlightRecorder : IDisposable
{
    /// <summary>
    /// Two outcomes: a held submission ends the recording through StopForHeldSubmission, or the
    /// stage takes over from this recorder. Failures before publishing tear the stage down;
    /// failures after it leave the stage in place and only turn down the activation decision.
    /// </summary>
    private async Task CatchupUnconfirmedAsync(CancellationToken ct)
    {
        // The field is read once so that the null check and every later use see the same session
        // id.
        var sessionId = _sessionId;
        // Without a replace callback there is nothing to hand the caught-up stage to, so the
        // method does nothing.
        if (ReplaceRecorder is null || sessionId is null || _connector is null || _backup is null) return;
        // The lock is keyed by base URL and session and is held by the using until the method
        // returns, so publish and activation also run under it.
        using var sessionLock = await RecoveryService.LockSessionAsync(_api.BaseUrl, sessionId, ct);
        if (_unconfirmedStartAnchor is { } anchor)
        {
            var anchorJournal = Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(sessionId, anchor));
            // A discarded journal ends recovery before any delivery or catch-up is tried.
            if (JournalDiscarded(anchorJournal)) { GiveUpRecovery("journal_discarded", "recovery journal was discarded"); return; }
        }
        if (_unconfirmedStartAnchor is { } startAnchor)
        {
            var heldPath = Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(sessionId, startAnchor));
            // A journal holding an undelivered submission means the flight was already filed, so
            // that submission is delivered instead of catching up.
            if (RecoveryService.HoldsUndeliveredSubmission(heldPath))
            {
                var held = await RecoveryService.DeliverHeldAsync(_api, heldPath, ct, undelivered: Undelivered);
                CrashLog.Note($"подача из журнала {sessionId[..Math.Min(8, sessionId.Length)]} при догонке: {held.Status}" + (held.Why is null ? "" : " — " + held.Why));
                // Filed carries the returned PIREP; Pending carries the reason; any other status
                // still ends as filed at start, with a null PIREP.
                Exception ended = held.Status switch
                {
                    RecoveryService.DeliveryStatus.Filed => new FlightFiledAtStartException(held.Pirep),
                    RecoveryService.DeliveryStatus.Pending => new SubmissionPendingException(held.Why),
                    _ => new FlightFiledAtStartException(null)
                };
                StopForHeldSubmission(ended);
                return;
            }
        }
        // After this call the capture writes to a new tail file; boundary.ClosedPath names the
        // file that was closed and proven in that tail.
        var boundary = await BeginUnconfirmedCatchupAsync(ct);
        // The manifest below reads chain[0], so the validated chain must have at least one
        // segment.
        var chain = await UnconfirmedArchive.ValidateChainAsync(_api, boundary.ClosedPath, ct);
        // The manifest is the uppercase hex SHA-256 of "digest:session:ticks". For a first segment
        // digest D, session S and a UTC start of T ticks, the hashed text is "D:S:T".
        var manifest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{chain[0].Digest}:{sessionId}:{boundary.State.StartedAt!.Value.ToUniversalTime().Ticks}")));
        // manifest may be replaced by an interrupted or pending import's manifest; nextManifest
        // keeps the chain-derived value for when the loop reaches this pump's own capture.
        var nextManifest = manifest;
        var journalPath = Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(sessionId, boundary.State.StartedAt!.Value));
        RecoveryJournal? journal = null;
        LandingInputSegments? canonical = null;
        FlightRecorder? stage = null;
        RecoveryImportEvidence? interruptedEvidence = null;
        IDisposable? committedImportEvidence = null;
        // Set when the segment before an interrupted import already has an activated checkpoint,
        // so the baseline restart gap is not recorded twice.
        var baselineGapAlreadyRecorded = false;
        // Turned true inside the router's publish callback; the outer catch tears the stage down
        // only while this is false.
        var published = false;
        try
        {
            try
            {
                journal = RecoveryJournal.Open(journalPath, sessionId, _api.BaseUrl, _isFree, boundary.State.NextSeq!.Value, _sessionOwnerId);
                // The boundary's sequence must equal the journal's, or exceed it by one when an
                // import is prepared. With journal NextSeq 10 and a prepared import, 10 and 11
                // pass; without one, only 10 passes.
                if (journal.Terminal || journal.Completion is not null || boundary.State.NextSeq < journal.NextSeq || boundary.State.NextSeq > journal.NextSeq + (journal.Prepared is null ? 0 : 1)) throw new InvalidDataException("Catch-up session sequence changed");
                // An import that is already open keeps the identity it was bound with; only a new
                // import binds start, booking and simulator here.
                if (!journal.ImportOpen) journal.BindFlightIdentity(boundary.State.StartedAt!.Value.ToUniversalTime(), _bookingId, _connector.SimKey);
                SaveConfirmedAnchor(boundary.State.StartedAt!.Value.ToUniversalTime(), _connector.SimKey);
                journal.BeginCapture();
                // The count of earlier canonical segments becomes the new segment's ordinal. With
                // 3 segments the new one must be named "<journal>.landing.00000003.jsonl".
                var previousSegments = LandingInputSegments.ReadPrevious(journalPath, sessionId, boundary.State.StartedAt!.Value, _connector.SimKey);
                var importStart = previousSegments.Count;
                var interrupted = journal.PendingImportDescriptor;
                // An import left open by an earlier run is resumed with its own descriptor rather
                // than described anew.
                if (journal.ImportOpen)
                {
                    var first = interrupted?.FirstCanonicalOrdinal ?? throw new InvalidDataException("Interrupted import lacks evidence");
                    if (first > 0)
                    {
                        // Builds the name of the segment just before the interrupted import's
                        // first one, zero-padded to eight digits. First ordinal 5 gives
                        // ".landing.00000004.jsonl".
                        var previousName = Path.GetFileName(journalPath) + ".landing." + (first - 1).ToString("D8", CultureInfo.InvariantCulture) + ".jsonl";
                        baselineGapAlreadyRecorded = journal.ActivatedCheckpoints.Any(checkpoint => checkpoint.Segment == previousName);
                    }
                    // This lock on the activated evidence is released only in the outer finally.
                    committedImportEvidence = journal.LockActivatedImportEvidence(true);
                    var previous = Path.Combine(FlightBackup.Dir, interrupted.Sources[^1].File);
                    var previousIdentity = (await UnconfirmedArchive.ValidateIdentityAsync(_api, previous, ct)).Identity;
                    // Every field of the last source file's identity must match this attempt; one
                    // mismatch rejects the whole interrupted import.
                    if (previousIdentity.OwnerId != _sessionOwnerId || previousIdentity.SessionId != sessionId || previousIdentity.ExpectedStart != boundary.State.StartedAt!.Value.ToUniversalTime() || previousIdentity.IsFree != _isFree || previousIdentity.BookingId != _bookingId || previousIdentity.Simulator != _connector.SimKey) throw new InvalidDataException("Interrupted import belongs to another attempt");
                    interruptedEvidence = RecoveryImportEvidence.Open(interrupted, FlightBackup.Dir, previousSegments, previousIdentity);
                    // The import restarts with the interrupted descriptor, so its manifest, and
                    // not the chain-derived one, numbers the re-imported items.
                    journal.RestartImport(interrupted);
                    manifest = interrupted.Manifest;
                    stage = CreateStage(_api, boundary.State, _connector, sessionId);
                    // Passing first restores the stage only up to the interrupted import's first
                    // canonical segment, so that import's inputs can be replayed on top.
                    await stage.RestorePriorForStageAsync(boundary.State, ct, first);
                }
                else
                {
                    var pending = journal.PendingCaptures.FirstOrDefault();
                    // A pending capture with another capture id was left by an earlier recorder,
                    // so its files are imported first and this pump's own capture follows in the
                    // loop below.
                    if (pending is not null && pending.CaptureId != _pump._captureId)
                    {
                        var (descriptor, opener) = await DescribePendingCaptureAsync(pending, boundary.State, importStart, ct);
                        journal.BeginImportFromPending(descriptor, pending.CaptureId);
                        interruptedEvidence = RecoveryImportEvidence.Open(descriptor, FlightBackup.Dir, previousSegments, opener);
                        manifest = descriptor.Manifest;
                    }
                    else
                    {
                        // This descriptor takes the validated chain as closed sources and the new
                        // tail from the boundary as the live import tail.
                        var descriptor = new RecoveryJournal.ImportDescriptor(manifest, chain.Select(segment => new RecoveryJournal.ImportSource(Path.GetFileName(segment.Path), segment.Digest, segment.Count, segment.Checksum)).ToArray(),
                            Path.GetFileName(UnconfirmedInputPath ?? throw new InvalidDataException("Missing live import tail")), importStart);
                        // With no pending capture the import begins fresh; when the pending
                        // capture is this pump's own, the import is tied to its capture id.
                        if (pending is null) journal.BeginImport(descriptor);
                        else journal.BeginImportFromPending(descriptor, pending.CaptureId);
                    }
                    stage = CreateStage(_api, boundary.State, _connector, sessionId);
                    await stage.RestorePriorForStageAsync(boundary.State, ct);
                }
                Guid? baselineGapId = null;
                // A stage that restored with a hole in its evidence gets a restart gap from its
                // last evidence frame time, unless the interrupted import already recorded it.
                if (stage.RecoveryEvidenceGap && !baselineGapAlreadyRecorded)
                {
                    baselineGapId = Guid.NewGuid();
                    journal.ImportGap(new RecoveryGapIntervalDto { Id = baselineGapId.Value, Reason = "restart", FromSec = stage._lastEvidenceFrameTime,
                        ObservedAtSec = GapObservedAt(stage._lastEvidenceFrameTime, boundary.State.StartedAt!.Value) });
                }
                // Session identity and settings are copied so that the stage carries the same
                // booking, owner and authentication generation as this recorder.
                stage._bookingId = _bookingId;
                stage._bookedTypeCode = _bookedTypeCode;
                stage._sessionOwnerId = _sessionOwnerId;
                stage._sessionAuthenticationGeneration = _sessionAuthenticationGeneration;
                stage.FreeSession = FreeSession;
                stage.StartedOver = StartedOver;
                // The stage keeps this recording's clock, so its own times fall on the same axis.
                stage._clockAnchorUtc = _clockAnchorUtc;
                stage._clockStamp = _clockStamp;
                stage.TimestampForTest = TimestampForTest;
                // Queues filled by the restore are emptied and refilled with the items the journal
                // still holds as pending, so those items are produced again in journal order.
                stage._sampler.Drain();
                stage._detector.Drain();
                stage._sopSampler.Drain();
                var (samples, events, sop) = journal.Pending();
                stage._sampler.Requeue(samples);
                stage._detector.Requeue(events);
                stage._sopSampler.Requeue(sop);
                // The context records the stage's restored state, including whether its sim clock
                // is seeded, for every canonical segment opened in this catch-up.
                var context = new LandingInputSegments.SessionContext(stage._rules.ArrivalElevationFt, boundary.State.DepartureIcao, boundary.State.ArrivalLat, boundary.State.ArrivalLon,
                    boundary.State.PlannedCruiseAltFt, stage._simClock.Seconds, stage._blockOff, stage._resumeSeq == 0 || stage._simClockSeeded, boundary.State.NextSeq, boundary.State.FuelStartKg,
                    stage._sopSnapshot, stage._sopEnabled, boundary.State.SopSamplesCount, boundary.State.SopAssessment, boundary.State.FuelEndKg, stage._seedAfterFlight);
                canonical = LandingInputSegments.Open(journalPath, sessionId, boundary.State.StartedAt!.Value, _connector.SimKey, context);
                var importName = Path.GetFileName(journalPath) + ".landing." + importStart.ToString("D8", CultureInfo.InvariantCulture) + ".jsonl";
                // A segment name other than the one computed from importStart means the segment
                // count changed since it was read, and the import stops.
                if (canonical.SegmentName != importName) throw new InvalidDataException("Canonical import boundary changed");
                // Every item a replayed sampler or detector yields is imported under the import's
                // manifest, numbered per generation; the callbacks read both through the closure.
                var outputOrdinal = 0L;
                var targetJournal = journal;
                // Each callback takes the next shared ordinal, so points, events and SOP feeds
                // interleave in one sequence: an event emitted between two points takes the number
                // between theirs.
                stage._sampler.Saved = point => targetJournal.ImportPoint(manifest, outputOrdinal++, point);
                stage._detector.Emitted = track => targetJournal.ImportEvent(manifest, outputOrdinal++, track);
                stage._sopSampler.Saved = feed => targetJournal.ImportSop(manifest, outputOrdinal++, feed);
                var tree = new RecoveryReplayTree(stage.ReplayStageInput, 4096);
                var canonicalWriter = canonical.Writer;
                // Replayed groups are written again into the canonical segment, as the stage
                // dispatches them, so it holds the same inputs as the captures it imports.
                stage._recoveryInputs = canonical;
                // With input recording on, each group the stage dispatches is also written to the
                // canonical segment it was given above.
                stage._recordInputs = true;
                // Markers go straight to the canonical writer, and a refused append throws,
                // because a missing break would let replay run across the gap.
                void EmitGap<T>(T marker)
                {
                    if (!canonicalWriter.TryAppend(marker!)) throw new IOException("Canonical import segment failed");
                }
                // The break marker carries the same id as the journal gap above, which links the
                // segment's break to that gap.
                if (baselineGapId is { } closedRestartGapId) EmitGap(new { recoveryBreak = new { v = 1, id = closedRestartGapId, reason = "restart" } });
                void ReplayInput(RecoveryInput input) => tree.Accept(input);
                void FlushInputGroup() => tree.Finish();
                // A device layout in the recording applies from there on: earlier inputs are
                // replayed first, and the layout is kept in the canonical segment too.
                void ReplayDevice(DeviceAxesFile? config)
                {
                    tree.Finish();
                    stage.ConfigureStageDevice(config!);
                    stage.QueueRecoveryInput(new { deviceConfig = config }, false);
                }
                double? restartFrom = null;
                var restartGapId = Guid.NewGuid();
                // Evidence from an interrupted import or a foreign pending capture is replayed
                // first, before the generation loop and the closed file.
                if (interruptedEvidence is not null)
                {
                    var lastSequence = 0L;
                    // The input callback counts sequences across the whole evidence union; device
                    // layouts go to ReplayDevice.
                    var priorReplay = new RecoveryInputReplay(input =>
                    {
                        // Within one capture the numbering only rises; a number at or below the
                        // previous one is a new recorder's, so the landing measured ahead of it
                        // is amended and a new tree starts. The first input never triggers this.
                        if (lastSequence > 0 && input.Sequence <= lastSequence)
                        {
                            tree.Finish();
                            tree = new RecoveryReplayTree(stage.ReplayStageInput, 4096);
                            // A lower number (say 12 after 40) passes true and breaks the whole
                            // state; an equal one (40 after 40) passes false and cuts only the
                            // landing.
                            stage.AmendFutureLandingForRestart(input.Sequence != lastSequence);
                        }
                        lastSequence = input.Sequence;
                        tree.Accept(input);
                    }, ReplayDevice);
                    // While this is set, a replayed go-around does not write its log message
                    // again.
                    stage._replayingInputs = true;
                    try
                    {
                        interruptedEvidence.VisitUnion(priorReplay.Visit);
                        priorReplay.Flush();
                        tree.Finish();
                    }
                    finally { stage._replayingInputs = false; }
                    // The downtime gap after this generation starts at the last evidence frame the
                    // replay reached.
                    restartFrom = stage._lastEvidenceFrameTime;
                    // Each pass closes one generation and opens the next for the first pending
                    // capture; it ends at this pump's own capture and throws when no capture is
                    // registered.
                    while (true)
                    {
                        var pending = journal.PendingCaptures.FirstOrDefault() ?? throw new InvalidDataException("Missing registered capture");
                        var isCurrent = pending.CaptureId == _pump._captureId;
                        // Durably close the just-finished generation before the downtime interval enters history.
                        stage.BreakForRecoveryGap();
                        stage.RecoveryEvidenceGap = true;
                        // The gap enters the journal only after the stage has broken its state, so
                        // nothing replayed later lands inside the closed generation.
                        journal.ImportGap(new RecoveryGapIntervalDto { Id = restartGapId, Reason = "restart", FromSec = restartFrom,
                            ObservedAtSec = GapObservedAt(restartFrom, boundary.State.StartedAt!.Value) });
                        var committed = await canonicalWriter.CommitAsync(ct);
                        // The checkpoint holds the committed count and checksum of the generation
                        // being closed.
                        var closed = new RecoveryJournal.ImportCheckpoint(canonical.SegmentName, committed.Count, committed.Checksum);
                        journal.PrepareImport(manifest, closed);
                        // A close that leaves the writer failed throws, so the next generation is
                        // not opened behind a broken one.
                        await canonical.CloseAsync().WaitAsync(ct);
                        if (canonicalWriter.Failed) throw new IOException("Unable to close reconstructed import generation");

                        // Counting the segments again gives the closed generation's successor as
                        // the next ordinal.
                        var beforeNext = LandingInputSegments.ReadPrevious(journalPath, sessionId, boundary.State.StartedAt!.Value, _connector.SimKey);
                        importStart = beforeNext.Count;
                        RecoveryJournal.ImportDescriptor nextDescriptor;
                        UnconfirmedArchive.Identity? captureOpener = null;
                        // This pump's own capture gets the chain-derived manifest and the live
                        // tail; any other capture is described from its files.
                        if (isCurrent) nextDescriptor = new(nextManifest, chain.Select(segment => new RecoveryJournal.ImportSource(Path.GetFileName(segment.Path), segment.Digest, segment.Count, segment.Checksum)).ToArray(),
                            Path.GetFileName(UnconfirmedInputPath ?? throw new InvalidDataException("Missing live import tail")), importStart);
                        else (nextDescriptor, captureOpener) = await DescribePendingCaptureAsync(pending, boundary.State, importStart, ct);
                        journal.TransitionImport(nextDescriptor, pending.CaptureId);
                        manifest = nextDescriptor.Manifest;
                        // The ordinal restarts at zero for each generation, and the callbacks pick
                        // up the new manifest and ordinal through the closure.
                        outputOrdinal = 0;
                        // The evidence is opened only for a registered capture and is disposed at
                        // the end of each pass, the final break included.
                        using var nextEvidence = isCurrent ? null : RecoveryImportEvidence.Open(nextDescriptor, FlightBackup.Dir, beforeNext, captureOpener);
                        canonical = LandingInputSegments.Open(journalPath, sessionId, boundary.State.StartedAt!.Value, _connector.SimKey, context);
                        var nextImportName = Path.GetFileName(journalPath) + ".landing." + importStart.ToString("D8", CultureInfo.InvariantCulture) + ".jsonl";
                        if (canonical.SegmentName != nextImportName) throw new InvalidDataException("Import generation boundary changed");
                        canonicalWriter = canonical.Writer;
                        stage._recoveryInputs = canonical;
                        // The new segment opens with the break marker of the gap just recorded in
                        // the journal, under the same id.
                        EmitGap(new { recoveryBreak = new { v = 1, id = restartGapId, reason = "restart" } });
                        tree = new RecoveryReplayTree(stage.ReplayStageInput, 4096);
                        // The current capture's inputs are not replayed here: its closed file is
                        // replayed after the loop.
                        if (isCurrent) break;
                        var registeredReplay = new RecoveryInputReplay(ReplayInput, ReplayDevice);
                        stage._replayingInputs = true;
                        try
                        {
                            nextEvidence!.VisitUnion(registeredReplay.Visit);
                            registeredReplay.Flush();
                            tree.Finish();
                        }
                        finally { stage._replayingInputs = false; }
                        restartFrom = stage._lastEvidenceFrameTime;
                        // Each later generation boundary gets its own gap id.
                        restartGapId = Guid.NewGuid();
                    }
                }
                // The closed file of the current capture is replayed last, as the newest inputs
                // before the live buffer.
                await UnconfirmedArchive.ReplayIntoStageAsync(_api, boundary.ClosedPath, ReplayInput, ct, ReplayDevice);
                FlushInputGroup();
                RecoveryJournal.ImportCheckpoint? checkpoint = null;
                var activeStage = stage;
                // The decision gates the queued journal activation: true approves it, false turns
                // it down. Continuations run asynchronously.
                var decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Task? activation = null;
                LandingInputWriter? closing = null;
                var replayDevice = stage._device; var liveDevice = _device;
                // When the replayed device can adopt the live source, no layout record is needed
                // at publish; otherwise the live layout is queued there.
                var adoptDevice = replayDevice is not null && liveDevice is not null && replayDevice.CanAdoptLiveSource(liveDevice);
                // The live stick carries on in the stage and the replayed one is dropped; when the
                // two ended in different layouts, the live one's layout is written down first.
                ReplayDeviceAxesSource? oldReplaySource = liveDevice is null ? null : stage._stagedDeviceSource;
                // The replayed device and its staged source are disposed only when a live device
                // replaces them.
                IDisposable? deviceToDispose = liveDevice is null ? null : replayDevice;
                stage._recovery = journal;
                stage._recoveryInputs = canonical;
                // The stage's journal writes go through this writer, whose failures reach the
                // stage's RecoveryWriteFailed.
                stage._recoveryWriter = new RecoveryJournalWriter(journal, stage.RecoveryWriteFailed, 4096);
                stage._inputRouter = _inputRouter; stage._pump = _pump;
                stage.ReplaceRecorder = ReplaceRecorder; stage.RecorderReplaced = RecorderReplaced;
                stage.ServerClosureChanged = ServerClosureChanged;
                stage.RecoveryIdentityUnconfirmed = true;
                stage._backup = _backup; stage._debugLog = _debugLog;
                // Live callbacks are built now but installed only at publish, so items produced
                // until then are still imported under the manifest.
                var callbacks = stage.MakeLiveCallbacks(_backup);
                Action<DeviceAxesSnapshot> captureDevice = stage.CaptureDeviceSnapshot;
                canonical.Writer.FailedChanged += stage.OnRecoveryInputFailed;
                // The router replays buffered inputs, runs the boundary action, dispatches to the
                // stage and then runs the publish action. A false result, a missing publish or a
                // missing activation all count as failure.
                if (!_inputRouter.FinishCatchup(ReplayInput,
                        () =>
                        {
                            FlushInputGroup();
                            // What is replayed so far becomes the generation's checkpoint; an input
                            // buffered after it reopens the import, and the next boundary sets it anew.
                            var committed = canonicalWriter.CommitAsync(ct).GetAwaiter().GetResult();
                            checkpoint = new RecoveryJournal.ImportCheckpoint(canonical.SegmentName, committed.Count, committed.Checksum);
                            journal.PrepareImport(manifest, checkpoint);
                        },
                        stage.DispatchRecoveryInput,
                        () =>
                        {
                            // Set first, so a failure from here on leaves the published stage in
                            // place instead of tearing it down.
                            published = true;
                            // The pump stops capturing for itself: its last tail is closed below.
                            lock (_lock) { closing = _unconfirmedInputs; _unconfirmedInputs = null; _recordInputs = false; }
                            (stage._sampler.Saved, stage._sopSampler.Saved, stage._detector.Emitted) = callbacks;
                            // The live device moves to the stage, and this recorder's field is
                            // cleared so that only the stage holds it.
                            if (liveDevice is not null)
                            {
                                _device = null;
                                stage._device = liveDevice;
                                stage._stagedDeviceSource = null;
                                // The live device's snapshot reads now feed the stage's
                                // CaptureDeviceSnapshot.
                                liveDevice.SnapshotRead = captureDevice;
                                if (!adoptDevice) stage.QueueRecoveryInput(new { deviceConfig = liveDevice.Configuration }, false);
                            }
                            // The stage leaves staging and becomes the router's owner, so later
                            // live inputs reach it and not this recorder.
                            stage._staging = false;
                            _routingOwner = stage;
                            // Journal writes from here queue behind the import's activation, which
                            // runs only once the decision below approves it.
                            activation = stage._recoveryWriter!.QueueActivation(manifest, checkpoint!, decision.Task);
                        }) || !published || activation is null) throw new IOException("Catch-up buffer could not be published");
                try
                {
                    // The controller takes the stage in this pump's place and retires the pump,
                    // which stays only as the connector's subscriber and the router's owner.
                    if (ReplaceRecorder?.Invoke(this, activeStage, () => { lock (_lock) _retiredPump = true; }) != true)
                        throw new InvalidOperationException("The recovery controller did not take the caught-up recording");
                    // Once the controller holds the stage, this recorder's telemetry, uploader and
                    // replayed device objects are released.
                    _telemetry.Stop();
                    _telemetry.Dispose();
                    _uploader?.Dispose();
                    oldReplaySource?.Dispose();
                    deviceToDispose?.Dispose();
                    activeStage.StartUploads();
                    activeStage.RecorderReplaced?.Invoke();
                    // The tail taken from this recorder at publish is closed here; a failed close
                    // marks the stage's storage as failed and aborts activation.
                    if (closing is not null)
                    {
                        await closing.DisposeAsync();
                        if (closing.Failed)
                        {
                            activeStage.RecoveryWriteFailed(new IOException("Provisional input could not be closed safely"));
                            throw new IOException("Provisional input could not be closed safely");
                        }
                    }
                    // An account switch during activation would tie this flight to another user,
                    // so activation fails instead: before approval, the decision turns it down.
                    if (_api.AuthenticationGeneration != _sessionAuthenticationGeneration) throw new InvalidOperationException("Account changed during catch-up activation");
                    // The queued activation runs only after this approval.
                    decision.TrySetResult(true);
                    await activation.WaitAsync(ct);
                    // The account is checked again after activation, since it could change while
                    // activation was awaited.
                    if (_api.AuthenticationGeneration != _sessionAuthenticationGeneration) throw new InvalidOperationException("Account changed during catch-up activation");
                    if (activeStage._uploader is { } uploader) uploader.RecoveryStartedAt = activeStage._startedUtc;
                    // Clearing this flag means later retries no longer take the catch-up path but
                    // flush the stage's uploader.
                    activeStage.RecoveryIdentityUnconfirmed = false;
                    activeStage.RecoveryStatusChanged?.Invoke();
                    CrashLog.Note("запись подтверждена догонкой, сессия " + sessionId[..Math.Min(8, sessionId.Length)]);
                }
                catch
                {
                    // Any failure after publishing turns the decision down, so the queued
                    // activation does not proceed.
                    decision.TrySetResult(false);
                    throw;
                }
            }
            catch
            {
                if (!published)
                {
                    // Aborting may throw InvalidOperationException, which is ignored so the rest
                    // of the teardown still runs.
                    try { _inputRouter.AbortCatchup(); }
                    catch (InvalidOperationException) { }
                    if (canonical is not null) await canonical.CloseAsync();
                    // The recovery writer is closed before its journal is disposed, and the
                    // stage's references to both are cleared.
                    if (stage?._recoveryWriter is { } recoveryWriter)
                    {
                        await recoveryWriter.CloseAsync();
                        stage._recoveryWriter = null;
                        stage._recovery = null;
                        stage._recoveryInputs = null;
                    }
                    journal?.Dispose();
                    stage?.Dispose();
                }
                throw;
            }
        }
        finally { interruptedEvidence?.Dispose(); committedImportEvidence?.Dispose(); }
    }

    /// <summary>
    /// Opens a catch-up: the server must still say this capture's session and owner; then, in
    /// one step on the router, the capture rotates to a new tail file and the router starts
    /// buffering, so the tail and the buffer hold the same inputs. The closed file is proven in
    /// the tail and, when the journal registered this capture, the journal learns the new tail.
    /// </summary>
    private async Task<UnconfirmedBoundary> BeginUnconfirmedCatchupAsync(CancellationToken ct)
    {
        // All four values must exist; a recorder without an unconfirmed capture cannot open a
        // boundary.
        var sessionId = _sessionId ?? throw new InvalidOperationException("No session");
        var anchor = _unconfirmedStartAnchor ?? throw new InvalidDataException("No start anchor");
        var closedPath = UnconfirmedInputPath ?? throw new InvalidDataException("No input segment");
        var simulator = _unconfirmedSimulator ?? throw new InvalidDataException("No simulator");
        // The current segment is committed before its identity is checked, so the check reads the
        // inputs written so far.
        await (_unconfirmedInputs ?? throw new InvalidDataException("No input segment")).CommitAsync(ct);
        SessionStateDto state;
        // A capture the server no longer vouches for will not be vouched for by retrying.
        try { state = (await UnconfirmedArchive.ValidateIdentityAsync(_api, closedPath, ct)).State; }
        catch (InvalidDataException) { throw SessionMismatch(); }
        // A random name gives each tail its own file in the backup directory.
        var tailName = "unconfirmed-" + Guid.NewGuid().ToString("N") + ".jsonl";
        var tailPath = Path.Combine(FlightBackup.Dir, tailName);
        var tail = new LandingInputWriter(tailPath, 4096, 64, UnconfirmedBeforeWriteForTest);
        // The tail's header names the closed file, linking the new file to its predecessor.
        if (!tail.TryAppend(UnconfirmedHeader(simulator, Path.GetFileName(closedPath))))
        {
            await tail.DisposeAsync();
            throw new IOException("Unconfirmed tail could not be started");
        }
        LandingInputWriter? closed = null;
        try
        {
            // The swap runs inside the router's step, so no input falls between the old file, the
            // new tail and the buffer. Under the lock, the boundary is checked again and a moved
            // one aborts it.
            _inputRouter.BeginCatchup(() =>
            {
                lock (_lock)
                {
                    if (CatchupBoundaryProblem(sessionId, anchor, closedPath, ct) is { } problem)
                        throw new InvalidDataException("Catch-up boundary moved: " + problem);
                    closed = _unconfirmedInputs;
                    _unconfirmedInputs = tail;
                    UnconfirmedInputPath = tailPath;
                }
            });
        }
        catch
        {
            // A tail that never became the capture's file is disposed before the failure
            // propagates.
            await tail.DisposeAsync();
            throw;
        }
        try
        {
            // The failure handler moves to the tail before the closed writer is disposed.
            tail.FailedChanged += OnRecoveryInputFailed;
            closed!.FailedChanged -= OnRecoveryInputFailed;
            await closed.DisposeAsync();
            if (closed.Failed) throw new IOException("Unconfirmed segment could not be closed: " + closed.FailureReason);
            string digest;
            await using (var file = new FileStream(closedPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
                digest = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file, ct));
            // The last committed identity gives the closed file's final count and checksum.
            var final = LandingInputWriter.VisitCommitted(closedPath, _ => { }).Identities[^1];
            // This record in the tail proves the predecessor by name, digest, count and checksum.
            if (!tail.TryAppend(new { previousEvidence = new { file = Path.GetFileName(closedPath), digest, final.Count, final.Checksum } }))
                throw new IOException("Unconfirmed tail could not prove its predecessor");
            var journalPath = Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(sessionId, anchor));
            // The new tail is registered only when the journal exists and lists this capture as
            // pending; otherwise nothing is written to the journal.
            if (File.Exists(journalPath))
            {
                var (session, url, free, seq, owner) = RecoveryJournal.ReadHeader(journalPath);
                using var journal = RecoveryJournal.Open(journalPath, session, url, free, seq, owner);
                if (journal.PendingCaptures.Any(c => c.CaptureId == _captureId))
                    journal.RegisterPendingCaptureTail(_captureId, tailName);
            }
        }
        catch
        {
            // After BeginCatchup succeeded, any later failure aborts the router's buffering before
            // rethrowing.
            _inputRouter.AbortCatchup();
            throw;
        }
        return new UnconfirmedBoundary(closedPath, state);
    }

    /// <summary>
    /// The import descriptor of a capture an earlier recorder left registered in the journal: its
    /// closed files as sources and its last file as the live tail, with the identity its files
    /// carry, which must be this attempt's.
    /// </summary>
    private async Task<(RecoveryJournal.ImportDescriptor, UnconfirmedArchive.Identity?)> DescribePendingCaptureAsync(
        RecoveryJournal.PendingCapture pending, SessionStateDto state, int importStart, CancellationToken ct)
    {
        // A capture without a registered tail is described from its root file.
        var tailName = pending.Tail ?? pending.Root;
        UnconfirmedArchive.Identity? identity = null;
        string? previous = null;
        // Only the first item's "unconfirmed" metadata is read; later items return at once.
        LandingInputWriter.VisitCommitted(Path.Combine(FlightBackup.Dir, tailName), item =>
        {
            if (identity is not null) return;
            var meta = item.GetProperty("unconfirmed");
            identity = UnconfirmedArchive.ReadIdentity(meta);
            if (meta.TryGetProperty("previous", out var value) && value.ValueKind == JsonValueKind.String)
                previous = value.GetString();
        });
        // A missing identity or any field that differs from this attempt rejects the capture,
        // including base URL and capture id.
        if (identity is null || identity.CaptureId != pending.CaptureId || identity.OwnerId != _sessionOwnerId
            || identity.SessionId != _sessionId || identity.BaseUrl != _api.BaseUrl || identity.IsFree != _isFree
            || identity.BookingId != _bookingId || identity.ExpectedStart != state.StartedAt?.ToUniversalTime()
            || identity.Simulator != _connector?.SimKey)
            throw new InvalidDataException("Registered capture belongs to another attempt");
        // A tail with no previous file has no closed sources; otherwise the chain ending in that
        // file is validated and listed.
        var sources = previous is null
            ? []
            : (await UnconfirmedArchive.ValidateChainAsync(_api, Path.Combine(FlightBackup.Dir, previous), ct))
                .Select(segment => new RecoveryJournal.ImportSource(Path.GetFileName(segment.Path), segment.Digest, segment.Count, segment.Checksum))
                .ToArray();
        // The capture id takes the place of a segment digest, hashing "capture:session:ticks", so
        // each capture gets its own manifest within one session and start.
        var manifest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            $"{pending.CaptureId}:{_sessionId}:{state.StartedAt!.Value.ToUniversalTime().Ticks}")));
        return (new RecoveryJournal.ImportDescriptor(manifest, sources, tailName, importStart), identity);
    }

    /// <summary>
    /// A replayed capture whose numbering starts again was restarted in between: the landing
    /// measured up to there must not run on into the next inputs. A real restart breaks the whole
    /// state as at any recovery gap; a repeated number only cuts the landing.
    /// </summary>
    private void AmendFutureLandingForRestart(bool restarted)
    {
        // A repeated number keeps the stage's state and only breaks the landing segment at the
        // current elapsed time.
        if (!restarted)
        {
            _landing.BreakSegment("повтор ввода после перезапуска", Elapsed);
            return;
        }
        BreakForRecoveryGap();
        RecoveryEvidenceGap = true;
    }

    /// <summary>
    /// Approves a gap only for the exact proof currently offered, under the lock. A null or changed
    /// proof returns false and stores nothing.
    /// </summary>
    internal bool TryApproveRecoveryGap(string expectedProof)
    {
        lock (_lock)
        {
            var proof = RecoveryGapApprovalProof;
            if (proof is null || proof != expectedProof) return false;
            _approvedGapProof = proof;
            return true;
        }
    }

    /// <summary>
    /// Needs an open recovery journal; the gap is added there, the evidence flag is set and status
    /// listeners are notified.
    /// </summary>
    internal void AddRecoveryGapForTest(RecoveryGapIntervalDto gap)
    {
        (_recovery ?? throw new InvalidOperationException("No recovery journal")).AddGap(gap);
        RecoveryEvidenceGap = true;
        RecoveryStatusChanged?.Invoke();
    }

    /// <summary>
    /// A TRACK_SKIP_CONFLICT from the server becomes a snapshot-changed conflict; any other error
    /// propagates unchanged.
    /// </summary>
    internal async Task<TrackUploader.SkipOffer> InspectRecoverySkipAsync(CancellationToken ct = default)
    {
        var uploader = _uploader ?? throw new InvalidOperationException("No recovery uploader");
        try
        {
            return await uploader.InspectSkipAsync(ct);
        }
        catch (ApiException ex) when (ex.Code == "TRACK_SKIP_CONFLICT")
        {
            throw new TrackSkipConflictException(TrackSkipConflict.SnapshotChanged);
        }
    }

    /// <summary>
    /// An unconfirmed identity runs a catch-up; a confirmed one forces an uploader flush. Failed
    /// recovery storage refuses both.
    /// </summary>
    internal async Task RetryRecoveryAsync(CancellationToken ct = default)
    {
        if (RecoveryStorageFailed) throw new IOException("Recovery storage cannot yet be restarted safely");
        if (RecoveryIdentityUnconfirmed)
        {
            if (ReplaceRecorder is null) throw new InvalidOperationException("Recovery controller is unavailable");
            // The 0-to-1 swap lets only one catch-up run; a second caller throws instead of
            // waiting, and the flag is reset in finally.
            if (Interlocked.CompareExchange(ref _catchupBusy, 1, 0) != 0) throw new InvalidOperationException("Recovery is already running");
            try
            {
                await CatchupUnconfirmedAsync(ct);
            }
            finally
            {
                Volatile.Write(ref _catchupBusy, 0);
            }
            return;
        }
        var uploader = _uploader ?? throw new InvalidOperationException("No recovery uploader");
        await uploader.FlushAsync(true, ct);
        // A flush that leaves data undelivered rethrows the uploader's last error; undelivered
        // data with no recorded error returns quietly.
        if (uploader.Undelivered && uploader.LastError is { } error) throw error;
    }

    public void PauseCapture()
    {
        StopCapture();
        // A stopped capture that the recovery writer cannot record marks recovery storage as
        // failed.
        if (_recoveryWriter is not null && !_recoveryWriter.TryEndCapture())
            RecoveryWriteFailed(new IOException("Unable to persist stopped capture"));
    }

    private void OnPhaseChanged(Phase from, Phase to, double t, PhaseChangeReason reason)
    {
        _trace.Add(t, "phase", $"{from} → {to}: {PhaseChangeReasons.Text(reason)}", null, null);
        // During replay the go-around is still forced on the detector, but the log message is
        // written only for live input.
        if (to == Phase.GoAround)
        {
            if (!_replayingInputs) Log?.Invoke(Loc.T("rec.goAround"));
            _detector.ForceGoAround(t);
        }
    }

    /// <summary>
    /// Each connector callback wraps its frame with zero sequence fields and goes through the
    /// router, which buffers inputs during a catch-up.
    /// </summary>
    private void OnFrame(SimFrame f) =>
        _inputRouter.Route(new RecoveryInput(RecoveryInputKind.Frame, f, default, 0L, 0L, null, null));

    private void OnBurst(BurstFrame f) =>
        _inputRouter.Route(new RecoveryInput(RecoveryInputKind.Burst, f, default, 0L, 0L, null, null));

    private void OnRun(RunFrame f) =>
        _inputRouter.Route(new RecoveryInput(RecoveryInputKind.Run, f, default, 0L, 0L, null, null));

    private void OnControls(ControlsSample f) =>
        _inputRouter.Route(new RecoveryInput(RecoveryInputKind.Controls, f, default, 0L, 0L, null, null));
}

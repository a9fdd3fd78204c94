/*
 * Finishes, abandons and tears down a recorded flight. StopAndComplete stops capture, settles the
 * landing and flushes the track uploader. It then builds the completion report, or reuses the one
 * already journaled, records it in the recovery journal when one exists, and sends it through
 * SubmitAsync. AbandonAsync also stops capture, notifies the server on a best-effort basis, and
 * discards the journal only after a submission was refused for good. Dispose releases telemetry,
 * uploader, backup, journal writers and the connection, and runs its work only on the first call,
 * guarded by _disposeStarted under _lock.
 */
using System.Collections.Concurrent;
using System.IO;
using ValdaTec.Api;
using ValdaTec.Localization;

namespace ValdaTec.Flight;

/// <summary>Ties a sampler + detector to the API: POST /start, stream to /track, POST /complete,
/// or /abandon on a cancelled flight.</summary>
public sealed partial class FlightRecorder : IDisposable
{
    /// <summary>POST /complete, or /complete-free for a straight-in FREE flight. Without a recovery
    /// journal an oversized payload (HTTP 413) STILL completes the PIREP — burst/trace/rollout are
    /// enrichments, so they're shed and the core sent again.</summary>
    private async Task<PirepResultDto> SubmitAsync(CompleteDto dto, CancellationToken ct)
    {
        // The first attempt sends the report as built. Only a 413 with no recovery journal is
        // caught; every other failure reaches the caller.
        try { return await SendCompleteAsync(dto, ct); }
        catch (ApiException ex) when (ex.StatusCode == 413 && _recovery is null)
        {
            Log?.Invoke(Loc.T("rec.completeTooLarge"));
            // The same dto instance is changed in place, so the second send carries only the core
            // report.
            dto.Burst = null;
            dto.Trace = null;
            dto.Rollout = null;
            return await SendCompleteAsync(dto, ct);
        }
    }

    /// <summary>
    /// Ends the flight and files it: capture stops, the landing settles, the track's tail goes
    /// up, and the report built from what was measured is journaled as the pilot's submission
    /// (so a crash before the answer still files it from the journal), then sent. A tail the
    /// server has not taken leaves the journaled submission waiting (SubmissionPendingException).
    /// </summary>
    public async Task<PirepResultDto> StopAndComplete(SubmitSource source = SubmitSource.Manual, CancellationToken ct = default)
    {
        // Both preconditions are checked before capture is touched, so a failure here leaves
        // recording running.
        if (_sessionId is null) throw new InvalidOperationException(Loc.T("rec.noSession"));
        if (RecoveryIdentityUnconfirmed) throw new InvalidOperationException(Loc.T("rec.identityPending"));
        // Capture stops first so no new frames arrive, then the landing settles, then the uploader
        // pushes the remaining track.
        StopCapture();
        await FlushLandingAsync();
        var uploader = _uploader;
        if (uploader is not null) await uploader.FlushAsync(true, ct);
        // A rejected legacy track ends the call before any report is built or journaled.
        if (LegacyTrackRejected) throw new InvalidOperationException(Loc.T("rec.trackRejected"));
        // A retry after the submission was journaled sends that same report again.
        var dto = _completionJournaled && _completeDto is { } journaled ? journaled : BuildCompleteDto();
        if (_recovery is { } journal && !_completionJournaled)
        {
            // Pending journal writes are awaited before the submission is recorded.
            if (_recoveryWriter is { } writer) await writer.BarrierAsync(ct);
            RecoveryJournal.EvidenceCommit? evidence = null;
            if (_recoveryInputs is { } inputs)
            {
                // The input segment is committed, and its count and checksum go into the evidence
                // with the prior evidence and the gap proofs.
                var commit = await inputs.Writer.CommitAsync(ct);
                evidence = new RecoveryJournal.EvidenceCommit(inputs.SegmentName, commit.Count, commit.Checksum,
                    inputs.PriorEvidence(), HasApprovedRecoveryGap, journal.JournalGapProof);
            }
            // The gap summary is set only when the journal reports at least one gap.
            if (journal.AllGaps() is { Count: > 0 } gaps)
                dto.RecoveryGapSummary = new RecoveryGapSummaryDto { HasGaps = true, Intervals = [.. gaps] };
            dto.RecoveryStartedAt = _startedUtc;
            dto.RecoveryNextSeq = journal.NextSeq;
            // Once this is recorded, _completionJournaled makes any later call skip this block and
            // resend _completeDto unchanged.
            journal.Submit(dto, evidence, source, _approvedGapProof);
            _completedEvidence = evidence;
            _completionJournaled = true;
        }
        _completeDto = dto;
        // With track data still undelivered, nothing is sent; a journaled report stays recorded
        // for a later call.
        if (uploader is { Undelivered: true }) throw new SubmissionPendingException(Loc.T("rec.trackPending"));
        PirepResultDto pirep;
        try { pirep = await SubmitAsync(dto, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException
                                   && RecoveryService.Classify(ex) == RecoveryService.CompleteOutcome.Final)
        {
            NoteSubmissionRefusedForGood(ex);
            throw;
        }
        if (_completionJournaled)
        {
            // After a successful send, a journal cleanup failure is only logged, so the server's
            // result is still returned.
            try { _recovery?.Done(); }
            catch (Exception ex) { CrashLog.Write("RecoveryJournal", ex); }
        }
        DeleteHeldRejection();
        // The recorder is marked inactive only on this success path; every thrown exception above
        // leaves _active unchanged.
        _active = false;
        Log?.Invoke(Loc.T(_isFree ? "rec.freeCompleted" : "rec.completed",
            ("score", pirep.ScoreTotal), ("grade", pirep.Grade), ("xp", pirep.XpAwarded)));
        return pirep;
    }

    /// <summary>
    /// The FREE flag picks the endpoint; both receive the same session id and report.
    /// </summary>
    private Task<PirepResultDto> SendCompleteAsync(CompleteDto dto, CancellationToken ct) =>
        _isFree ? _api.CompleteFreeAsync(_sessionId, dto, ct) : _api.CompleteAsync(_sessionId, dto, ct);

    /// <summary>
    /// Capture always stops and _active is always cleared. The server is contacted only with a
    /// session and a confirmed identity, and failures of each call are swallowed.
    /// </summary>
    public async Task AbandonAsync(CancellationToken ct = default)
    {
        StopCapture();
        if (_sessionId is not null && !RecoveryIdentityUnconfirmed)
        {
            // Best-effort bounded flush of unsaved telemetry first.
            if (_uploader is not null) { try { await _uploader.FlushAsync(true, ct); } catch { } }
            try { await _api.AbandonAsync(_sessionId, ct, _startedUtc); } catch { }
            // Submission was refused for good: the journal is never reclaimable state. Wait for
            // pending journal writes FIRST — a journal append racing the delete would recreate the file.
            if (_submissionRefusedForGood && _recovery is not null)
            {
                var writer = _recoveryWriter;
                if (writer is not null)
                {
                    // An IOException from the barrier is logged and the discard still runs; other
                    // exceptions propagate.
                    try { await writer.BarrierAsync(ct); }
                    catch (IOException ex) { CrashLog.Write("RecoveryJournal", ex); }
                }
                try { _recovery.Discard(); } catch (Exception ex) when (ex is not OperationCanceledException) { CrashLog.Write("RecoveryJournal", ex); }
            }
        }
        _active = false;
        Log?.Invoke(Loc.T("rec.abandoned"));
    }

    /// <summary>
    /// Removes a cached anchor's journal and then the anchor itself. Each stage logs its own
    /// failures, so a failed journal removal does not stop the anchor from being forgotten;
    /// cancellation in the first stage propagates.
    /// </summary>
    private async Task ForgetDiscardedCachedRecordingAsync(RecoveryAnchorStore.Anchor anchor, CancellationToken ct)
    {
        try
        {
            // The per-session lock, keyed by server URL and session id, covers the file check and
            // the discard together.
            using (await RecoveryService.LockSessionAsync(anchor.ServerUrl, anchor.SessionId, ct))
            {
                // The journal file name comes from the session id and start time; if no such file
                // exists, there is nothing to discard.
                var path = Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(anchor.SessionId, anchor.StartedAtUtc));
                if (File.Exists(path))
                {
                    var header = RecoveryJournal.ReadHeader(path);
                    // The journal is reopened with the identity read from its own header.
                    using var journal = RecoveryJournal.Open(path, header.SessionId, header.BaseUrl, header.IsFree, header.Seq, header.OwnerId);
                    journal.Discard();
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { CrashLog.Write("RecoveryJournal", ex); }
        try
        {
            // The store is only used inside the key callback; the int result is not used.
            _api.WithRecoveryAnchorKey<int>(key =>
            {
                new RecoveryAnchorStore(Path.GetFullPath(Path.Combine(FlightBackup.Dir, "anchors"))).Forget(anchor, key);
                return 0;
            });
        }
        catch (Exception ex) { CrashLog.Write("RecoveryAnchor", ex); }
        _cachedAnchor = null;
    }

    /// <summary>
    /// The capture flags are set under the lock before the producers stop. Pump handlers are then
    /// unhooked, and the connection is closed only when this recorder owns it.
    /// </summary>
    private void StopCapture()
    {
        lock (_lock)
        {
            _captureStopped = true;
            _recordInputs = false;
        }
        _telemetry.Stop();
        _uploader?.Stop();
        _debugLog?.Dispose();
        if (_connector is not null)
        {
            _connector.FrameReceived -= _pump.OnFrame;
            _connector.BurstFrameReceived -= _pump.OnBurst;
            _connector.ControlsReceived -= _pump.OnControls;
            _connector.RunFrameReceived -= _pump.OnRun;
            _connector.CrashDetected -= _pump.OnCrash;
            if (_ownsConnection) _connector.Disconnect();
        }
        lock (_lock)
        {
            // The flag is cleared again in the same lock that finishes and releases the device.
            _recordInputs = false;
            _device?.Finish();
            _device?.Dispose();
            _device = null;
        }
    }

    /// <summary>
    /// Only the first call proceeds. A retired pump returns right after being marked, and while
    /// staging, StopCapture is skipped.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposeStarted != 0) return;
            _disposeStarted = 1;
            if (_retiredPump) return;
            _captureStopped = true;
        }
        if (!_staging)
        {
            StopCapture();
        }
        _telemetry.Dispose();
        _uploader?.Dispose();
        _debugLog?.Dispose();
        _backup?.Dispose();
        var writer = _recoveryWriter;
        if (writer is not null)
        {
            // The writer's close is given the uploader's idle task, or a completed task when there
            // is no uploader.
            writer.CloseAndDisposeAsync(_uploader?.WaitIdleAsync() ?? Task.CompletedTask);
        }
        else
        {
            _recovery?.Dispose();
        }
        if (_unconfirmedInputs is { } unconfirmed)
        {
            _unconfirmedInputs = null;
            // Cleanup of an empty cached capture starts at most once, through the Interlocked
            // exchange, and only when every identifying value is present; otherwise the writer is
            // simply disposed.
            if (_cachedAwaitingConnection
                && Interlocked.Exchange(ref _emptyCaptureCleanupStarted, 1) == 0
                && UnconfirmedInputPath is { } path && _sessionId is not null
                && _unconfirmedStartAnchor is { } anchor)
            {
                // The cleanup is started without being awaited and is bounded by its own timeout.
                _ = ForgetEmptyAfterDisposeAsync(unconfirmed, path, _sessionId, anchor);
            }
            else
            {
                unconfirmed.DisposeAsync();
            }
        }
        if (_recoveryInputs is not null)
        {
            // The failure handler is unhooked before the input writer closes.
            _recoveryInputs.Writer.FailedChanged -= OnRecoveryInputFailed;
            _recoveryInputs.CloseAsync();
        }
        _device?.Dispose();
        if (_ownsConnection) _connector?.Dispose();
    }

    private async Task ForgetEmptyAfterDisposeAsync(LandingInputWriter writer, string path, string session, DateTime started)
    {
        // A five-second limit applies, and any failure, including the timeout, is logged rather
        // than thrown.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await ForgetEmptyCachedCaptureCoreAsync(writer, path, session, started, timeout.Token); }
        catch (Exception ex) { CrashLog.Write("RecoveryEmptyCapture", ex); }
    }

    internal static readonly TimeSpan ClosureRecheck = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan RecoverableThrottle = TimeSpan.FromSeconds(30);
    private static readonly ConcurrentQueue<(string Where, string Reason)> CarriedFallbacks = new();
    /// <summary>
    /// Each call increments _nextInputSequence first, so with the counter at 4 the stamped input
    /// gets Sequence 5. ParentSequence is _routedSequence only when the routed clock owner and the
    /// routing owner are the same object, otherwise 0.
    /// </summary>
    private RecoveryInput Stamped(RecoveryInput input) => input with
    {
        CapturedUtc = RecorderUtcNow,
        Sequence = ++_nextInputSequence,
        ParentSequence = ReferenceEquals(_routedClockOwner, _routingOwner) ? _routedSequence : 0,
        DeviceReads = new(),
        CaptureId = _captureId
    };
    /// <summary>
    /// Log output is suppressed while inputs are being replayed.
    /// </summary>
    private void ReplayLog(string s) { if (!_replayingInputs) Log?.Invoke(s); }
    private void TouchdownLog(string msg) => _trace.Add(Elapsed, "touchdown", msg);
    /// <summary>
    /// Spoiler-armed state is null when no latest sample exists.
    /// </summary>
    private void TouchdownRecord(double tdT) => _rollout.Touchdown(tdT, _latest?.SpoilersArmed);
    private void ControlsWarn(string msg) => _trace.Add(Elapsed, "controls", msg);
    private void ControlsLog(string msg) => _trace.Add(Elapsed, "controls", msg);
    private void PumpLog(string s) => Log?.Invoke(s);
    private sealed record HeldRejection(string? SessionId, DateTime StartedUtc, int Points, int Events, int Sop);
    internal sealed record UnconfirmedBoundary(string ClosedPath, SessionStateDto State);
}

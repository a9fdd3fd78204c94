/*
 * Manages crash-recovery bookkeeping for a flight recording. It approves submitting a flight
 * without the part of the track the server rejected, keeps a small held-rejection file next to the
 * backup, saves an encrypted-by-key recovery anchor, and routes captured inputs into either the
 * unconfirmed writer or the recovery segments. Failures set the shared `_recoveryFailed` flag,
 * keep the first `_recoveryFailCause`, log to `CrashLog` and raise `RecoveryStatusChanged`. Test
 * hooks commit or close the writers, and `CatchupBoundaryProblem` checks that the recording state
 * is unchanged before a catch-up step.
 */
using System.Text.Json;
using ValdaTec.Api;

namespace ValdaTec.Flight;

public sealed partial class FlightRecorder : IDisposable
{
    /// <summary>
    /// The pilot or an opted-in account chose to end without the rejected
    /// part of the track. The safety context remains in the trace and the
    /// completion's Warnings. Returns false until uploads started (no
    /// uploader yet).
    /// </summary>
    /// <param name="nextFlight">
    /// Automatic start of the next flight — same terminal treatment, but
    /// recorded as such: a pilot is not at the controls.
    /// </param>
    internal bool ApproveRejectedTrackLoss(bool nextFlight = false)
    {
        // Both must hold: the track was rejected and the uploader exists; otherwise nothing is
        // approved or traced.
        if (!LegacyTrackRejected || _uploader is not { } uploader) return false;
        uploader.RejectedLossApproved = true;
        // The uploader's held tuple gives the trace point, event and SOP counts being held back,
        // and they go into the trace entry.
        var (tp, ev, sop) = uploader.Held;
        _trace.Add(Elapsed, "track",
            (nextFlight
                ? "начался следующий рейс, автомат подаёт"
                : "пилот подаёт")
            + $" рейс без отбитого сервером участка: точек {tp}, событий {ev}, SOP {sop}");
        // The completion's trace is refreshed only if one is already attached, so that snapshot
        // also contains the entry just added.
        if (_completeDto is { Trace: not null })
            _completeDto.Trace = _trace.Snapshot();
        // The fallback reason tells an automatic next-flight start apart from a pilot's approval.
        ReportRecoveryFallback("submit", nextFlight
            ? "rejected_track_auto_next_flight"
            : "rejected_track_approved");
        return true;
    }

    /// <summary>
    /// The held-rejection path is derived from the backup file's path, and is null when there is no
    /// backup file.
    /// </summary>
    private string? HeldRejectionPath => _backup?.FilePath is { } p ? FlightBackup.HeldPath(p) : null;

    private void SaveHeldRejection((int trace, int evidence, int geometry) held)
    {
        var path = HeldRejectionPath;
        // Without a path or a session id nothing is written, and write errors are only logged, so
        // recording carries on.
        if (path is null || _sessionId is null) return;
        try
        {
            // The start time is stored in UTC so that the comparison in LoadHeldRejection matches
            // whatever the DateTime kind is.
            var file = new HeldRejection(_sessionId, _startedUtc.ToUniversalTime(),
                held.trace, held.evidence, held.geometry);
            FlightBackup.WriteAtomically(path,
                JsonSerializer.Serialize(file));
        }
        catch (Exception ex)
        {
            CrashLog.Write("HeldRejection", ex);
        }
    }

    private (int trace, int evidence, int geometry)? LoadHeldRejection()
    {
        var path = HeldRejectionPath;
        if (path is null || !File.Exists(path)) return null;
        try
        {
            var f = JsonSerializer.Deserialize<HeldRejection>(File.ReadAllText(path));
            // The file counts only if it matches this session and start time, all counts are
            // non-negative and at least one is positive. For example, (0,0,0) gives null, while
            // (3,0,1) is returned as is.
            return f is not null &&
                   f.SessionId == _sessionId &&
                   f.StartedUtc.ToUniversalTime() == _startedUtc.ToUniversalTime() &&
                   f.Points >= 0 && f.Events >= 0 && f.Sop >= 0 &&
                   f.Points + f.Events + f.Sop > 0
                ? (f.Points, f.Events, f.Sop)
                : null;
        }
        catch (Exception ex)
        {
            // A read or parse error is treated like a missing file.
            CrashLog.Write("HeldRejection", ex);
            return null;
        }
    }

    private void DeleteHeldRejection()
    {
        var path = HeldRejectionPath;
        if (path is null) return;
        try { File.Delete(path); } catch (Exception ex) { CrashLog.Write("HeldRejection", ex); }
    }

    private void RecoveryWriteFailed(Exception ex)
    {
        // `??=` keeps an earlier cause, so a prior "input_capture_failed" is not overwritten by
        // "storage_failed".
        _recoveryFailCause ??= "storage_failed";
        _recoveryFailed = true;
        CrashLog.Write("RecoveryJournal", ex);
        RecoveryStatusChanged?.Invoke();
    }

    private void ApplyRecoveryContext(LandingInputSegments.SessionContext context)
    {
        // The arrival elevation goes to both the rules and the phase tracker so they work from the
        // same value.
        _rules.ArrivalElevationFt = context.ArrivalElevationFt;
        _rules.DepartureIcao = context.DepartureIcao;
        _phase.ArrivalElevationFt = context.ArrivalElevationFt;
        _phase.SetArrivalPosition(context.ArrivalLat, context.ArrivalLon);
        _phase.PlannedCruiseAltFt = context.PlannedCruiseAltFt;
    }

    private void SaveConfirmedAnchor(DateTime startedUtc, string simulator)
    {
        // The anchor is saved only when the session and owner ids are GUIDs in "D" format, and the
        // booking id too unless the flight is free.
        if (!Guid.TryParseExact(_sessionId, "D", out _) ||
            !Guid.TryParseExact(_sessionOwnerId, "D", out _) ||
            (!_isFree && !Guid.TryParseExact(_bookingId, "D", out _)))
            return;
        var anchor = new RecoveryAnchorStore.Anchor(
            1, _api.BaseUrl, _sessionOwnerId!, _sessionId!, startedUtc,
            _bookingId, _isFree, simulator);
        var directory = Path.GetFullPath(Path.Combine(FlightBackup.Dir, "anchors"));
        try
        {
            _api.WithRecoveryAnchorKey(key =>
                new RecoveryAnchorStore(directory).Save(anchor, key));
        }
        catch (Exception ex)
        {
            var detail = $"{ex.GetType().Name}: {ex.Message}";
            // `Interlocked.Exchange` stores the new detail and returns the previous one, so a
            // failure identical to the last one is not logged again.
            if (Interlocked.Exchange(ref _anchorFailureNoted, detail) != detail)
                CrashLog.Write("RecoveryAnchor", ex);
        }
    }

    private void QueueRecoveryInput(object input, bool afterStop = false)
    {
        if (_unconfirmedInputs is not null)
        {
            // Until identity is confirmed, inputs go to the unconfirmed writer. `afterStop` lets
            // inputs through after recording has stopped.
            if (_replayingInputs || _recoveryFailed || (!_recordInputs && !afterStop)) return;
            _unconfirmedInputs.TryAppend(input);
            return;
        }
        // After confirmation, inputs are skipped while replaying, after a failure, once evidence
        // is completed, or when recording is off and this is not an after-stop input.
        if (_replayingInputs || _recoveryInputs is null || _recoveryFailed ||
            _completedEvidence is not null || (!_recordInputs && !afterStop))
            return;
        if (_recoveryInputs.Writer.TryAppend(input)) return;
        // If a failure was already recorded while appending, it is not logged a second time.
        if (_recoveryFailed) return;
        _recoveryFailCause ??= "input_capture_failed";
        _recoveryFailed = true;
        CrashLog.Write("RecoveryInput", new IOException("Recovery input queue failed"));
        // Exceptions from handlers are swallowed here so that queueing an input never throws.
        try { RecoveryStatusChanged?.Invoke(); } catch { }
    }

    private void OnRecoveryInputFailed()
    {
        // The failure reason is taken from the unconfirmed writer first, then the recovery writer,
        // and otherwise is "unknown".
        var reason = (_unconfirmedInputs is { Failed: true } unconfirmed
                         ? unconfirmed.FailureReason
                         : null)
                     ?? (_recoveryInputs?.Writer is { Failed: true } writer
                         ? writer.FailureReason
                         : null)
                     ?? "unknown";
        var firstFailure = !_recoveryFailed;
        _recoveryFailCause ??= "input_capture_failed";
        _recoveryFailed = true;
        // Only the first failure is logged, but subscribers are notified on every call.
        if (firstFailure)
            CrashLog.Write("RecoveryInput", new IOException("Recovery input capture failed: " + reason));
        RecoveryStatusChanged?.Invoke();
    }

    internal Task<LandingInputWriter.LandingCommit> CommitRecoveryInputForTestAsync()
        => _recoveryInputs?.Writer.CommitAsync()
           ?? throw new InvalidOperationException("No recovery input writer");

    internal async Task CloseUnconfirmedForTestAsync()
    {
        var writer = _unconfirmedInputs ?? throw new InvalidOperationException("No unconfirmed input writer");
        // The field is cleared before disposing, so later inputs no longer reach this writer.
        _unconfirmedInputs = null;
        await writer.DisposeAsync();
    }

    internal Task<LandingInputWriter.LandingCommit> CommitUnconfirmedForTestAsync()
        => _unconfirmedInputs?.CommitAsync()
           ?? throw new InvalidOperationException("No unconfirmed input writer");

    internal async Task CloseRecoveryInputsForTestAsync()
    {
        // Recording is turned off first so that no new inputs are queued while the segments close.
        _recordInputs = false;
        if (_recoveryInputs is null) throw new InvalidOperationException("No recovery input segments");
        await _recoveryInputs.CloseAsync();
    }

    /// <summary>
    /// The Data mark lets callers recognise a session mismatch without matching on the message
    /// text.
    /// </summary>
    private static InvalidDataException SessionMismatch()
        => new("Unconfirmed recording does not match the server session")
            { Data = { [SessionMismatchMark] = true } };

    private static bool JournalDiscarded(string path)
    {
        if (!File.Exists(path)) return false;
        // The header values are used to open the journal itself. A missing file counts as not
        // discarded.
        var (sessionId, baseUrl, isFree, seq, ownerId) = RecoveryJournal.ReadHeader(path);
        using var journal = RecoveryJournal.Open(path, sessionId, baseUrl, isFree, seq, ownerId);
        return journal.Discarded;
    }

    private string? CatchupBoundaryProblem(string sessionId, DateTime anchor,
        string? expectedPreviousPath, CancellationToken ct)
    {
        // The checks run in order and the first problem found is returned as text. Null means the
        // catch-up boundary still holds.
        if (_captureStopped) return "capture stopped";
        if (_recoveryFailed) return "input capture failed";
        if (!RecoveryIdentityUnconfirmed) return "already confirmed";
        if (_unconfirmedInputs is null) return "no input segment";
        if (_unconfirmedInputs.Failed) return "input segment failed";
        if (_sessionId != sessionId) return "session changed";
        if (_api.AuthenticationGeneration != _sessionAuthenticationGeneration)
            return "account changed";
        if (_unconfirmedStartAnchor != anchor) return "start anchor changed";
        if (UnconfirmedInputPath != expectedPreviousPath) return "input segment rotated";
        return ct.IsCancellationRequested ? "cancelled" : null;
    }
}

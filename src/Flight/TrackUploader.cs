using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValdaTec.Api;
using ValdaTec.Localization;

namespace ValdaTec.Flight;

/// <summary>
/// Uploads flight positions to the track service every 30 seconds. A failed batch keeps its
/// points and is retried; a batch the server refuses outright is held aside with a note
/// instead of being retried forever.
/// </summary>
public sealed class TrackUploader : IDisposable
{
    readonly Func<string, TrackBatchDto, CancellationToken, Task<TrackAckDto>> _send;
    Func<string, int, DateTime, CancellationToken, Task<TrackSkipSnapshot>> _skipSnapshot;
    Func<string, int, DateTime, string, CancellationToken, Task<TrackSkipAck>> _skipConfirm;
    readonly Func<(List<double[]> points, List<TrackEventDto> events)> _drain;
    readonly Action<List<double[]>, List<TrackEventDto>> _requeue;

    readonly System.Timers.Timer _timer = new(30_000);
    string _sessionId = "";

    const int MaxPointsPerBatch = 1800;
    const int MaxEventsPerBatch = 300;
    const int MaxSopPerBatch = 2400;
    int _halvings;  // dynamic shrink after a 413
    const int MaxHalvings = 12;

    readonly SemaphoreSlim _gate = new(1, 1);

    readonly LinkState _link = new(2);

    int _seq;
    bool _disabled;
    // The server truncated a batch this session — reported at most once, so it doesn't spam the log.
    bool _truncationReported;
    volatile bool _closed;

    /// <summary>Set when points were drained but failed to deliver (awaiting the next attempt).</summary>
    volatile bool _undelivered;

    /// <summary>
    /// Counts of the points, events and samples the server refused outright. Nothing retries
    /// them, but the recorder hears about them through <see cref="Rejected"/>.
    /// </summary>
    (int Points, int Events, int Sop) _held;
    volatile bool _rejectedLossApproved;

    /// <summary>
    /// Asks the server at which sequence number an interrupted flight continues; cleared once settled.
    /// </summary>
    volatile Func<CancellationToken, Task<int?>> _serverSeq;
    int _serverSeqFailures;
    internal const int ServerSeqMaxFailures = 3;

    Exception _lastError;

    internal Exception LastError {
        get => _lastError;
        private set {
            // The status event fires only when the error instance changes; handler exceptions are
            // swallowed so they cannot break a flush.
            if (ReferenceEquals(_lastError, value))
                return;
            _lastError = value;
            try { StatusChanged?.Invoke(); } catch { }
        }
    }

    internal event Action StatusChanged;

    /// <summary>A human-readable note when something the user ought to know happens.</summary>
    public event Action<string> Log;

    public bool Disabled => _disabled;
    public bool LinkLost => _link.Lost;
    public bool Undelivered => _undelivered && !_disabled;

    /// <summary>Queue of SOP telemetry samples.</summary>
    public Func<List<double?[]>> DrainSop { get; set; }
    public Action<List<double?[]>> RequeueSop { get; set; }
    internal RecoveryJournal Journal { get; set; }
    internal Func<bool> JournalFailed { get; set; }
    internal Func<CancellationToken, Task> JournalBarrier { get; set; }
    internal Action<System.IO.IOException> JournalWriteFailed { get; set; }

    /// <summary>
    /// Optional diagnostic trace — unlike <see cref="Log"/>, which is a user-facing note.
    /// </summary>
    internal Action<string> Trace { get; set; }
    internal Func<Exception, bool> AbandonJournal { get; set; }
    internal DateTime? RecoveryStartedAt { get; set; }
    internal bool HoldsRejected {
        get { lock (_heldGate) { var held = _held; return held.Points != 0 || held.Events != 0 || held.Sop != 0; } }
    }

    internal (int Points, int Events, int Sop) Held {
        get { lock (_heldGate) return _held; }
    }

    internal void SeedHeld((int Points, int Events, int Sop) held) { lock (_heldGate) _held = held; }
    internal bool RejectedLossApproved { get => _rejectedLossApproved; set => _rejectedLossApproved = value; }
    internal Action<(int Points, int Events, int Sop), bool> Rejected { get; set; }

    public TrackUploader(
        ApiClient api,
        Func<(List<double[]> points, List<TrackEventDto> events)> drain,
        Action<List<double[]>, List<TrackEventDto>> requeue)
        : this((sessionId, dto, ct) => api.SendTrackAsync(sessionId, dto, ct), drain, requeue) {
        _skipSnapshot = api.TrackSkipSnapshotAsync;
        _skipConfirm = api.TrackSkipConfirmAsync;
    }

    readonly object _heldGate = new();

    internal TrackUploader(
        Func<string, TrackBatchDto, CancellationToken, Task<TrackAckDto>> send,
        Func<(List<double[]>, List<TrackEventDto>)> drain,
        Action<List<double[]>, List<TrackEventDto>> requeue,
        Func<string, int, DateTime, CancellationToken, Task<TrackSkipSnapshot>> skipSnapshot = null,
        Func<string, int, DateTime, string, CancellationToken, Task<TrackSkipAck>> skipConfirm = null) {
        _send = send;
        _skipSnapshot = skipSnapshot;
        _skipConfirm = skipConfirm;
        _drain = drain;
        _requeue = requeue;
        _timer.Elapsed += OnTick;
    }

    public void Start(string sessionId, int seq = 0) {
        _sessionId = sessionId;
        _seq = seq;
        _disabled = false;
        _truncationReported = false;
        _halvings = 0;
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    /// <summary>Re-enables an uploader the server had disabled.</summary>
    internal void Reopen() {
        if (!_disabled) return;
        _disabled = false;
        Log?.Invoke(Loc.T("track.reopened"));
    }

    /// <summary>
    /// Makes the next flush ask <paramref name="source"/> for the sequence number to continue at.
    /// </summary>
    internal void RequireServerSeq(Func<CancellationToken, Task<int?>> source) {
        _serverSeqFailures = 0;
        _serverSeq = source;
    }

    /// <summary>True until the server has agreed on a sequence number — a periodic flush holds.</summary>
    internal bool AwaitsServerSeq => _serverSeq != null;

    /// <summary>False while the flush must wait for the server's sequence number.</summary>
    async Task<bool> AgreeSeqAsync(bool final, CancellationToken ct) {
        var probe = _serverSeq;
        if (probe == null) return true;
        int? next = null;
        Exception failure = null;
        try {
            next = await probe(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            throw;
        }
        catch (Exception exception) {
            failure = exception;
        }

        if (next is int adopted) {
            // A journal already holds the exact numbers of its pending batches; without one,
            // the server's number only ever moves the local one forward.
            if (Journal is null && adopted > _seq) _seq = adopted;
            _serverSeq = null;
            Trace?.Invoke($"seq согласован с сервером: {_seq}");
            return true;
        }

        // No answer: a periodic flush waits for a few attempts; after that, or on a final
        // flush, the local number is used.
        if (!final && ++_serverSeqFailures < ServerSeqMaxFailures) {
            // Marking the data as undelivered keeps the pending state visible while the flush is
            // held back.
            _undelivered = true;
            if (failure != null) LastError = failure;
            Trace?.Invoke("seq у сервера не получен, отправка ждёт: " + (failure?.Message ?? "нет номера"));
            return false;
        }
        _serverSeq = null;
        Trace?.Invoke($"seq у сервера не получен ({failure?.Message ?? "нет номера"}) — шлю со своим {_seq}, сервер склеит повтором");
        return true;
    }

    /// <summary>
    /// Completes once no flush is in progress.
    /// </summary>
    public async Task WaitIdleAsync(CancellationToken ct = default) {
        // Taking and releasing the gate at once just waits for any running flush to finish.
        await _gate.WaitAsync(ct);
        _gate.Release();
    }

    async void OnTick(object? sender, System.Timers.ElapsedEventArgs e) {
        try {
            await FlushAsync();
        }
        catch (Exception ex) {
            CrashLog.Write("TrackUploader.OnTick", ex);
        }
    }

    public Task FlushAsync(CancellationToken ct = default) => FlushAsync(false, ct);

    /// <summary>
    /// A final flush waits for an in-flight tick instead of giving up on it, and keeps sending
    /// until the queue is empty or a send fails.
    /// </summary>
    public async Task FlushAsync(bool final, CancellationToken ct = default) {
        if (_closed || _disabled || _sessionId.Length == 0) return;
        // Cancellation must reach a waiting final flush, so a stalled send cannot hold it forever.
        if (final) await _gate.WaitAsync(ct);
        else if (!await _gate.WaitAsync(0, ct)) return;
        try {
            // A flight interrupted by a crash continues at the server's counter.
            if (!await AgreeSeqAsync(final, ct)) return;
            if (Journal?.SkipIntent is not null && !await ResumeSkipAsync(ct)) return;
            // A periodic flush sends one pass; a final flush repeats until a pass sends nothing or
            // fails.
            while (!_closed && await FlushOnceAsync(ct) && final) { }
        }
        finally {
            _gate.Release();
        }
    }

    /// <summary>Whether the Recovery rejection dialog can currently be opened.</summary>
    internal RecoveryService.RejectionKind? SkipInspectable =>
        !_closed && !_disabled && Journal is not null && RecoveryStartedAt is not null && _skipSnapshot is not null
            ? LastError is ApiException { StatusCode: 413 } ? RecoveryService.RejectionKind.TooLarge
            : LastError is ApiException { StatusCode: 400, Code: "BAD_BATCH" } ? RecoveryService.RejectionKind.BadBatch
            : null
            : null;

    /// <summary>Asks the server for a skip snapshot of the current prepared batch.</summary>
    internal async Task<SkipOffer> InspectSkipAsync(CancellationToken ct = default) {
        await _gate.WaitAsync(ct);
        try {
            // The checks are repeated under the gate, since a flush may have changed the state
            // after the caller read SkipInspectable.
            if (!SkipInspectable.HasValue || Journal is null || RecoveryStartedAt is not { } startedAt || _skipSnapshot is not { } snapshot) {
                throw new InvalidOperationException("No rejected recovery batch to inspect");
            }
            var approval = await TrackSkipDecision.InspectAsync(
                Journal,
                (seq, token) => snapshot(_sessionId, seq, startedAt, token),
                ct);
            return new(Journal, Journal.Prepared, approval);
        }
        finally {
            _gate.Release();
        }
    }

    /// <summary>Durably approves the exact snapshot the user viewed, then confirms the skip of that same prepared batch.</summary>
    internal async Task ConfirmSkipAsync(SkipOffer offer, CancellationToken ct = default) {
        await _gate.WaitAsync(ct);
        try {
            // The offer must still refer to the same journal and prepared batch the user viewed;
            // any change in between invalidates the approval.
            if (_closed || _disabled || !ReferenceEquals(Journal, offer.Journal) || !ReferenceEquals(Journal.Prepared, offer.Prepared) ||
                RecoveryStartedAt is null || _skipConfirm is null || (JournalFailed?.Invoke() ?? false)) {
                throw new InvalidOperationException("Recovery offer is no longer current");
            }
            try {
                // The approval is persisted before the confirm is sent, so a crash between the two
                // can resume the skip from the journal.
                Journal.ApproveSkip(offer.Snapshot);
            }
            catch (System.IO.IOException exception) {
                JournalWriteFailed?.Invoke(exception);
                throw;
            }
            if (!await ResumeSkipAsync(ct)) throw LastError ?? new System.IO.IOException("Recovery decision not confirmed");
        }
        finally {
            _gate.Release();
        }
    }

    async Task<bool> ResumeSkipAsync(CancellationToken ct) {
        var journal = Journal;
        var prepared = journal?.Prepared;
        if (prepared is null || journal.SkipIntent is null || !RecoveryStartedAt.HasValue ||
            _skipConfirm is null || (JournalFailed?.Invoke() ?? false)) return false;
        var (points, events) = _drain();
        var sop = DrainSop?.Invoke() ?? new List<double?[]>();
        try {
            // The live queue must begin with exactly the prepared batch before the skip is
            // confirmed; otherwise removing its counts below would discard the wrong elements.
            if (!SequenceStartsWith(points, prepared.Points) ||
                !SequenceStartsWith(events, prepared.Events) ||
                !SequenceStartsWith(sop, prepared.Sop?.Samples ?? [])) {
                throw new System.IO.InvalidDataException("Live queue conflicts with the prepared batch");
            }
            await TrackSkipDecision.SendApprovedAsync(
                journal,
                (seq, hash, token) => _skipConfirm(_sessionId, seq, RecoveryStartedAt.Value, hash, token),
                ct,
                JournalWriteFailed);
            // The skipped batch's elements are cut from the front only after the server confirms;
            // the finally block then requeues the rest, and on failure it requeues everything.
            points.RemoveRange(0, prepared.Points.Count);
            events.RemoveRange(0, prepared.Events.Count);
            sop.RemoveRange(0, prepared.Sop?.Samples.Count ?? 0);
            _seq = journal.NextSeq;
            _undelivered = false;
            LastError = null;
            return true;
        }
        catch (Exception exception) {
            _undelivered = true;
            LastError = exception;
            return false;
        }
        finally {
            _requeue(points, events);
            RequeueSop?.Invoke(sop);
        }
    }

    /// <summary>Drops the recovery journal, if its owner agrees.</summary>
    internal async Task<bool> AbandonJournalAsync(Exception reason, CancellationToken ct = default) {
        await _gate.WaitAsync(ct);
        try { return TryAbandonJournal(reason); } finally { _gate.Release(); }
    }

    /// <summary>
    /// A batch the server refuses outright would be refused again, so it is held instead of
    /// retried — with an explicit note. Left in the queue it would block every later batch.
    /// </summary>
    void Hold(List<double[]> points, List<TrackEventDto> events, List<double?[]> sop, Exception reason) {
        bool first;
        (int Points, int Events, int Sop) held;
        lock (_heldGate) {
            var was = _held;
            first = was.Points == 0 && was.Events == 0 && was.Sop == 0;
            // Counts accumulate across refusals; the first flag is true only when all three counts
            // were zero before.
            _held = held = (was.Points + points.Count, was.Events + events.Count, was.Sop + sop.Count);
        }
        _undelivered = false;
        LastError = reason;
        Log?.Invoke(Loc.T("track.badBatch", ("points", points.Count), ("events", events.Count), ("message", reason.Message)));
        // The handler learns whether this is the first refusal; its exceptions are ignored.
        try { Rejected?.Invoke(held, first); } catch { }
    }

    bool TryAbandonJournal(Exception reason) {
        if (Journal is null || AbandonJournal?.Invoke(reason) != true) return false;
        Journal = null;
        JournalBarrier = null;
        JournalFailed = null;
        RecoveryStartedAt = null;
        Log?.Invoke(Loc.T("track.journalAbandoned"));
        return true;
    }

    async Task<bool> FlushOnceAsync(CancellationToken ct) {
        var (points, events) = _drain();
        var sop = DrainSop?.Invoke() ?? new List<double?[]>();
        try {
            if (Journal is not null) {
                // A failed journal is offered for abandonment first; if the owner refuses, the
                // barrier below still runs and may throw.
                if (JournalFailed?.Invoke() ?? false) TryAbandonJournal(new System.IO.IOException("Recovery journal storage failed"));
            }
            if (Journal is not null) await (JournalBarrier?.Invoke(ct) ?? Task.CompletedTask);
        }
        catch (Exception exception) when (exception is System.IO.IOException && TryAbandonJournal(exception)) { }
        catch {
            _requeue(points, events);
            RequeueSop?.Invoke(sop);
            throw;
        }
        if (Journal is { } journal) {
            // Never fall back to the drained snapshot: the journal's persisted prefix is what gets sent.
            var (journalPoints, journalEvents, journalSop) = journal.Pending();
            // A journal shorter than the live queue in any of the three parts means some drained
            // data was never persisted; sending would break the exact-batch rule, so the journal
            // is abandoned or the flush fails with the data requeued.
            if (journalPoints.Count < points.Count || journalEvents.Count < events.Count || journalSop.Count < sop.Count) {
                var exception = new System.IO.IOException(
                    "Recovery journal prefix is incomplete: " +
                    $"journal {journalPoints.Count}/{journalEvents.Count}/{journalSop.Count}, " +
                    $"queue {points.Count}/{events.Count}/{sop.Count}");
                if (!TryAbandonJournal(exception)) {
                    _requeue(points, events);
                    RequeueSop?.Invoke(sop);
                    throw exception;
                }
            }
            else {
                // The journal's copies replace the drained ones, in the drained counts, so the
                // batch sent is the one that was persisted even if the live queue holds
                // equal-looking values.
                points = [.. journalPoints.Take(points.Count)];
                events = [.. journalEvents.Take(events.Count)];
                sop = [.. journalSop.Take(sop.Count)];
            }
        }
        if (Journal is null) {
            // Without a journal, points holding NaN or infinity are dropped before sending;
            // journaled points are left exactly as persisted.
            var removed = points.RemoveAll(p => !p.All(double.IsFinite));
            if (removed > 0) {
                Log?.Invoke(Loc.T("track.nonFiniteDropped", ("count", removed)));
                Trace?.Invoke($"выброшено точек трека с NaN или бесконечностью: {removed}");
            }
        }

        var gapsList = Journal?.PendingGaps().ToList() ?? [];
        // More than 256 gaps cannot be carried in one summary, so sending stops and all drained
        // data goes back to the queue.
        if (Journal?.AllGaps().Count > 256) {
            _requeue(points, events);
            RequeueSop?.Invoke(sop);
            _undelivered = true;
            LastError = new System.IO.InvalidDataException("Recovery gap limit exceeded");
            return false;
        }

        // Returning false here also ends a final flush's loop when nothing is left to send.
        if (points.Count == 0 && events.Count == 0 && sop.Count == 0 && gapsList.Count == 0 &&
            Journal?.Prepared is null) return false;

        while (points.Count > 0 || events.Count > 0 || sop.Count > 0 || gapsList.Count > 0 ||
               Journal?.Prepared is not null) {
            var journalPrepared = Journal?.Prepared;
            // With a prepared batch in the journal, its exact sizes are re-taken from the queue so
            // the resend matches it element for element; otherwise the halved caps apply.
            var pts = Take(points, journalPrepared?.Points.Count ?? Cap(MaxPointsPerBatch));
            var evs = Take(events, journalPrepared?.Events.Count ?? Cap(MaxEventsPerBatch));
            var sopPart = Take(sop, journalPrepared is not null ? journalPrepared.Sop?.Samples.Count ?? 0 : Cap(MaxSopPerBatch));
            var prepared = journalPrepared ?? new TrackBatchDto {
                Seq = _seq,
                Points = pts,
                Events = evs,
                Sop = sopPart.Count > 0 ? new SopTelemetryDto { Samples = sopPart } : null,
                RecoveryGapSummary = gapsList.Count > 0
                    ? new RecoveryGapSummaryDto { HasGaps = true, Intervals = [.. gapsList.Take(256)] }
                    : null,
            };
            try {
                // An open import or a failed journal store blocks sending, since nothing could be
                // recorded as prepared or acknowledged.
                if (JournalFailed?.Invoke() == true || Journal?.ImportOpen == true) {
                    throw new System.IO.IOException("Recovery journal unavailable");
                }
                try { Journal?.Prepare(prepared); }
                catch (System.IO.IOException exception) {
                    JournalWriteFailed?.Invoke(exception);
                    throw;
                }
                // A separate DTO is sent so the recovery fields never get written into the
                // journal's prepared batch.
                var source = Journal is not null || RecoveryStartedAt.HasValue
                    ? new TrackBatchDto {
                        Seq = prepared.Seq,
                        Points = prepared.Points,
                        Events = prepared.Events,
                        Sop = prepared.Sop,
                        RecoveryGapSummary = prepared.RecoveryGapSummary,
                        RecoveryStartedAt = RecoveryStartedAt,
                        ExactBatch = Journal is null ? null : true,
                    }
                    : prepared;
                var ack = await _send(_sessionId, source, ct);
                if (ack is not null && !ack.Ok) {
                    throw new System.IO.IOException("Track not acknowledged");
                }
                // With a journal, only a batch the server confirms as exactly this one counts as
                // delivered; otherwise the queue stays untouched for a later attempt.
                if (Journal is not null && ack?.ExactAccepted != true) {
                    throw new System.IO.IOException("Server did not confirm the exact track batch");
                }
                // With a journal, any server-side truncation counts as failure, because the
                // journal would otherwise acknowledge points the server did not store.
                if (Journal is not null && ack?.Dropped is { } d && (d.Points > 0 || d.Events > 0 || d.Sop > 0)) {
                    ReportTruncation(ack);
                    throw new System.IO.IOException("Track was truncated by server");
                }
                // The journal is acknowledged before the sequence number advances; if the write
                // fails, the same seq is retried and the server sees a repeat rather than a gap.
                try { Journal?.Acknowledge(_seq); }
                catch (System.IO.IOException exception) {
                    JournalWriteFailed?.Invoke(exception);
                    throw;
                }
                // Only the gap intervals actually sent, at most 256, are removed; any remaining
                // ones go with the next batch.
                gapsList.RemoveRange(0, prepared.RecoveryGapSummary?.Intervals.Count ?? 0);
                _seq++;
                _undelivered = false;
                LastError = null;
                // The restored note is logged only on the transition back from a lost link.
                if (_link.Ok()) Log?.Invoke(Loc.T("track.restored"));
                // The server may have dropped part of the batch; say so once.
                ReportTruncation(ack);
            }
            catch (ApiException ex) when (ex.StatusCode == 400 && ex.Code == "SESSION_CLOSED") {
                // The session was closed on the server, so every later batch would fail the same
                // way: put the points back and stop sending.
                pts.AddRange(points);
                evs.AddRange(events);
                _requeue(pts, evs);
                sopPart.AddRange(sop);
                RequeueSop?.Invoke(sopPart);
                _disabled = true;
                Log?.Invoke(Loc.T("track.disabled", ("message", ex.Message)));
                return false;
            }
            catch (ApiException ex) when (ex.StatusCode == 413 && _halvings < MaxHalvings && (pts.Count > 1 || evs.Count > 1 || sopPart.Count > 1)) {
                // Too big for the server — halve and retry while some part still has more than one element.
                try { Journal?.Reject(_seq); }
                catch (System.IO.IOException exception) {
                    JournalWriteFailed?.Invoke(exception);
                    pts.AddRange(points);
                    evs.AddRange(events);
                    sopPart.AddRange(sop);
                    _requeue(pts, evs);
                    RequeueSop?.Invoke(sopPart);
                    _undelivered = true;
                    LastError = exception;
                    return false;
                }
                catch (Exception) {
                    pts.AddRange(points); evs.AddRange(events); sopPart.AddRange(sop);
                    _requeue(pts, evs); RequeueSop?.Invoke(sopPart);
                    _undelivered = true; LastError = ex; return false;
                }
                // The halved batch's elements go back to the front of the drained lists so the
                // next pass takes the smaller slice from the same start.
                points.InsertRange(0, pts);
                events.InsertRange(0, evs);
                sop.InsertRange(0, sopPart);
                _halvings++;
                Log?.Invoke(Loc.T("track.shrunk", ("points", Cap(MaxPointsPerBatch))));
                continue;
            }
            catch (ApiException ex) when (ex.StatusCode == 400 && ex.Code == "BAD_BATCH") {
                // Refused as a whole, every time — it must be held, not retried (there would be no end to it).
                if (Journal is not null) {
                    // With a journal the batch stays queued, so it can be inspected and skipped.
                    pts.AddRange(points);
                    evs.AddRange(events);
                    sopPart.AddRange(sop);
                    _requeue(pts, evs);
                    RequeueSop?.Invoke(sopPart);
                    _undelivered = true;
                    LastError = ex;
                    Log?.Invoke(Loc.T("track.badBatch", ("points", pts.Count), ("events", evs.Count), ("message", ex.Message)));
                    return false;
                }
                Hold(pts, evs, sopPart, ex);
                continue;
            }
            catch (ApiException ex) when (ex.StatusCode == 413 && Journal is null) {
                // Still too large after halving, or a single element: hold it rather than retry forever.
                Hold(pts, evs, sopPart, ex);
                continue;
            }
            catch (Exception ex) when (Journal is null && _rejectedLossApproved && !ApiFailure.IsTransient(ex)) {
                // Once the loss has been approved, a non-transient failure is held rather than retried.
                Hold(pts, evs, sopPart, ex);
                continue;
            }
            catch (Exception ex) {
                pts.AddRange(points);
                evs.AddRange(events);
                _requeue(pts, evs);
                sopPart.AddRange(sop);
                RequeueSop?.Invoke(sopPart);
                _undelivered = true;
                LastError = ex;
                // The link state reports loss only after repeated failures, so a single blip logs
                // nothing.
                if (_link.Fail()) {
                    Log?.Invoke(Loc.T("track.lost", ("message", ex.Message)));
                }
                return false;
            }
        }
        return true;
    }
    void ReportTruncation(TrackAckDto? ack) {
        var d = ack?.Dropped;
        if (d is null || (d.Points == 0 && d.Events == 0 && d.Sop == 0)) return;
        // One notice per session; Start clears the flag.
        if (_truncationReported) return;
        _truncationReported = true;
        Log?.Invoke(Loc.T("track.truncated", ("points", d.Points), ("events", d.Events)));
        if (d.Sop > 0) Log?.Invoke(Loc.T("sop.truncated", ("count", d.Sop)));
    }

    /// <summary>
    /// Each 413 halves the caps: 1800 points become 900, 450, 225 and so on; the floor of one keeps
    /// a batch from ever becoming empty. After 12 halvings 1800 &gt;&gt; 12 is 0, which the floor
    /// turns into 1.
    /// </summary>
    int Cap(int max) => Math.Max(1, max >> _halvings);

    static List<T> Take<T>(List<T> src, int n) {
        var k = Math.Min(n, src.Count);
        var part = src.GetRange(0, k);
        src.RemoveRange(0, k);
        return part;
    }

    public void Dispose() {
        _closed = true;
        _timer.Stop();
        _timer.Dispose();
    }

    internal static bool SequenceStartsWith<T>(IReadOnlyList<T> all, IReadOnlyList<T> prefix) =>
        prefix.Count <= all.Count &&
        prefix.Select((value, i) => JsonSerializer.Serialize(value, ApiClient.JsonOpts) ==
            JsonSerializer.Serialize(all[i], ApiClient.JsonOpts)).All(x => x);

    internal sealed record SkipOffer(RecoveryJournal Journal, TrackBatchDto Prepared, TrackSkipSnapshot Snapshot);
}

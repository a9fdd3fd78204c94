/*
 * Replays on-disk recovery journals of started flights against the current server. Each journal
 * whose base URL matches the client is handled under an async lock for its (server, session) pair.
 * The server's session state and account are checked against the journal header, any queued track
 * tail is resent through a TrackUploader, and then the recorded completion is filed. DeliverAsync
 * does the core work; RunOnceAsync and DeliverHeldAsync wrap it with failure-series tracking and,
 * when it returns references, with journal removal through RecoveryCleanup. Static path-keyed
 * dictionaries hold timing state across calls. Rejected batches and finally refused reports go to
 * optional callbacks, and the skip methods re-open a rejected batch under the same lock.
 */
using ValdaTec.Api;

namespace ValdaTec.Flight;

/// <summary>
/// Восстановление начатых полётов по журналам на диске: досылает неотправленный хвост трека,
/// сдаёт записанное завершение и снимает журнал, когда он больше не нужен.
/// </summary>
internal static class RecoveryService
{
    /// <summary>
    /// IOException HResult values that RunOnceAsync swallows without recording anything, so such a
    /// journal is simply tried again on the next pass, with no failure series and no backoff.
    /// </summary>
    private const int SharingViolation = -2147024864;
    private const int LockViolation = -2147024863;

    /// Что одна попытка восстановления сделала с журналом.
    internal enum DeliveryStatus
    {
        /// Отчёт принят: номер полёта и состояние в ответе.
        Filed,
        /// Сдавать нечего, журнал снимается.
        NothingToFile,
        /// Сервер окончательно отказал в завершении, повторять бессмысленно.
        /// Журнал снимается после того, как отчёт сохранён на диск.
        Refused,
        /// Выполнение не доведено до конца или осталось что-то неотправленное:
        /// журнал нужен для продолжения.
        Pending,
    }

    /// <summary>
    /// Guards Gates and every change to GateEntry.References. The semaphore is also released under
    /// it, so the count drop and the dictionary removal happen together.
    /// </summary>
    private static readonly object GateLock = new();
    /// <summary>
    /// Holds one entry per (server, session) pair that is currently held or awaited. An entry is
    /// removed when its last reference goes, so the dictionary holds only live keys.
    /// </summary>
    private static readonly Dictionary<(string Server, string Session), GateEntry> Gates = new();
    private sealed class GateEntry
    {
        /// <summary>
        /// Counts the callers that hold or wait on Semaphore. It is raised before waiting, so a
        /// concurrent Release cannot remove the entry while another caller is about to wait on it.
        /// </summary>
        internal int References;
        /// <summary>
        /// Binary async semaphore: at most one holder per key at a time.
        /// </summary>
        internal readonly SemaphoreSlim Semaphore = new(1, 1);
    }
    /// <summary>
    /// Returned to the lock holder. Disposing it releases the semaphore and drops the reference.
    /// </summary>
    private sealed class SessionLease(
        (string Server, string Session) key, GateEntry entry) : IDisposable
    {
        /// <summary>
        /// Set to 1 on the first Dispose through Interlocked.Exchange, so a repeated Dispose
        /// releases nothing. A second release would over-count the semaphore and take References
        /// below the number of real users.
        /// </summary>
        private int _released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) Release(key, entry, held: true);
        }
    }
    /// Общий замок на пару (сервер, сессия). Счётчик ссылок растёт до ожидания и убывает при
    /// освобождении или отмене, так что пустой ключ в словаре не остаётся.
    internal static async Task<IDisposable> LockSessionAsync(
        string server, string session, CancellationToken ct = default)
    {
        var key = (server, session);
        GateEntry entry;
        lock (GateLock)
        {
            // The first caller for a key creates the entry; later callers for the same key share
            // its semaphore.
            if (!Gates.TryGetValue(key, out entry)) Gates[key] = entry = new();
            entry.References++;
        }
        // If the wait is cancelled or fails, the reference taken above is returned with held:
        // false, so the semaphore is not released by a caller that never acquired it. The
        // exception still propagates.
        try { await entry.Semaphore.WaitAsync(ct); }
        catch { Release(key, entry, held: false); throw; }
        return new SessionLease(key, entry);
    }
    /// <summary>
    /// Called with held: true from a lease and with held: false from a failed wait.
    /// </summary>
    private static void Release((string Server, string Session) key,
        GateEntry entry, bool held)
    {
        lock (GateLock)
        {
            if (held) entry.Semaphore.Release();
            // When the count reaches zero the entry is dropped, and a later LockSessionAsync for
            // the same key creates a fresh one.
            if (--entry.References == 0) Gates.Remove(key);
        }
    }

    /// <summary>
    /// Fingerprint of a prepared track batch: SHA-256 over its JSON form, serialized with
    /// ApiClient.JsonOpts and rendered as uppercase hex. RejectedBatch carries it, and
    /// OpenIssueAsync compares it to detect that the journal's prepared batch has changed since the
    /// rejection.
    /// </summary>
    private static string BatchHash(TrackBatchDto batch) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(batch, ApiClient.JsonOpts)));

    /// Разовый проход по журналам каталога для текущего сервера. Каждый журнал обрабатывается
    /// под замком своей сессии; ошибка одного журнала не мешает остальным.
    public static async Task RunOnceAsync(ApiClient api, string directory, CancellationToken ct = default,
        Action<RejectedBatch>? rejected = null, Action<UndeliveredReport>? undelivered = null)
    {
        // A missing directory means there is nothing to recover; it is not an error.
        if (!Directory.Exists(directory)) return;
        // One PassOwner per pass, so GetMeAsync succeeds at most once for all journals of the
        // pass.
        var pass = new PassOwner(api);
        // Files are filtered by name pattern and then by RecoveryJournal.IsJournalFile. The
        // enumeration is lazy, so files are listed as the loop advances.
        var files = Directory.EnumerateFiles(directory, "recovery-*.jsonl")
            .Where(RecoveryJournal.IsJournalFile);
        foreach (var file in files)
        {
            // Cancellation is checked between journals: a cancelled pass stops before opening the
            // next file.
            ct.ThrowIfCancellationRequested();
            // Журнал, чья прошлая ошибка ещё в паузе повтора, пропускается до её конца.
            if (FailureDeferred(file)) continue;
            try
            {
                var h = RecoveryJournal.ReadHeader(file);
                // Journals written for another server are skipped untouched by this pass.
                if (!string.Equals(h.BaseUrl, api.BaseUrl, StringComparison.Ordinal)) continue;
                // The lock is taken after the header read because its key comes from the header.
                // It stays held through delivery and deletion.
                using var sessionLease = await LockSessionAsync(h.BaseUrl, h.SessionId, ct);
                var references = await RecoverOneAsync(api, file, ct, rejected, undelivered, pass);
                // Non-null references mean the journal may be removed. If RecoveryCleanup declines
                // to delete it, the inert-check marks are forgotten so the next pass checks it at
                // once.
                if (references != null && !RecoveryCleanup.DeleteJournal(file, references))
                    ForgetInertCheck(file);
                // Reaching this line, with any delivery status, ends the file's failure series.
                EndFailureSeries(file);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (IOException ex) when (ex.HResult is SharingViolation or LockViolation) { }
            // Ошибка одного журнала не останавливает проход: она записывается один раз за серию,
            // а журнал ждёт следующей попытки.
            catch (Exception ex) { NoteFailure(file, ex); }
        }
    }

    /// Конечные ответы завершения, после которых закрытый журнал больше не предъявляется.
    private static readonly HashSet<string> FinalCompleteCodes = new(StringComparer.Ordinal)
    {
        "COMPLETE_NO_LANDING_DATA", "COMPLETE_WINDOW_EXPIRED",
        "COMPLETE_SESSION_FINISHED", "COMPLETE_WRONG_ROUTE",
    };

    /// <summary>
    /// Maps a completion failure to a retry policy, and the order of the checks matters.
    /// Cancellation and transient errors give RetryNow. A non-API exception gives RetryLater, and a
    /// 401 gives RetryNow even when its code is listed as final. A listed final code, or status
    /// 404, 413 or 422, gives Final; everything else gives RetryLater. Example: an ApiException
    /// with status 500 and no code gives RetryLater.
    /// </summary>
    internal static CompleteOutcome Classify(Exception ex)
    {
        if (ex is OperationCanceledException || ApiFailure.IsTransient(ex)) return CompleteOutcome.RetryNow;
        if (ex is not ApiException apiError) return CompleteOutcome.RetryLater;
        if (apiError.StatusCode == 401) return CompleteOutcome.RetryNow;
        if (apiError.Code != null && FinalCompleteCodes.Contains(apiError.Code)) return CompleteOutcome.Final;
        return apiError.StatusCode is 404 or 413 or 422
            ? CompleteOutcome.Final
            : CompleteOutcome.RetryLater;
    }

    /// Срок, после которого отказ в завершении неясного рода считается окончательным.
    internal static readonly TimeSpan UnknownRefusalFinalAfter = TimeSpan.FromHours(24);
    /// <summary>
    /// Time of the first RetryLater refusal per journal path, compared case-insensitively. The
    /// entry is removed when the report is filed or finally refused.
    /// </summary>
    private static readonly Dictionary<string, DateTime> FirstRefusal =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Moves a recorded first-refusal time by the given offset so that tests can age it past
    /// UnknownRefusalFinalAfter. Does nothing for a path with no entry.
    /// </summary>
    internal static void ShiftFirstRefusalForTest(string path, TimeSpan by)
    {
        lock (FirstRefusal)
        {
            if (FirstRefusal.TryGetValue(path, out var first))
                FirstRefusal[path] = first + by;
        }
    }

    /// <summary>
    /// Current failure series per journal path. It sets the retry pause and keeps repeated
    /// identical errors out of the crash log.
    /// </summary>
    private static readonly Dictionary<string, FailureSeries> Failures =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pause after the nth consecutive identical non-transient failure; the last step repeats.
    /// Example: the third failure waits 5 minutes, and the seventh and later ones wait 1 hour.
    /// </summary>
    internal static readonly TimeSpan[] FailureBackoff =
    {
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1),
    };

    private sealed class FailureSeries
    {
        /// <summary>
        /// Number of consecutive failures with the same Print.
        /// </summary>
        public int Count;
        /// <summary>
        /// Earliest time the journal is tried again. MinValue, set for transient errors, means no
        /// pause.
        /// </summary>
        public DateTime NextAt;
        /// <summary>
        /// UTC time of the latest failure, shown in the series summary.
        /// </summary>
        public DateTime Last;
        /// <summary>
        /// Exception type and message. A different print starts a new series.
        /// </summary>
        public string Print = "";
    }

    /// <summary>
    /// Drops the status and reason; RunOnceAsync needs only the references that allow removal.
    /// </summary>
    private static async Task<IReadOnlyList<string>?> RecoverOneAsync(ApiClient api, string path,
        CancellationToken ct, Action<RejectedBatch>? rejected, Action<UndeliveredReport>? undelivered = null,
        PassOwner? pass = null)
        => (await DeliverAsync(api, path, ct, rejected, undelivered, pass)).References;

    /// <summary>
    /// Pending carries no report and no references, so callers never delete the journal on it.
    /// </summary>
    private static Delivery Pending(string why) => new(DeliveryStatus.Pending, null, null, why);

    /// Лежит ли в журнале записанное, но ещё не поданное завершение.
    internal static bool HoldsUndeliveredSubmission(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            var h = RecoveryJournal.ReadHeader(path);
            using var j = RecoveryJournal.Open(path, h.SessionId, h.BaseUrl, h.IsFree, h.Seq, h.OwnerId);
            // A completion is recorded but the journal is not yet terminal, so it has not been
            // marked as filed.
            return !j.Terminal && j.Completion != null;
        }
        catch (Exception)
        {
            // Any failure to read or open the journal counts as holding nothing.
            return false;
        }
    }

    /// Разовая доставка одного журнала: ошибка отмечается в серии, подтверждённый журнал снимается.
    internal static async Task<Delivery> DeliverHeldAsync(ApiClient api, string path,
        CancellationToken ct, Action<RejectedBatch>? rejected = null, Action<UndeliveredReport>? undelivered = null)
    {
        Delivery d;
        // Passes no PassOwner, so DeliverAsync asks the server for the account itself.
        try { d = await DeliverAsync(api, path, ct, rejected, undelivered, null); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // The failure is recorded for backoff and returned as Pending instead of thrown; only
            // the caller's cancellation propagates.
            NoteFailure(path, ex);
            return Pending(ex.Message);
        }
        // Any returned delivery ends the failure series before the journal is possibly deleted.
        EndFailureSeries(path);
        var r = d.References;
        if (r != null && !RecoveryCleanup.DeleteJournal(path, r)) ForgetInertCheck(path);
        return d;
    }

    private static async Task<Delivery> DeliverAsync(ApiClient api, string path,
        CancellationToken ct, Action<RejectedBatch>? rejected, Action<UndeliveredReport>? undelivered,
        PassOwner? pass)
    {
        var h = RecoveryJournal.ReadHeader(path);
        // A journal for another server, or one whose owner id is not a GUID, is left pending.
        if (!string.Equals(h.BaseUrl, api.BaseUrl, StringComparison.Ordinal)
            || !Guid.TryParse(h.OwnerId, out var owner))
            return Pending("journal still needed");
        // The owner is normalized to the GUID "D" format before the journal is opened.
        using var j = RecoveryJournal.Open(path, h.SessionId, h.BaseUrl, h.IsFree, h.Seq, owner.ToString("D"));
        // References are computed up front, and every non-pending outcome carries them so the
        // caller can delete the journal.
        var refs = RecoveryCleanup.UnconfirmedReferences(j);

        // Terminal and not discarded means already filed, so nothing is left to do.
        if (j.Terminal && !j.Discarded)
            return new Delivery(DeliveryStatus.NothingToFile, null, refs, null);
        // Закрытый журнал проверяется на сервере не чаще раза в окно проверки.
        var closed = j.Terminal || j.ImportOpen;
        // Closed journals (terminal or with an open import) reach the server at most once per
        // InertCheckEvery. InertCheckDue also records the time of the check.
        if (closed && !InertCheckDue(path)) return Pending("journal still needed");
        // Idle means an open journal with no completion, no prepared batch, no skip intent, no
        // gaps, and no queued points, events or SOP items.
        bool idle = !closed && j.Completion == null && j.Prepared == null && j.SkipIntent == null
            && j.PendingGaps().Count == 0
            && j.Pending() is var queued
            && queued.Item1.Count + queued.Item2.Count + queued.Item3.Count == 0;
        // An idle journal whose session was recently seen abandoned is not rechecked within
        // InertCheckEvery.
        if (idle && IdleCheckSkipped(path))
            return Pending("journal still needed");
        // For open journals, the lease from LockActivatedImportEvidence is held until the method
        // returns.
        using var activeLease = closed ? null : j.LockActivatedImportEvidence();

        // With a pass, the shared account lookup is used. Without one, User is null and GetMeAsync
        // is called below.
        var lookup = pass != null
            ? await pass.GetAsync(ct)
            : (User: null, Generation: 0);
        var account = lookup.User;
        // A known account that differs from the journal owner leaves the journal pending.
        if (account is not null && Guid.TryParse(account, out var lookupOwner) && lookupOwner != owner)
            return Pending("journal still needed");
        // The generation is taken with the account. If it changes before the answers are compared,
        // sameAccount is false.
        var accountFence = lookup.User is not null ? lookup.Generation : api.AuthenticationGeneration;
        SessionStateDto state;
        TrackerMeDto me;
        try
        {
            state = await api.GetSessionStateAsync(h.SessionId, ct);
            me = account is not null
                ? new TrackerMeDto { UserId = account }
                : await api.GetMeAsync(ct);
        }
        catch (Exception) when (closed && !ct.IsCancellationRequested)
        {
            // For closed journals a lookup failure just defers. For open journals it propagates
            // into the callers' failure handling.
            return Pending("journal still needed");
        }

        // Requires an unchanged generation, the caller, the session's user and the journal owner
        // to be one GUID, and a matching session id and free flag.
        var sameAccount = accountFence == api.AuthenticationGeneration
            && Guid.TryParse(me.UserId, out var ownerId) && ownerId == owner
            && Guid.TryParse(state.UserId, out var stateId) && stateId == owner
            && state.Id == h.SessionId && state.IsFree == h.IsFree;
        // The file name must equal the name derived from the session id and the server's start
        // time. The same id with another start time is a different flight.
        var sameIdentity = state.StartedAt is DateTime started && Path.GetFileName(path).Equals(
            RecoveryJournal.FileName(h.SessionId, started), StringComparison.OrdinalIgnoreCase);
        // For open journals, this remembers whether an idle journal's session is abandoned; any
        // other answer clears the mark.
        if (!closed)
            NoteIdleAnswer(path,
                idle && sameAccount && sameIdentity
                && state.Status == "ABANDONED");
        // A booked flight whose session is abandoned and whose booking is cancelled is over, so
        // the journal can go.
        if (sameAccount && BookingCancelledForGood(state, h.IsFree))
            return new Delivery(DeliveryStatus.NothingToFile, null, refs, null);
        if (closed)
        {
            // A closed journal is never released while the account is unconfirmed.
            if (!sameAccount)
                return Pending("journal still needed");
            // A discarded journal may go when the session is another flight, is completed, or was
            // abandoned by discard; otherwise it stays.
            if (j.Discarded)
                return (!sameIdentity || state.Status == "COMPLETED"
                    || state.Status == "ABANDONED" && state.EndReason == "DISCARD")
                    ? new Delivery(DeliveryStatus.NothingToFile, null, refs, null)
                    : Pending("journal discarded");
            // An interrupted import may go only once the server shows this same flight as
            // completed.
            return (sameIdentity && state.Status == "COMPLETED")
                ? new Delivery(DeliveryStatus.NothingToFile, null, refs, null)
                : Pending("import interrupted");
        }
        // Сессия с тем же номером, но другим временем начала — другой полёт.
        if (sameAccount && state.StartedAt is DateTime && !sameIdentity)
            return new Delivery(DeliveryStatus.NothingToFile, null, refs, null);
        // For an open journal, an account mismatch, a missing start time or a missing NextSeq is
        // thrown, so callers record it as a failure.
        if (!sameAccount || !sameIdentity || state.NextSeq is not int)
            throw new InvalidDataException("Recovery session identity mismatch");
        if (!h.IsFree)
        {
            // A booked flight needs booking BOOKED, or BOOKED or COMPLETED when the session is
            // completed.
            var bookingValid = state.Status == "COMPLETED"
                ? state.BookingStatus is "BOOKED" or "COMPLETED" : state.BookingStatus == "BOOKED";
            if (!bookingValid)
                throw new InvalidDataException("Recovery booking is no longer valid");
        }

        // Landing evidence is locked only when a completion exists and either the tail was not
        // partially recovered, or the evidence acknowledged the gap with a proof equal to the
        // journal's current one. Example: a partial tail with GapAcknowledged true but a different
        // JournalGapProof gives no activation, so filing stays pending.
        using var activation = j.Completion != null
            && (!j.RecoveredPartialTail
                || j.CompletionEvidence?.GapAcknowledged == true
                    && j.CompletionEvidence.JournalGapProof == j.JournalGapProof)
            ? LandingInputSegments.LockVerifiedEvidence(path, h.SessionId,
                state.StartedAt!.Value, j.Completion.Simulator, j.CompletionEvidence)
            : null;
        bool activated = activation != null;
        var pending = j.Pending();
        // Сессия на сервере уже завершена: остаётся только сдать записанное завершение.
        if (state.Status == "COMPLETED")
        {
            if (j.Completion is null)
                return new Delivery(DeliveryStatus.NothingToFile, null, refs, null);
            // A completed session is not sent more track. Any unsent tail, gap or prepared batch,
            // or unverified evidence, keeps the journal pending.
            if (!activated || j.Prepared != null || j.PendingGaps().Count > 0
                || pending.Item1.Count + pending.Item2.Count + pending.Item3.Count > 0)
                return Pending(activated ? "track tail not delivered" : "landing evidence not verified");
            // The server's start time and the journal's next sequence are stamped on the
            // completion before it is filed.
            j.Completion.RecoveryStartedAt = state.StartedAt;
            j.Completion.RecoveryNextSeq = j.NextSeq;
            return await FileFromJournalAsync(api, path, (h.SessionId, h.IsFree),
                state.StartedAt!.Value, j, refs, undelivered, ct);
        }
        // Other statuses wait, and the status goes into the reason.
        if (state.Status is not ("ACTIVE" or "ABANDONED"))
            return Pending($"session {state.Status}");
        // An abandoned session continues only when ClosedButRecoverable accepts its end reason.
        if (state.Status == "ABANDONED"
            && !ClosedButRecoverable(state, h.IsFree))
            return Pending($"session abandoned: {state.EndReason}");
        // The server's NextSeq must equal the journal's, or be one ahead when a prepared batch
        // exists. Example: journal NextSeq 12 with a prepared batch allows 12 or 13; 14 throws.
        if (state.NextSeq < j.NextSeq
            || state.NextSeq > j.NextSeq + (j.Prepared != null ? 1 : 0))
            throw new InvalidDataException("Recovery sequence mismatch");
        // An approved skip is sent first, and the queue is re-read so the uploader sees the state
        // after it.
        if (j.SkipIntent != null)
        {
            await TrackSkipDecision.SendApprovedAsync(j,
                (seq, hash, token) => api.TrackSkipConfirmAsync(h.SessionId, seq,
                    state.StartedAt!.Value, hash, token), ct);
            pending = j.Pending();
        }
        var (points, events, sop) = pending;

        // The uploader pulls from these local lists. Draining swaps in empty lists and returns the
        // current ones, and requeueing puts unsent items back at the front in their order.
        using var uploader = new TrackUploader(api,
            () =>
            {
                var p = points;
                var e = events;
                points = new();
                events = new();
                return (p, e);
            },
            (p, e) =>
            {
                points.InsertRange(0, p);
                events.InsertRange(0, e);
            });
        // Same drain and requeue scheme for the SOP list.
        uploader.DrainSop = () =>
        {
            var s = sop;
            sop = new();
            return s;
        };
        uploader.RequeueSop = s => sop.InsertRange(0, s);
        uploader.Journal = j;
        uploader.RecoveryStartedAt = state.StartedAt;
        // Start, then Stop, then a final flush: a single delivery run that begins at the journal's
        // NextSeq.
        uploader.Start(h.SessionId, j.NextSeq);
        uploader.Stop();
        await uploader.FlushAsync(final: true, ct);
        // If a prepared batch survives and the last error is 413 or 400 BAD_BATCH, the batch is
        // reported through rejected with its seq, hash and kind. ct travels as AccountScope for
        // the later skip calls.
        if (!ct.IsCancellationRequested && j.Prepared is { } rejectedBatch
            && uploader.LastError is ApiException tr
            && (tr.StatusCode == 413 || tr.StatusCode == 400 && tr.Code == "BAD_BATCH"))
            rejected?.Invoke(new RejectedBatch(api, path, h.SessionId, state.StartedAt!.Value,
                rejectedBatch.Seq, BatchHash(rejectedBatch),
                tr.StatusCode == 413 ? RejectionKind.TooLarge : RejectionKind.BadBatch, tr.Message, ct));
        // Re-read from the journal after the flush. Leftovers, a prepared batch, gaps, or a
        // disabled or undelivered uploader keep it pending, and the last error's message is
        // appended.
        var (restPoints, restEvents, restSop) = j.Pending();
        if (uploader.Disabled || uploader.Undelivered || j.Prepared != null
            || j.PendingGaps().Count > 0
            || restPoints.Count + restEvents.Count + restSop.Count > 0)
            return Pending("track tail not delivered"
                + (uploader.LastError is { } last ? $": {last.Message}" : ""));
        if (j.Completion is null)
            return Pending("nothing to file");
        if (!activated)
            return Pending("landing evidence not verified");

        j.Completion.RecoveryStartedAt = state.StartedAt;
        j.Completion.RecoveryNextSeq = j.NextSeq;
        return await FileFromJournalAsync(api, path, (h.SessionId, h.IsFree),
            state.StartedAt!.Value, j, refs, undelivered, ct);
    }

    /// <summary>
    /// True only for a booked flight whose session is abandoned with its booking cancelled.
    /// </summary>
    internal static bool BookingCancelledForGood(SessionStateDto state, bool isFree)
        => !isFree && state.Status == "ABANDONED" && state.BookingStatus == "CANCELLED";

    /// <summary>
    /// Abandoned sessions that can still be continued: pilot abandon or cron silence, plus landed
    /// silence for free flights.
    /// </summary>
    internal static bool ClosedButRecoverable(SessionStateDto state, bool isFree)
        => state.Status == "ABANDONED"
            && (state.EndReason is "PILOT_ABANDON" or "CRON_SILENCE"
                || isFree && state.EndReason == "LANDED_SILENCE");

    /// Сдача записанного завершения из журнала. Окончательный отказ сохраняет отчёт на диск
    /// и сообщает о нём; прочие ошибки пробрасываются для повтора. Отказ неясного рода становится
    /// окончательным, если длится дольше <see cref="UnknownRefusalFinalAfter"/>.
    private static async Task<Delivery> FileFromJournalAsync(ApiClient api, string path,
        (string SessionId, bool IsFree) h, DateTime startedAt, RecoveryJournal journal,
        IReadOnlyList<string> references, Action<UndeliveredReport>? undelivered, CancellationToken ct)
    {
        try
        {
            // Free and booked flights use different completion calls.
            var pirep = h.IsFree
                ? await api.CompleteFreeAsync(h.SessionId, journal.Completion!, ct)
                : await api.CompleteAsync(h.SessionId, journal.Completion!, ct);
            // The server has already accepted the report. A failure to mark the journal done is
            // only logged, and the references still let the caller remove the journal.
            try { journal.Done(); }
            catch (Exception jex)
            {
                CrashLog.Note($"служба восстановления: отчёт {Short(h.SessionId)} принят сервером, " +
                              $"а пометка «подан» в журнал не записалась ({jex.GetType().Name}: {jex.Message}) — " +
                              $"журнал снимается без неё");
            }
            lock (FirstRefusal) FirstRefusal.Remove(path);
            return new Delivery(DeliveryStatus.Filed, pirep, references, null);
        }
        catch (Exception ex)
        when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets the caller's cancellation through. A cancellation that is not from
            // ct is classified RetryNow and rethrown.
            var outcome = Classify(ex);
            // The first RetryLater time is kept per path, and once UnknownRefusalFinalAfter has
            // passed since then, the refusal counts as final. Example: refused at 10:00 and again
            // at 10:05 a day later gives Final.
            if (outcome == CompleteOutcome.RetryLater)
            {
                DateTime first;
                lock (FirstRefusal)
                {
                    if (!FirstRefusal.TryGetValue(path, out first))
                    {
                        // Keeps the map bounded: above 1024 entries it is emptied, which restarts
                        // every first-refusal clock.
                        if (FirstRefusal.Count > 1024) FirstRefusal.Clear();
                        FirstRefusal[path] = first = DateTime.UtcNow;
                    }
                }
                if (DateTime.UtcNow - first >= UnknownRefusalFinalAfter) outcome = CompleteOutcome.Final;
            }
            // RetryNow, and RetryLater still within the window, are rethrown to the callers'
            // failure handling.
            if (outcome != CompleteOutcome.Final) throw;
            // Non-API failures are recorded with status 0.
            var status = ex is ApiException ar ? ar.StatusCode : 0;
            // The report is saved next to the journal before the journal can be removed.
            var backup = FlightBackup.AppendUndelivered(
                Path.GetDirectoryName(path)!, h.SessionId, startedAt, journal.Completion!, status,
                (ex as ApiException)?.Code, ex.Message);
            lock (FirstRefusal) FirstRefusal.Remove(path);
            CrashLog.Note($"служба восстановления: отчёт {Short(h.SessionId)} не принят сервером окончательно — " +
                          $"{(ex is ApiException ai ? ai.StatusCode.ToString() : ex.GetType().Name)} " +
                          $"{((ex as ApiException)?.Code ?? "без кода")}: {ex.Message}");
            var report = new UndeliveredReport(h.SessionId, startedAt, h.IsFree,
                ex.Message, (ex as ApiException)?.Code, backup);
            undelivered?.Invoke(report);
            // Refused still carries references, so the journal is removed after the backup has
            // been written.
            return new Delivery(DeliveryStatus.Refused, null,
                references, ex.Message, report);
        }
    }

    /// <summary>
    /// First eight characters for log lines; shorter ids are kept whole.
    /// </summary>
    private static string Short(string id) => id.Length <= 8 ? id : id[..8];

    /// Идёт ли ещё пауза повтора после прошлой ошибки этого журнала.
    private static bool FailureDeferred(string path)
    {
        lock (Failures)
            return Failures.TryGetValue(path, out var serie) && DateTime.UtcNow < serie.NextAt;
    }

    /// Для тестов: снимает паузы повтора у журналов каталога.
    internal static void ExpireFailurePausesForTest(string directory)
    {
        // Matches paths by an ordinal prefix of their full paths.
        var root = Path.GetFullPath(directory);
        lock (Failures)
            foreach (var (file, serie) in Failures)
                if (Path.GetFullPath(file).StartsWith(root, StringComparison.Ordinal))
                    serie.NextAt = DateTime.MinValue;
    }

    private static void NoteFailure(string path, Exception ex)
    {
        // Type and message identify a series; the same error text with another type counts as
        // different.
        var print = ex.GetType().FullName + ": " + ex.Message;
        var transient = ApiFailure.IsTransient(ex);
        bool emit;
        lock (Failures)
        {
            // A new series starts when there is none or the error differs, and the old one's
            // summary is logged if it had repeats.
            if (!Failures.TryGetValue(path, out var serie) || serie.Print != print)
            {
                if (serie is { Count: > 1 }) NoteSeriesEnd(path, serie);
                // Above 1024 series every one is dropped, clearing all pauses.
                if (Failures.Count > 1024) Failures.Clear();
                Failures[path] = serie = new() { Print = print };
                emit = true;
            }
            else emit = false;
            serie.Count++;
            serie.Last = DateTime.UtcNow;
            // Transient errors retry on the next pass with no pause; the others follow
            // FailureBackoff by count. Example: Count 1 waits 1 minute, Count 2 waits 2 minutes.
            serie.NextAt = transient
                ? DateTime.MinValue
                : DateTime.UtcNow + FailureBackoff[Math.Min(serie.Count - 1, FailureBackoff.Length - 1)];
        }
        // Only the first error of a series reaches the crash log, and it is written outside the
        // lock.
        if (emit) CrashLog.Write("RecoveryService", ex);
    }

    /// Завершает серию ошибок журнала и отмечает её итог, если повторов было больше одного.
    private static void EndFailureSeries(string path)
    {
        FailureSeries? ended = null;
        lock (Failures)
            if (Failures.Remove(path, out var s) && s.Count > 1) ended = s;
        if (ended != null) NoteSeriesEnd(path, ended);
    }

    /// Итог серии повторявшихся ошибок в диагностике.
    private static void NoteSeriesEnd(string path, FailureSeries f)
        => CrashLog.Note($"служба восстановления: {Short(Path.GetFileNameWithoutExtension(path).Replace("recovery-", ""))} — " +
                         $"повторено {f.Count} раз, последний в {f.Last:HH:mm:ss} UTC");

    /// Забывает время последней проверки журнала, чтобы следующая прошла сразу.
    private static void ForgetInertCheck(string path)
    {
        // Also drops the idle-abandoned mark, so an idle journal is checked again too.
        lock (InertChecked) { InertChecked.Remove(path); IdleAbandoned.Remove(path); }
    }

    /// Для тестов: сбрасывает отметки проверок, серии ошибок и первые отказы — все или только для каталога.
    internal static void ResetInertChecksForTest(string? directory = null)
    {
        lock (InertChecked)
        {
            // With no directory, every test-visible state is cleared, including the failure series
            // and first refusals.
            if (directory is null)
            {
                InertChecked.Clear();
                IdleAbandoned.Clear();
                lock (Failures) Failures.Clear();
                lock (FirstRefusal) FirstRefusal.Clear();
                return;
            }
            var root = Path.GetFullPath(directory);
            // Only keys whose full path starts with the directory's full path, by ordinal
            // comparison, are removed.
            foreach (var k in InertChecked.Keys.Concat(IdleAbandoned.Keys)
                .Where(k => Path.GetFullPath(k).StartsWith(root, StringComparison.Ordinal)).ToList())
            { InertChecked.Remove(k); IdleAbandoned.Remove(k); }
            lock (Failures)
                foreach (var k in Failures.Keys.Where(k => Path.GetFullPath(k).StartsWith(root, StringComparison.Ordinal)).ToList())
                    Failures.Remove(k);
            lock (FirstRefusal)
                foreach (var k in FirstRefusal.Keys.Where(k => Path.GetFullPath(k).StartsWith(root, StringComparison.Ordinal)).ToList())
                    FirstRefusal.Remove(k);
        }
    }

    /// Как часто закрытый или простаивающий журнал сверяется с сервером.
    internal static readonly TimeSpan InertCheckEvery = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Time of the last server check per closed journal path.
    /// </summary>
    private static readonly Dictionary<string, DateTime> InertChecked =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time an idle journal's session was last seen abandoned.
    /// </summary>
    private static readonly Dictionary<string, DateTime> IdleAbandoned =
        new(StringComparer.OrdinalIgnoreCase);
    private static bool IdleCheckSkipped(string path)
    {
        lock (InertChecked)
            return IdleAbandoned.TryGetValue(path, out var t) && DateTime.UtcNow - t < InertCheckEvery;
    }
    private static void NoteIdleAnswer(string path, bool abandoned)
    {
        lock (InertChecked)
        {
            if (!abandoned) { IdleAbandoned.Remove(path); return; }
            // Above 1024 marks they are all dropped, so every idle journal is checked again.
            if (IdleAbandoned.Count > 1024) IdleAbandoned.Clear();
            IdleAbandoned[path] = DateTime.UtcNow;
        }
    }
    /// <summary>
    /// Returns true and records now when no check happened within InertCheckEvery; otherwise
    /// returns false without updating. Example: checked at 12:00, a call at 12:07 gives false and
    /// one at 12:10 gives true.
    /// </summary>
    private static bool InertCheckDue(string path)
    {
        var now = DateTime.UtcNow;
        lock (InertChecked)
        {
            if (InertChecked.TryGetValue(path, out var last) && now - last < InertCheckEvery)
                return false;
            if (InertChecked.Count > 1024) InertChecked.Clear();
            InertChecked[path] = now;
            return true;
        }
    }

    /// Партия, отвергнутая сервером при досылке хвоста трека.
    internal sealed record RejectedBatch(ApiClient Api, string Path, string SessionId,
        DateTime StartedAt, int Seq, string BatchHash, RejectionKind Kind, string Detail,
        CancellationToken AccountScope);
    internal enum RejectionKind { BadBatch, TooLarge }

    internal enum CompleteOutcome { RetryNow, RetryLater, Final }

    /// Итог разовой доставки журнала: состояние, принятый отчёт, ссылки для снятия журнала и причина.
    internal sealed record Delivery(DeliveryStatus Status, PirepResultDto? Pirep,
        IReadOnlyList<string>? References, string? Why, UndeliveredReport? Undelivered = null);

    /// Учётная запись, однажды запрошенная за проход, используется для всех его журналов.
    private sealed class PassOwner(ApiClient api)
    {
        /// <summary>
        /// Cached after the first call, even after a failure as (null, generation). After a failed
        /// lookup, each later journal in the pass calls GetMeAsync itself.
        /// </summary>
        private (string? User, long Generation)? _known;

        public async Task<(string? User, long Generation)> GetAsync(CancellationToken ct)
        {
            if (_known is { } known) return known;
            var generation = api.AuthenticationGeneration;
            try
            {
                var me = await api.GetMeAsync(ct);
                _known = (me.UserId, generation);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { _known = (null, generation); }
            return _known.Value;
        }
    }
    internal sealed record SkipOffer(RejectedBatch Issue, TrackSkipSnapshot Snapshot);

    /// Отчёт, окончательно не принятый сервером, и путь его резервной копии.
    internal sealed record UndeliveredReport(string SessionId, DateTime StartedAtUtc,
        bool IsFree, string Message, string? Code, string? BackupPath);

    /// Открывает журнал отвергнутой партии, убедившись, что сессия, владелец и сама партия не изменились.
    private static async Task<(RecoveryJournal Journal, DateTime StartedAt)> OpenIssueAsync(
        RejectedBatch issue, CancellationToken ct)
    {
        // The header must still match the rejected batch's session, server and file name.
        var h = RecoveryJournal.ReadHeader(issue.Path);
        if (h.SessionId != issue.SessionId || h.BaseUrl != issue.Api.BaseUrl
            || !string.Equals(Path.GetFileName(issue.Path),
                RecoveryJournal.FileName(issue.SessionId, issue.StartedAt), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Recovery issue identity changed");
        if (!Guid.TryParse(h.OwnerId, out var owner))
            throw new InvalidDataException("Recovery owner is unavailable");
        // The generation is taken before the two server calls, and a change during them
        // invalidates the issue.
        var generation = issue.Api.AuthenticationGeneration;
        var state = await issue.Api.GetSessionStateAsync(issue.SessionId, ct);
        var me = await issue.Api.GetMeAsync(ct);
        var invalid = generation != issue.Api.AuthenticationGeneration
            || !Guid.TryParse(me.UserId, out var meId) || meId != owner
            || !Guid.TryParse(state.UserId, out var stateId) || stateId != owner
            || state.Id != issue.SessionId || state.IsFree != h.IsFree
            || state.StartedAt != issue.StartedAt || state.NextSeq is null
            || state.Status is not ("ACTIVE" or "ABANDONED");
        // The session must still be active or recoverably abandoned, and a booked flight must
        // still be BOOKED.
        if (invalid
            || state.Status == "ABANDONED" && !ClosedButRecoverable(state, h.IsFree)
            || !h.IsFree && state.BookingStatus != "BOOKED")
            throw new InvalidDataException("Recovery issue is no longer valid");
        var j = RecoveryJournal.Open(issue.Path, h.SessionId, h.BaseUrl, h.IsFree, h.Seq, owner.ToString("D"));
        // The prepared batch must be the same seq and hash, with no skip intent, and the server's
        // NextSeq must be in range. The journal is disposed before the throw because it is not
        // returned.
        if (j.Terminal || j.SkipIntent != null || j.Prepared is not { } prepared
            || prepared.Seq != issue.Seq || BatchHash(prepared) != issue.BatchHash
            || state.NextSeq < j.NextSeq || state.NextSeq > j.NextSeq + 1)
        {
            j.Dispose();
            throw new InvalidDataException("Recovery batch changed");
        }
        return (j, state.StartedAt!.Value);
    }

    internal static async Task<SkipOffer> InspectSkipAsync(
        RejectedBatch issue, CancellationToken ct = default)
    {
        // Either the account scope or the caller's token cancels. The session lock is held while
        // the journal is open and the snapshot is fetched.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(issue.AccountScope, ct);
        using var lease = await LockSessionAsync(
            issue.Api.BaseUrl, issue.SessionId, linked.Token);
        var (j, started) = await OpenIssueAsync(issue, linked.Token);
        using (j)
        {
            var reviewed = await TrackSkipDecision.InspectAsync(j,
                (seq, token) => issue.Api.TrackSkipSnapshotAsync(issue.SessionId, seq, started, token),
                linked.Token);
            return new(issue, reviewed);
        }
    }

    internal static async Task ConfirmSkipAsync(SkipOffer offer, CancellationToken ct = default)
    {
        var issue = offer.Issue;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(issue.AccountScope, ct);
        using var lease = await LockSessionAsync(
            issue.Api.BaseUrl, issue.SessionId, linked.Token);
        // The issue is validated again under the lock because the journal may have changed since
        // inspection. Approval is then recorded and sent.
        var (j, started) = await OpenIssueAsync(issue, linked.Token);
        using (j)
        {
            // A last cancellation check before the approval is written to the journal.
            linked.Token.ThrowIfCancellationRequested();
            j.ApproveSkip(offer.Snapshot);
            await TrackSkipDecision.SendApprovedAsync(j,
                (seq, hash, token) => issue.Api.TrackSkipConfirmAsync(
                    issue.SessionId, seq, started, hash, token), linked.Token);
        }
    }
}

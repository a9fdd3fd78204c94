/*
 * Finds the simulator's recovery anchors and chooses which flight journal, if any, can be resumed.
 * Find logs any exception and yields a None selection. Under the API's recovery-anchor key, valid
 * anchors for the simulator are checked against their journals on disk, terminal or stale ones are
 * forgotten, and descriptors go with the anchors to selection.
 */
using System.Text.Json;
using ValdaTec.Api;
namespace ValdaTec.Flight;
internal static class RecoveryAnchorResolver
{
    internal static readonly TimeSpan ResumeWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// utcNow lets a caller fix the clock; without it the current UTC time is used.
    /// </summary>
    internal static RecoveryAnchorSelection.Selection Find(ApiClient api, string directory, string simulator, DateTime? utcNow = null)
    {
        try { return FindCore(api, directory, simulator, utcNow ?? DateTime.UtcNow); }
        catch (Exception ex) { CrashLog.Write("RecoveryAnchor", ex); return new(RecoveryAnchorSelection.SelectionStatus.None, null, null); }
    }

    private static RecoveryAnchorSelection.Selection FindCore(ApiClient api, string directory, string simulator, DateTime now)
    {
        var root = Path.GetFullPath(directory);
        var store = new RecoveryAnchorStore(Path.Combine(root, "anchors"));
        return api.WithRecoveryAnchorKey(key =>
        {
            // Only stored anchors that read as Valid with a value and whose simulator matches
            // exactly are considered.
            var anchors = store.ReadAll(api.BaseUrl, key, api.VerifiedOwnerId).Where(result => result.Status == RecoveryAnchorStore.ReadStatus.Valid && result.Value is not null).Select(result => result.Value!).Where(anchor => anchor.Simulator == simulator).ToArray();
            var descriptors = new List<RecoveryAnchorSelection.DurableWalDescriptor>();
            foreach (var anchor in anchors)
            {
                var path = Path.Combine(root, RecoveryJournal.FileName(anchor.SessionId, anchor.StartedAtUtc));
                // Listed IO, parse and lookup failures are logged and skip only this anchor; other
                // exceptions escape to Find.
                try
                {
                    // An anchor whose journal file is gone is forgotten and yields no descriptor.
                    if (!File.Exists(path)) { store.Forget(anchor, key); continue; }
                    var header = RecoveryJournal.ReadHeader(path);
                    // Any mismatch between header and anchor on session, server URL, free flag or
                    // owner lands in the catch below and skips the anchor.
                    if (header.SessionId != anchor.SessionId || header.BaseUrl != anchor.ServerUrl || header.IsFree != anchor.IsFree || !Guid.TryParse(header.OwnerId, out var headerOwner) || headerOwner != Guid.Parse(anchor.OwnerId))
                        throw new InvalidDataException("Cached anchor and recovery journal do not match");
                    using var journal = RecoveryJournal.Open(path, header.SessionId, header.BaseUrl, header.IsFree, header.Seq, header.OwnerId);
                    var identity = journal.Identity ?? throw new InvalidDataException("Recovery journal has no durable flight identity");
                    // Last activity is flight start plus LastObservedSec, or the start itself when
                    // none is recorded. Example: 3600 s observed and now two hours after start
                    // gives an age of one hour.
                    var observed = identity.StartedAtUtc + TimeSpan.FromSeconds(journal.LastObservedSec ?? 0);
                    var age = now - observed;
                    var notResumable = journal.Terminal || journal.Completion is not null || !journal.CaptureActive;
                    // Only terminal or over-window journals are forgotten; a completed or inactive
                    // capture stays stored but is still flagged not resumable.
                    if ((notResumable && journal.Terminal) || age > ResumeWindow) store.Forget(anchor, key);
                    descriptors.Add(new(journal.BaseUrl, journal.OwnerId, journal.SessionId, identity.StartedAtUtc, identity.BookingId, journal.IsFree, identity.Simulator, notResumable || age > ResumeWindow, true));
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException) { CrashLog.Write("RecoveryAnchor", new InvalidDataException($"Recovery anchor skipped ({Path.GetFileName(path)}): {ex.Message}", ex)); }
            }
            return RecoveryAnchorSelection.Select(anchors, descriptors);
        });
    }
}

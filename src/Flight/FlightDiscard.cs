using ValdaTec.Api;

namespace ValdaTec.Flight;

/// <summary>
/// Deletes one flight attempt for good: the server drops the session (the booking stays the
/// pilot's), and the attempt's local recovery journal is marked discarded so it is neither
/// resumed nor filed later.
/// </summary>
public static class FlightDiscard
{
    /// <summary>One attempt of a flight the pilot may discard; a value, so it keys a set.</summary>
    public sealed record Attempt(string FlightNumber, string SessionId, string? BookingId, DateTime StartedAtUtc);

    /// <summary>
    /// The server is asked first, for this very attempt (its start time), so a refusal leaves
    /// the local journal whole. The journal is then marked discarded under the session's lock,
    /// once any recorder writing it has closed; with a booking given, a journal of another
    /// booking is refused.
    /// </summary>
    public static async Task DiscardAttemptAsync(ApiClient api, string dir, string sessionId,
        string? bookingId, DateTime startedAtUtc)
    {
        await api.DiscardAsync(sessionId, CancellationToken.None, startedAtUtc);
        var path = Path.Combine(dir, RecoveryJournal.FileName(sessionId, startedAtUtc));
        await RecoveryJournalWriter.WaitClosedAsync(path, CancellationToken.None);
        await LandingInputSegments.WaitClosedAsync(path, CancellationToken.None);
        using (await RecoveryService.LockSessionAsync(api.BaseUrl, sessionId))
        {
            if (!File.Exists(path)) return;
            var h = RecoveryJournal.ReadHeader(path);
            using var journal = RecoveryJournal.Open(path, h.SessionId, h.BaseUrl, h.IsFree, h.Seq, h.OwnerId);
            if (bookingId != null && journal.Identity is { } identity && identity.BookingId != bookingId)
                throw new InvalidDataException("The recovery journal belongs to another flight");
            journal.Discard();
        }
    }
}

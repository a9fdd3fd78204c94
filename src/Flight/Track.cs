/*
 * Verifies and replays provisional landing-input archives, stored as JSONL segment files in one
 * directory, each newer segment pointing back to its predecessor. ReadIdentity parses the metadata
 * object carried by a segment's first committed entry. ValidateIdentityAsync checks the newest
 * (tail) segment's identity against the live session and signed-in user. ValidateChainAsync walks
 * predecessor links back from the tail, hashing each file and matching it to evidence recorded in
 * its successor. ReplayIntoStageAsync locks the chain, rechecks every digest, then streams each
 * committed entry oldest-first into the caller's callbacks; any mismatch throws
 * InvalidDataException.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using ValdaTec.Api;

namespace ValdaTec.Flight;

public sealed class TrackRejectedException(string message) : Exception(message);

/// <summary>
/// Holds no static state; every method works only from its arguments, the API client and the files
/// named.
/// </summary>
internal static class UnconfirmedArchive
{
    /// <summary>
    /// Accepts only "unconfirmed-" plus a 32-digit Guid in "N" form plus ".jsonl". Both affixes
    /// must match, so the name is at least 18 characters and the slice [12..^6] cannot go out of
    /// range; for "unconfirmed-.jsonl" the slice is empty and parsing fails.
    /// </summary>
    private static bool ValidName(string name) =>
        name.StartsWith("unconfirmed-", StringComparison.Ordinal)
        && name.EndsWith(".jsonl", StringComparison.Ordinal)
        && Guid.TryParseExact(name[12..^6], "N", out _);

    internal static Identity ReadIdentity(System.Text.Json.JsonElement meta)
    {
        // Format and rule-behaviour versions are checked before any other field, so metadata from
        // another version is rejected before its other fields are read.
        if (!meta.TryGetProperty("formatVersion", out var formatVersion) || formatVersion.GetInt32() != LandingInputSegments.InputFormatVersion
            || !meta.TryGetProperty("rulesBehavior", out var rulesBehavior) || rulesBehavior.GetString() != LandingInputSegments.RulesBehaviorVersion)
            throw new InvalidDataException("Unsupported provisional recording format or rule behavior version");
        if (!meta.TryGetProperty("expectedStart", out var expectedStart) || expectedStart.ValueKind != System.Text.Json.JsonValueKind.String)
            throw new InvalidDataException("Unconfirmed archive has no server start anchor");
        if (!meta.TryGetProperty("ownerId", out var owner) || !Guid.TryParse(owner.GetString(), out var ownerId))
            throw new InvalidDataException("Unconfirmed archive has no verified owner");
        if (!meta.TryGetProperty("captureId", out var capture) || !Guid.TryParseExact(capture.GetString(), "N", out var captureId))
            throw new InvalidDataException("Unconfirmed archive has no capture identity");
        var isFree = meta.GetProperty("isFree").GetBoolean();
        if (!meta.TryGetProperty("bookingId", out var bookingId))
            throw new InvalidDataException("Unconfirmed archive has no booking identity");
        var booking = bookingId.ValueKind == System.Text.Json.JsonValueKind.Null ? null : bookingId.GetString();
        // Free sessions must have a null booking and paid sessions a non-empty one, e.g. isFree
        // true with booking "B1" fails, as does isFree false with booking "".
        if (isFree != (booking is null) || booking is not null && booking.Length == 0)
            throw new InvalidDataException("Unconfirmed archive booking is invalid");
        // Capture and owner ids are re-rendered in canonical "N" and "D" forms and the start is
        // converted to UTC, so later string and record comparisons do not depend on how the
        // archive spelled them.
        return new Identity(captureId.ToString("N"), ownerId.ToString("D"),
            meta.GetProperty("sessionId").GetString() ?? "", meta.GetProperty("baseUrl").GetString() ?? "",
            isFree, booking,
            expectedStart.GetDateTime().ToUniversalTime(), meta.GetProperty("simulator").GetString() ?? "");
    }

    /// <summary>Validates the tail's identity and start anchor against the live session and pilot before a pilot action acts.</summary>
    internal static async Task<Validated> ValidateIdentityAsync(ApiClient api, string path, CancellationToken ct = default)
    {
        // The name is checked before the file is opened, so only files following the archive
        // naming pattern are read.
        if (!ValidName(Path.GetFileName(path))) throw new InvalidDataException("Invalid unconfirmed archive name");
        UnconfirmedArchive.Identity? identity = null;
        var first = true;
        // Only the first committed entry is inspected; the flag makes the callback ignore every
        // later entry.
        var committed = LandingInputWriter.VisitCommitted(path, entry =>
        {
            if (!first) return;
            first = false;
            if (!entry.TryGetProperty("unconfirmed", out var meta)) throw new InvalidDataException("Missing unconfirmed identity");
            identity = ReadIdentity(meta);
        });
        // An ambiguous commit state, blank session or simulator, or a base URL differing from the
        // client's rejects the archive.
        if (identity is null || committed.Ambiguous
            || identity.SessionId.Length == 0 || identity.Simulator.Length == 0
            || !string.Equals(identity.BaseUrl, api.BaseUrl, StringComparison.Ordinal))
            throw new InvalidDataException("Unconfirmed archive identity is invalid");

        // The generation is captured before both awaits; if it changes during them, the session
        // state and user may come from different logins, so the result is rejected.
        var generation = api.AuthenticationGeneration;
        var state = await api.GetSessionStateAsync(identity.SessionId, ct);
        var me = await api.GetMeAsync(ct);
        // The owner must match both the current user and the session's user, and booking, free
        // flag and UTC start must equal the archive's. NextSeq must be present, an abandoned
        // session must still be recoverable, and a paid session must still be booked.
        if (generation != api.AuthenticationGeneration || !Guid.TryParse(me.UserId, out var liveOwner) || liveOwner.ToString("D") != identity.OwnerId
            || !Guid.TryParse(state.UserId, out var stateOwner) || stateOwner.ToString("D") != identity.OwnerId
            || state.Id != identity.SessionId || state.IsFree != identity.IsFree || state.BookingId != identity.BookingId
            || state.StartedAt?.ToUniversalTime() != identity.ExpectedStart || state.NextSeq is null
            || state.Status is not ("ACTIVE" or "ABANDONED")
            || (state.Status == "ABANDONED" && !RecoveryService.ClosedButRecoverable(state, identity.IsFree))
            || (!identity.IsFree && state.BookingStatus != "BOOKED"))
            throw new InvalidDataException("Unconfirmed archive no longer matches the session");
        // This method always reports an evidence gap, since only the tail was checked, not its
        // chain.
        return new Validated(identity, state, committed.Committed, EvidenceGap: true);
    }

    /// <summary>Validates the complete predecessor-linked chain before recovery or upload material.</summary>
    internal static async Task<IReadOnlyList<UnconfirmedArchive.Segment>> ValidateChainAsync(
        ApiClient api, string tailPath, CancellationToken ct = default)
    {
        // Every predecessor must sit in the tail's directory; the comparison ignores case.
        var root = Path.GetFullPath(Path.GetDirectoryName(tailPath) ?? throw new InvalidDataException());
        var current = Path.GetFullPath(tailPath);
        // The seen set stops cycles and the 256-segment cap bounds the walk.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var reversed = new List<UnconfirmedArchive.Segment>();
        // Each segment's identity must equal this one by record value equality.
        var expectedIdentity = (await ValidateIdentityAsync(api, tailPath, ct)).Identity;
        (string File, string Digest, long Count, string Checksum)? required = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (reversed.Count >= 256 || !string.Equals(Path.GetDirectoryName(current), root, StringComparison.OrdinalIgnoreCase)
                || !ValidName(Path.GetFileName(current)) || !seen.Add(current))
                throw new InvalidDataException("Invalid unconfirmed segment chain");
            string? predecessor = null;
            (string File, string Digest, long Count, string Checksum)? link = null;
            var isFirst = true;
            // The first entry must carry the identity metadata, since GetProperty throws if it is
            // absent; a later identity entry or a second previousEvidence entry rejects the
            // segment.
            var contents = LandingInputWriter.VisitCommitted(current, item =>
            {
                if (isFirst)
                {
                    isFirst = false;
                    var meta = item.GetProperty("unconfirmed");
                    if (ReadIdentity(meta) != expectedIdentity) throw new InvalidDataException("Unconfirmed segment identity mismatch");
                    if (meta.TryGetProperty("previous", out var previous) && previous.ValueKind != System.Text.Json.JsonValueKind.Null)
                        predecessor = previous.GetString();
                }
                else if (item.TryGetProperty("unconfirmed", out _)) throw new InvalidDataException("Duplicate segment identity");
                if (!item.TryGetProperty("previousEvidence", out var evidence)) return;
                if (link is not null) throw new InvalidDataException("Duplicate segment proof");
                link = (evidence.GetProperty("file").GetString() ?? "", evidence.GetProperty("digest").GetString() ?? "",
                    evidence.GetProperty("Count").GetInt64(), evidence.GetProperty("Checksum").GetString() ?? "");
            });
            // A segment counts only if it is entirely committed, unambiguous, uncorrupted and has
            // at least one identity entry.
            if (!contents.Entirely || contents.Ambiguous || contents.Corrupt || contents.Identities.Count == 0)
                throw new InvalidDataException("Unconfirmed segment is incomplete");
            await using var file = new FileStream(current, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            var digest = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
            var final = contents.Identities[^1];
            // required holds the evidence the newer segment recorded about this one; name,
            // whole-file digest, final count and checksum must all match. On the first pass (the
            // tail) it is null.
            if (required is { } expected && (expected.File != Path.GetFileName(current) || expected.Digest != digest
                || expected.Count != final.Count || expected.Checksum != final.Checksum))
                throw new InvalidDataException("Unconfirmed predecessor evidence changed");
            reversed.Add(new UnconfirmedArchive.Segment(current, digest, final.Count, final.Checksum));
            // With no predecessor this is the oldest segment; it must carry no evidence, and
            // reversing puts the list oldest-first.
            if (predecessor is null)
            {
                if (link is not null) throw new InvalidDataException("Unexpected predecessor evidence");
                reversed.Reverse();
                return reversed;
            }
            // The evidence must name the same file the previous pointer does, and that name must
            // pass the naming check.
            if (!ValidName(predecessor) || link is not { } proof || proof.File != predecessor)
                throw new InvalidDataException("Missing unconfirmed predecessor evidence");
            required = proof;
            // The predecessor name has passed the naming check, so the combined path is a plain
            // file name under root.
            current = Path.Combine(root, predecessor);
        }
    }

    /// <summary>Emits a complete digested chain only after every file and commit matched.</summary>
    internal static async Task ReplayIntoStageAsync(
        ApiClient api, string tailPath, Action<RecoveryInput> stage, CancellationToken ct = default,
        Action<DeviceAxesFile?>? deviceConfiguration = null)
    {
        var chain = await ValidateChainAsync(api, tailPath, ct);
        var streams = new List<FileStream>();
        try
        {
            // Streams are opened with FileShare.None and held until the finally block, so the
            // digests checked here describe the same open files that are replayed.
            foreach (var segment in chain)
                streams.Add(new FileStream(segment.Path, FileMode.Open, FileAccess.Read, FileShare.None, 81920, true));
            for (var i = 0; i < chain.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (Convert.ToHexString(await SHA256.HashDataAsync(streams[i], ct)) != chain[i].Digest)
                    throw new InvalidDataException("Unconfirmed segment changed before replay");
            }
            // Updated each time an entry carries identity metadata; an input arriving before any
            // such entry, or from another capture, is rejected.
            UnconfirmedArchive.Identity? verifiedOrigin = null;
            var replay = new RecoveryInputReplay(input =>
            {
                if (verifiedOrigin is null || input.CaptureId != verifiedOrigin.CaptureId)
                    throw new InvalidDataException("Captured input origin does not match its archive");
                stage(input);
            }, config =>
            {
                // A device configuration with no consumer throws instead of being dropped.
                if (config is not null && deviceConfiguration is null)
                    throw new InvalidDataException("Device configuration needs a replay consumer");
                deviceConfiguration?.Invoke(config);
            });
            for (var i = 0; i < chain.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var contents = LandingInputWriter.VisitCommitted(streams[i], item =>
                {
                    ct.ThrowIfCancellationRequested();
                    if (item.TryGetProperty("unconfirmed", out var meta)) verifiedOrigin = ReadIdentity(meta);
                    replay.Visit(item);
                });
                // The replayed commit count and final checksum must equal the values recorded when
                // the chain was validated.
                if (!contents.Entirely || contents.Ambiguous || contents.Corrupt
                    || contents.Committed != chain[i].Count || contents.Identities.Count == 0
                    || contents.Identities[^1].Checksum != chain[i].Checksum)
                    throw new InvalidDataException("Unconfirmed segment changed during replay");
            }
            // Flush runs only after every segment has passed its checks.
            replay.Flush();
        }
        finally { foreach (var stream in streams) await stream.DisposeAsync(); }
    }

    /// <summary>
    /// Compared by record value equality when chain segments are matched to the tail.
    /// </summary>
    internal sealed record Identity(string CaptureId, string OwnerId, string SessionId, string BaseUrl, bool IsFree,
        string? BookingId, DateTime ExpectedStart, string Simulator);
    internal sealed record Validated(Identity Identity, SessionStateDto State, long CommittedInputs, bool EvidenceGap);
    /// <summary>
    /// Path, whole-file SHA-256 hex digest, and the count and checksum of the segment's final
    /// identity entry.
    /// </summary>
    internal sealed record Segment(string Path, string Digest, long Count, string Checksum);
}

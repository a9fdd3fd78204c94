/*
 * Opens and checks the evidence for an import before recovery uses it. Each sealed source segment
 * is hashed against its recorded digest, its committed records are checked against the recorded
 * count and checksum, and its first record must carry this attempt's identity. The live tail must
 * carry the same identity and link back to the last sealed segment. Canonical segments from the
 * descriptor's boundary onward are hashed against their checksums. The grouped-input and
 * device-config tokens in both copies are then counted, and their common prefix is hashed and
 * compared. Open keeps the streams for VisitUnion and Dispose, and disposes them itself if any
 * check throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValdaTec.Flight;

internal sealed class RecoveryImportEvidence : IDisposable
{
    /// <summary>
    /// Sealed source segments in descriptor order, then the live tail, all owned by this instance.
    /// </summary>
    private readonly List<FileStream> _source;
    /// <summary>
    /// Canonical segments from the import boundary onward.
    /// </summary>
    private readonly List<FileStream> _canonical;
    private readonly string _captureId;

    private RecoveryImportEvidence(
        List<FileStream> source,
        List<FileStream> canonical,
        string captureId,
        bool canonicalIsLonger,
        bool hasUnknownTail,
        long commonTokens,
        long canonicalTokens)
    {
        _source = source;
        _canonical = canonical;
        _captureId = captureId;
        // True when the canonical copy has more tokens; this picks the copy that VisitUnion
        // replays.
        CanonicalIsLonger = canonicalIsLonger;
        // Set when a segment in either copy was not read entirely or was ambiguous.
        HasUnknownTail = hasUnknownTail;
        CommonTokens = commonTokens;
        CanonicalTokens = canonicalTokens;
    }

    internal bool CanonicalIsLonger { get; }
    internal bool HasUnknownTail { get; }
    internal long CommonTokens { get; }
    internal long CanonicalTokens { get; }
    internal static RecoveryImportEvidence Open(
        RecoveryJournal.ImportDescriptor descriptor,
        string directory,
        IReadOnlyList<LandingInputSegments.Segment> canonicalSegments,
        UnconfirmedArchive.Identity identity)
    {
        RecoveryJournal.ValidateImportDescriptor(descriptor);
        // The boundary must lie between 0 and the segment count inclusive; a boundary equal to the
        // count opens no canonical segments, which makes the common prefix 0.
        if (descriptor.FirstCanonicalOrdinal is not { } firstCanonical
            || firstCanonical < 0
            || firstCanonical > canonicalSegments.Count)
            throw new InvalidDataException("Missing canonical import boundary");
        var source = new List<FileStream>();
        var canonical = new List<FileStream>();
        try
        {
            foreach (var segment in descriptor.Sources)
            {
                var stream = new FileStream(
                    Path.Combine(directory, segment.File),
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);
                source.Add(stream);
                // Convert.ToHexString gives uppercase hex, compared ordinally with the recorded
                // digest.
                if (Convert.ToHexString(SHA256.HashData(stream)) != segment.Digest)
                    throw new InvalidDataException("Import source digest changed");
                var header = false;
                // Only the first committed item is treated as the header, and its identity must
                // match the attempt.
                var visited = LandingInputWriter.VisitCommitted(stream, item =>
                {
                    if (header)
                        return;
                    header = true;
                    if (UnconfirmedArchive.ReadIdentity(item.GetProperty("unconfirmed")) != identity)
                        throw new InvalidDataException(
                            "Import source belongs to another attempt");
                });
                // A sealed segment must be read whole with no corruption or ambiguity, hold
                // exactly the recorded number of commits, and include the recorded count and
                // checksum pair.
                if (!header
                    || !visited.Entirely
                    || visited.Corrupt
                    || visited.Ambiguous
                    || visited.Committed != segment.Count
                    || !visited.Identities.Contains(
                        new LandingInputWriter.LandingCommit(segment.Count, segment.Checksum)))
                    throw new InvalidDataException("Import source evidence changed");
            }

            var tail = new FileStream(
                Path.Combine(directory, descriptor.LiveTail),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            source.Add(tail);
            var sawHeader = false;
            var sawLink = false;
            // The last sealed segment, or null when there is none.
            var predecessor = descriptor.Sources.Count > 0 ? descriptor.Sources[^1] : null;
            var visitedTail = LandingInputWriter.VisitCommitted(tail, item =>
            {
                // The pattern always matches, so the first item must have an "unconfirmed"
                // property, or GetProperty throws.
                if (!sawHeader && item.GetProperty("unconfirmed") is var tailHeader)
                {
                    sawHeader = true;
                    var previous = tailHeader.TryGetProperty("previous", out var value)
                        && value.ValueKind == JsonValueKind.String
                        ? value.GetString()
                        : null;
                    // Without a predecessor, "previous" must be absent or not a string.
                    if (UnconfirmedArchive.ReadIdentity(tailHeader) != identity
                        || previous != predecessor?.File)
                        throw new InvalidDataException(
                            "Live import source identity changed");
                }
                if (!item.TryGetProperty("previousEvidence", out var link))
                    return;
                // Exactly one link is allowed; it must repeat the predecessor's file, digest,
                // count and checksum, and any link is rejected when there is no predecessor.
                if (predecessor is null
                    || sawLink
                    || link.GetProperty("file").GetString() != predecessor.File
                    || link.GetProperty("digest").GetString() != predecessor.Digest
                    || link.GetProperty("Count").GetInt64() != predecessor.Count
                    || link.GetProperty("Checksum").GetString() != predecessor.Checksum)
                    throw new InvalidDataException("Live import source link changed");
                sawLink = true;
            });
            // Unlike sealed segments, the tail may be partial or ambiguous; only corruption, a
            // missing header or a missing link fails.
            if (!sawHeader
                || (predecessor is not null && !sawLink)
                || visitedTail.Corrupt)
                throw new InvalidDataException("Live import source is incomplete");
            foreach (var segment in canonicalSegments.Skip(firstCanonical))
            {
                var stream = new FileStream(
                    segment.Path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);
                canonical.Add(stream);
                if (Convert.ToHexString(SHA256.HashData(stream)) != segment.FileChecksum)
                    throw new InvalidDataException("Canonical import source changed");
            }

            // Counting and hashing both go through Visit, so they see the same tokens: with 120
            // source tokens and 150 canonical tokens, both copies hash their first 120 and
            // CanonicalIsLonger is true.
            var sourceCount = Count(source, identity.CaptureId);
            var canonicalCount = Count(canonical, identity.CaptureId);
            var common = Math.Min(sourceCount.count, canonicalCount.count);
            var sourceDigest = HashPrefix(source, identity.CaptureId, common);
            var canonicalDigest = HashPrefix(canonical, identity.CaptureId, common);
            if (!sourceDigest.AsSpan().SequenceEqual(canonicalDigest))
                throw new InvalidDataException("Confirmed import copies disagree");
            return new RecoveryImportEvidence(
                source,
                canonical,
                identity.CaptureId,
                canonicalCount.count > sourceCount.count,
                sourceCount.unknown || canonicalCount.unknown,
                common,
                canonicalCount.count);
        }
        catch
        {
            // Streams opened before the failure are released before rethrowing.
            foreach (var stream in source)
                stream.Dispose();
            foreach (var stream in canonical)
                stream.Dispose();
            throw;
        }
    }

    private static (long count, bool unknown) Count(List<FileStream> files, string captureId)
    {
        long count = 0;
        var unknown = false;
        Visit(files, captureId, _ => count++, ref unknown);
        return (count, unknown);
    }

    private static byte[] HashPrefix(List<FileStream> files, string captureId, long count)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long index = 0;
        var unknown = false;
        Visit(files, captureId, token =>
        {
            // Tokens past the prefix are still visited, so their validation in Visit still runs,
            // but they are not hashed.
            if (index++ >= count)
                return;
            var raw = Encoding.UTF8.GetBytes(token.GetRawText());
            // The length prefix keeps token boundaries in the hash, so "ab","c" and "a","bc"
            // differ.
            hash.AppendData(BitConverter.GetBytes(raw.Length));
            hash.AppendData(raw);
        }, ref unknown);
        return hash.GetHashAndReset();
    }

    private static void Visit(
        List<FileStream> files,
        string captureId,
        Action<JsonElement> token,
        ref bool unknown)
    {
        foreach (var file in files)
        {
            var visited = LandingInputWriter.VisitCommitted(file, item =>
            {
                // Any ungrouped raw input fails the whole visit.
                if (item.TryGetProperty("rawInput", out _)
                    || item.TryGetProperty("deviceSnapshot", out _))
                    throw new InvalidDataException("Ungrouped import input");
                if (item.TryGetProperty("rawGroup", out var group))
                {
                    // A group must be an array of 1 to 4096 entries, each with a CaptureId equal
                    // to this capture.
                    if (group.ValueKind != JsonValueKind.Array
                        || group.GetArrayLength() is < 1 or > 4096)
                        throw new InvalidDataException("Invalid import input group");
                    foreach (var entry in group.EnumerateArray())
                        if (!entry.TryGetProperty("CaptureId", out var candidate)
                            || candidate.GetString() != captureId)
                            throw new InvalidDataException(
                                "Import group has a different origin");
                    token(item);
                    return;
                }
                // Device config items count as tokens; all other items are skipped.
                if (item.TryGetProperty("deviceConfig", out _))
                    token(item);
            });
            // Corruption throws, while partial or ambiguous reads only set the unknown flag.
            if (visited.Corrupt)
                throw new InvalidDataException("Damaged import input needs support");
            unknown |= !visited.Entirely || visited.Ambiguous;
        }
    }

    /// <summary>
    /// Replays the validated longer copy once for analysis. Grouped input and
    /// device config tokens are yielded in file order.
    /// </summary>
    internal void VisitUnion(Action<JsonElement> visitor)
    {
        // The unknown flag is discarded here because HasUnknownTail already recorded it.
        var unknown = false;
        Visit(CanonicalIsLonger ? _canonical : _source,
            _captureId,
            visitor,
            ref unknown);
    }

    public void Dispose()
    {
        foreach (var stream in _source)
            stream.Dispose();
        foreach (var stream in _canonical)
            stream.Dispose();
    }
}

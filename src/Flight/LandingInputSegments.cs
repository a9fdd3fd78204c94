using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValdaTec.Api;

namespace ValdaTec.Flight;

internal sealed class LandingInputSegments
{
    /// <summary>
    /// Both versions are written into every header, and Supported demands an exact match, so
    /// changing either makes ReadPrevious throw on older segments and makes VerifyEvidence reject
    /// them.
    /// </summary>
    internal const int InputFormatVersion = 3;
    internal const string RulesBehaviorVersion = "2026-11-14.4";
    /// <summary>
    /// Hook passed into every writer that Open creates.
    /// </summary>
    internal static Func<Task>? BeforeWriteForTest;
    /// <summary>
    /// Pending close tasks keyed by base path, compared case-insensitively so paths that differ
    /// only in letter case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> Closing = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Optional session state serialized into the header's context and read back by ReadPrevious.
    /// </summary>
    public sealed record SessionContext(double? ArrivalElevationFt, string? DepartureIcao,
        double? ArrivalLat, double? ArrivalLon, double? PlannedCruiseAltFt,
        double BaseFlownSec, bool BlockOffAtStart, bool ClockHasBase, int? InitialSeq = null,
        double? FuelStartKg = null, SopSnapshotDto? SopSnapshot = null, bool SopEnabled = false,
        int SopSamplesCount = 0, SopAssessmentDto? SopAssessment = null, double? FuelEndKg = null,
        bool ResumedAfterFlight = false);
    /// <summary>
    /// One existing segment file: Closed comes from the writer's Entirely result and Damaged from
    /// its Ambiguous result. Context is null when the header is missing or holds no context.
    /// FileChecksum is the SHA-256 of the raw file bytes at read time.
    /// </summary>
    public sealed record Segment(string Path, bool Closed, bool Damaged, SessionContext? Context,
        string FileChecksum)
    {
        /// <summary>
        /// Skip(1) drops the meta header, so only data entries remain.
        /// </summary>
        public IReadOnlyList<JsonElement> Entries =>
            LandingInputWriter.ReadCommitted(Path).Committed.Skip(1).ToArray();

        /// <summary>
        /// The returned flag only reports whether the committed read was unambiguous and not
        /// corrupt; entries already handed to visitor stay delivered either way.
        /// </summary>
        public bool Visit(Action<JsonElement> visitor)
        {
            bool first = true;
            var committed = LandingInputWriter.VisitCommitted(Path, value =>
            {
                // The first committed value is the meta header, which callers must not see.
                if (first)
                {
                    first = false;
                    return;
                }
                visitor(value);
            });
            return !committed.Ambiguous &&
                !committed.Corrupt;
        }

        /// <summary>
        /// Same header-skipping walk as above, but over a caller-supplied stream instead of the
        /// segment path.
        /// </summary>
        internal bool Visit(Stream stream, Action<JsonElement> visitor)
        {
            bool first = true;
            var committed = LandingInputWriter.VisitCommitted(stream, value =>
            {
                if (first)
                {
                    first = false;
                    return;
                }
                visitor(value);
            });
            return !committed.Ambiguous &&
                !committed.Corrupt;
        }
    }

    private LandingInputSegments(IReadOnlyList<Segment> previous, LandingInputWriter writer,
        string segmentName, string basePath)
    {
        Previous = previous;
        Writer = writer;
        SegmentName = segmentName;
        _basePath = basePath;
    }
    /// <summary>
    /// Gives an upper-case hex string, so stored checksums must match its case because comparisons
    /// are ordinal.
    /// </summary>
    private static string FileChecksum(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    /// <summary>
    /// Lists earlier segments by file name and checksum, in sequence order.
    /// </summary>
    public IReadOnlyList<RecoveryJournal.PriorEvidence> PriorEvidence() =>
        Previous.Select(s => new RecoveryJournal.PriorEvidence(Path.GetFileName(s.Path), s.FileChecksum)).ToArray();
    private readonly string _basePath;
    private Task? _closeTask;
    /// <summary>
    /// Only the first call disposes the writer; later calls get the same task, so repeated closes
    /// never dispose twice.
    /// </summary>
    public Task CloseAsync()
    {
        lock (this)
        {
            if (_closeTask is not null) return _closeTask;
            _closeTask = Writer.DisposeAsync().AsTask();
            // A later Open on the same base path can wait for this close through WaitClosedAsync.
            Closing[_basePath] = _closeTask;
            return _closeTask;
        }
    }
    public static async Task WaitClosedAsync(string basePath, CancellationToken ct)
    {
        if (!Closing.TryGetValue(basePath, out var task)) return;
        await task.WaitAsync(ct);
        // Removes the entry only if it still holds the awaited task, so a newer close registered
        // for the same path stays in place.
        Closing.TryRemove(new KeyValuePair<string, Task>(basePath, task));
    }
    public static bool VerifyEvidence(string journalPath, string sessionId, DateTime startedUtc,
        string simulator, RecoveryJournal.EvidenceCommit? evidence)
    {
        // Evidence needs at least one commit and a 64-character hex checksum.
        if (evidence is null || string.IsNullOrWhiteSpace(simulator) ||
            evidence.Count < 1 || evidence.Checksum.Length != 64 ||
            !evidence.Checksum.All(Uri.IsHexDigit)) return false;
        string prefix = Path.GetFileName(journalPath) + ".landing.";
        string segment = evidence.Segment;
        if (Path.GetFileName(segment) != segment || !segment.StartsWith(prefix, StringComparison.Ordinal) ||
            !segment.EndsWith(".jsonl", StringComparison.Ordinal)) return false;
        // For example, prefix "j.json.landing." and segment "j.json.landing.00000002.jsonl" leave
        // "00000002".
        string sequence = segment[prefix.Length..^".jsonl".Length];
        if (sequence.Length != 8 || !sequence.All(char.IsAsciiDigit)) return false;
        string? directory = Path.GetDirectoryName(journalPath);
        // Ordinal name order matches numeric order because numbers are zero-padded to eight
        // digits.
        var files = Directory.EnumerateFiles(directory!, prefix + "*.jsonl")
            .OrderBy(Path.GetFileName, StringComparer.Ordinal).ToArray();
        IReadOnlyList<RecoveryJournal.PriorEvidence> previous = evidence.Previous ?? Array.Empty<RecoveryJournal.PriorEvidence>();
        // The committed segment must be the last file, with exactly one file per listed earlier
        // segment in front of it.
        if (files.Length != previous.Count + 1 || !string.Equals(
                Path.GetFileName(files[^1]), segment, StringComparison.Ordinal)) return false;
        // Earlier segments mean the session was reopened, which the evidence must acknowledge.
        if (previous.Count > 0 && !evidence.GapAcknowledged) return false;
        for (int index = 0; index < previous.Count; index++)
        {
            // Earlier segments must be numbered 0, 1, 2… with no holes, and their bytes must still
            // hash to the recorded checksums.
            string expectedName = prefix + index.ToString("D8", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl";
            if (previous[index].Segment != expectedName ||
                Path.GetFileName(files[index]) != expectedName ||
                !string.Equals(FileChecksum(files[index]), previous[index].FileChecksum,
                    StringComparison.Ordinal)) return false;
            JsonElement? previousMeta = null;
            var previousCommit = LandingInputWriter.VisitCommitted(files[index], value =>
            {
                previousMeta ??= value.GetProperty("meta").Clone();
            });
            // A headerless earlier segment is accepted only when it is empty and nothing in it
            // committed.
            if (previousMeta is null && (previousCommit.Committed > 0 ||
                new FileInfo(files[index]).Length > 0)) return false;
            if (previousMeta is JsonElement meta && (!Supported(meta) ||
                meta.GetProperty("sessionId").GetString() != sessionId ||
                meta.GetProperty("startedTicks").GetInt64() != startedUtc.ToUniversalTime().Ticks ||
                meta.GetProperty("simulator").GetString() != simulator)) return false;
        }
        // With two earlier segments, the committed segment must be number 00000002.
        string expected = prefix + previous.Count.ToString("D8", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl";
        if (segment != expected) return false;
        string currentPath = Path.Combine(directory!, segment);
        if (!File.Exists(currentPath)) return false;
        JsonElement? metaValue = null;
        var current = LandingInputWriter.VisitCommitted(currentPath, value =>
        {
            metaValue ??= value.GetProperty("meta").Clone();
        });
        // The current segment must read cleanly, hold exactly evidence.Count commits including the
        // recorded identity, and carry a supported header for the same session, start time and
        // simulator.
        return metaValue is JsonElement element && !current.Ambiguous && !current.Corrupt &&
            current.Committed == evidence.Count &&
            current.Identities.Contains(new LandingInputWriter.LandingCommit(evidence.Count, evidence.Checksum)) &&
            Supported(element) &&
            element.GetProperty("sessionId").GetString() == sessionId &&
            element.GetProperty("startedTicks").GetInt64() == startedUtc.ToUniversalTime().Ticks &&
            element.GetProperty("simulator").GetString() == simulator;
    }
    /// <summary>
    /// Returns null when evidence is missing, fails verification, or reading throws one of the
    /// listed exceptions; otherwise the caller owns the returned handles and must dispose them.
    /// </summary>
    internal static IDisposable? LockVerifiedEvidence(string journalPath, string sessionId,
        DateTime startedUtc, string simulator, RecoveryJournal.EvidenceCommit? evidence)
    {
        if (evidence is null) return null;
        string? directory = Path.GetDirectoryName(journalPath);
        string prefix = Path.GetFileName(journalPath) + ".landing.";
        var handles = new List<FileStream>();
        try
        {
            // Handles are opened before verification and share only reading, so other opens for
            // writing fail while they are held.
            foreach (string path in Directory.EnumerateFiles(directory!, prefix + "*.jsonl")
                .OrderBy(Path.GetFileName, StringComparer.Ordinal))
                handles.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            if (!VerifyEvidence(journalPath, sessionId, startedUtc, simulator, evidence))
            {
                foreach (var handle in handles) handle.Dispose();
                return null;
            }
            return new EvidenceHandles(handles);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
            or JsonException or KeyNotFoundException)
        {
            foreach (var handle in handles) handle.Dispose();
            return null;
        }
    }
    /// <summary>
    /// Releases every handle opened by LockVerifiedEvidence.
    /// </summary>
    private sealed class EvidenceHandles(List<FileStream> handles) : IDisposable
    {
        public void Dispose()
        {
            foreach (var handle in handles) handle.Dispose();
        }
    }
    /// <summary>
    /// Throws InvalidDataException when earlier segments are out of sequence, carry an unsupported
    /// version, or belong to another session.
    /// </summary>
    public static LandingInputSegments Open(string basePath, string sessionId, DateTime startedUtc,
        string simulator, SessionContext? context = null)
    {
        string directory = Path.GetDirectoryName(basePath) ??
            throw new InvalidDataException();
        Directory.CreateDirectory(directory);
        var previous = ReadPrevious(basePath, sessionId, startedUtc, simulator);
        string prefix = Path.GetFileName(basePath) + ".landing.";
        // The new segment number equals the count of earlier ones, so the first Open writes
        // 00000000 and a reopen after two segments writes 00000002.
        string path = Path.Combine(directory, prefix + previous.Count.ToString("D8",
            System.Globalization.CultureInfo.InvariantCulture) + ".jsonl");
        var writer = new LandingInputWriter(path, 4096, 64, BeforeWriteForTest);
        // The header must be the first entry because every reader treats the first committed value
        // as meta.
        if (!writer.TryAppend(new
        {
            meta = new
            {
                formatVersion = InputFormatVersion,
                rulesBehavior = RulesBehaviorVersion,
                sessionId,
                startedTicks = startedUtc.ToUniversalTime().Ticks,
                simulator,
                context,
            },
        })) throw new IOException("Could not queue landing segment header");
        return new LandingInputSegments(previous, writer, Path.GetFileName(path), basePath);
    }
    internal static IReadOnlyList<Segment> ReadPrevious(string basePath, string sessionId,
        DateTime startedUtc, string simulator)
    {
        string directory = Path.GetDirectoryName(basePath) ?? throw new InvalidDataException();
        // A missing directory means no earlier segments and is not an error.
        if (!Directory.Exists(directory)) return Array.Empty<Segment>();
        string prefix = Path.GetFileName(basePath) + ".landing.";
        var files = Directory.EnumerateFiles(directory, prefix + "*.jsonl")
            .OrderBy(Path.GetFileName, StringComparer.Ordinal).ToArray();
        var result = new List<Segment>();
        for (int index = 0; index < files.Length; index++)
        {
            string expectedName = prefix + index.ToString("D8",
                System.Globalization.CultureInfo.InvariantCulture) + ".jsonl";
            // Any gap or stray name in the numbering, such as a file numbered 00000003 in third
            // place, stops the whole read.
            if (!string.Equals(Path.GetFileName(files[index]), expectedName,
                    StringComparison.Ordinal)) throw new InvalidDataException(
                    "Landing segment sequence mismatch");
            JsonElement? metaValue = null;
            var committed = LandingInputWriter.VisitCommitted(files[index], value =>
            {
                metaValue ??= value.GetProperty("meta").Clone();
            });
            // A segment whose header never committed is kept but marked not closed, without
            // context.
            if (metaValue is null)
            {
                result.Add(new Segment(files[index], false, committed.Ambiguous, null,
                    FileChecksum(files[index])));
                continue;
            }
            var header = metaValue.Value;
            if (!Supported(header)) throw new InvalidDataException(
                "Unsupported recording format or rule behavior version");
            if (header.GetProperty("sessionId").GetString() != sessionId ||
                header.GetProperty("startedTicks").GetInt64() != startedUtc.ToUniversalTime().Ticks ||
                header.GetProperty("simulator").GetString() != simulator)
                throw new InvalidDataException("Landing segment identity mismatch");
            SessionContext? itemContext = null;
            var hasItemContext = header.TryGetProperty("context", out var itemContextValue);
            // An absent context property and an explicit JSON null both yield no context.
            itemContext = hasItemContext && itemContextValue.ValueKind != JsonValueKind.Null
                ? JsonSerializer.Deserialize<SessionContext>(itemContextValue)
                : null;
            result.Add(new Segment(files[index], committed.Entirely, committed.Ambiguous,
                itemContext, FileChecksum(files[index])));
        }
        return result;
    }
    /// <summary>
    /// Requires formatVersion to be a JSON integer equal to InputFormatVersion and rulesBehavior to
    /// be a string equal to RulesBehaviorVersion.
    /// </summary>
    private static bool Supported(JsonElement meta) =>
        meta.TryGetProperty("formatVersion", out var format) &&
        format.ValueKind == JsonValueKind.Number && format.TryGetInt32(out int version) &&
        version == InputFormatVersion &&
        meta.TryGetProperty("rulesBehavior", out var behavior) &&
        behavior.ValueKind == JsonValueKind.String &&
        behavior.GetString() == RulesBehaviorVersion;

    public IReadOnlyList<Segment> Previous { get; }
    public LandingInputWriter Writer { get; }
    public string SegmentName { get; }
    /// <summary>
    /// True whenever this segment continues a session that already had segments on disk.
    /// </summary>
    public bool HasGap => Previous.Count > 0;
}

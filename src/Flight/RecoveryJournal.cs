/*
 * Keeps an append-only, hash-chained JSONL journal for one flight so that samples, gaps, batch
 * hand-offs, imports and the final submission can be rebuilt after a crash. Each mutating method
 * takes _gate, appends one record through Write, and only then updates in-memory state. On reopen,
 * ReadRecords replays the same records under the same preconditions to rebuild that state. Batches
 * move through Prepare, then Acknowledge, Reject or a skip pair, each consuming from the front of
 * the pending lists. Imports run BeginImport, item and gap writes, PrepareImport, then
 * ActivateImport or TransitionImport, and live samples are refused while an import is open.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValdaTec.Api;

namespace ValdaTec.Flight;

/// <summary>One bounded, crash-recoverable flight. It stores samples and explicit reset markers, never auth headers.</summary>
internal sealed class RecoveryJournal : IDisposable
{
    /// <summary>
    /// Written into the header's meta. ReadHeader and ReadRecords both reject a journal whose
    /// version differs from this value.
    /// </summary>
    private const int FormatVersion = 10;
    /// <summary>
    /// Optional callback that Read invokes with the name of each repair step: copying, copied,
    /// marked and truncated.
    /// </summary>
    internal static Action<string>? RepairStepForTest;
    /// <summary>
    /// When set, WriteRecord splits importItem and importRestart lines into two separately flushed
    /// halves and reports a named step after each flush. When null, each line is written whole.
    /// </summary>
    internal static Action<string>? ImportWriteStepForTest;
    /// <summary>
    /// Serialization, Same comparisons and replay deserialization all use these shared options, so
    /// equality checks and stored records use one JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = ApiClient.JsonOpts;
    /// <summary>
    /// Flag scoped to the current async flow. When it is true, Done throws an IOException before
    /// writing its record.
    /// </summary>
    internal static readonly AsyncLocal<bool> DoneFailsForTest = new();
    /// <summary>
    /// Names an earlier evidence segment by its file checksum. Lists of these reach
    /// GapApprovalProof through EvidenceCommit.Previous.
    /// </summary>
    internal sealed record PriorEvidence(string Segment, string FileChecksum);
    /// <summary>
    /// Evidence attached to a submission. ValidSubmissionGaps requires GapAcknowledged to be true
    /// whenever the journal holds gaps, and Previous is folded into the gap approval hash.
    /// </summary>
    internal sealed record EvidenceCommit(string Segment, long Count, string Checksum,
        IReadOnlyList<PriorEvidence>? Previous = null, bool GapAcknowledged = false, string? JournalGapProof = null);
    /// <summary>
    /// One finished capture file named by an import descriptor. ValidateImportDescriptor requires
    /// Count of at least 1, and Digest and Checksum of 64 hex digits each.
    /// </summary>
    internal sealed record ImportSource(string File, string Digest, long Count, string Checksum);
    /// <summary>
    /// Describes one import generation: the manifest id, the finished sources in order, the
    /// still-growing live tail file, and a first canonical ordinal that validation requires to lie
    /// between 0 and 99,999,999.
    /// </summary>
    internal sealed record ImportDescriptor(string Manifest, IReadOnlyList<ImportSource> Sources, string? LiveTail,
        int? FirstCanonicalOrdinal);
    /// <summary>
    /// A registered capture root waiting to be imported. Tail stays null until
    /// RegisterPendingCaptureTail records a follow-on file.
    /// </summary>
    internal sealed record PendingCapture(string CaptureId, string Root, string? Tail);
    /// <summary>
    /// Points at a committed position in a landing segment file beside the journal. Activation
    /// requires that segment to still report this exact count and checksum as a commit.
    /// </summary>
    internal sealed record ImportCheckpoint(string Segment, long Count, string Checksum);
    /// <summary>
    /// Bound once per journal. ValidateFlightIdentity ties StartedAtUtc back to the journal's own
    /// file name.
    /// </summary>
    internal sealed record FlightIdentity(DateTime StartedAtUtc, string? BookingId, string Simulator);
    /// <summary>
    /// Holds streams opened with FileShare.Read on the activated landing segments, so no other
    /// handle can write them. Disposing it closes every stream and ends that hold.
    /// </summary>
    private sealed class LockedImportFiles(List<FileStream> files) : IDisposable
    {
        public void Dispose() { foreach (var f in files) f.Dispose(); }
    }

    /// <summary>Stable filename that includes the flight identity. A later booking with an accidentally recycled bridge session id
    /// cannot overwrite an abandoned flight; a fresh bridge frame reuses the same file and validates the sequence.</summary>
    public static string FileName(string sessionId, DateTime startedUtc)
    {
        // UTC ticks make the identity exact. The same session at two different start instants
        // hashes to two different names, while the same pair always yields the same name.
        var identity = sessionId + ":" + startedUtc.ToUniversalTime().Ticks;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        // The SHA-256 digest becomes 64 lowercase hex characters, which gives the 79-character
        // name that IsJournalFile expects.
        return "recovery-" + Convert.ToHexString(hash).ToLowerInvariant() + ".jsonl";
    }

    internal static bool IsJournalFile(string path)
    {
        // The prefix is 9 characters, the hex digest 64 and the extension 6, which totals 79. So
        // name[9..^6] is exactly the hex part.
        var name = Path.GetFileName(path);
        return name.Length == 79 && name.StartsWith("recovery-", StringComparison.Ordinal)
            && name.EndsWith(".jsonl", StringComparison.Ordinal) && name[9..^6].All(Uri.IsHexDigit);
    }

    private readonly FileStream _stream;
    private TrackBatchDto? _prepared;
    private TrackSkipSnapshot? _skipIntent;
    /// <summary>
    /// Non-null exactly while an import is open. It is volatile because ImportOpen reads it without
    /// taking _gate.
    /// </summary>
    private volatile string? _importManifest;
    private ImportDescriptor? _importDescriptor;
    private bool _importPrepared;
    private ImportCheckpoint? _importCheckpoint;
    /// <summary>
    /// List lengths captured by SnapshotImportBase when an import generation starts.
    /// ResetImportSuffix trims each list back to these counts.
    /// </summary>
    private int _importBasePoints;
    private int _importBaseEvents;
    private int _importBaseSop;
    private int _importBaseGaps;
    private int _importBasePendingGaps;
    private CompleteDto? _complete;
    private SubmitSource? _completionSource;
    private EvidenceCommit? _completionEvidence;
    private bool _terminal;
    /// <summary>
    /// 512 MiB. Open and ReadHeader check the file length against this constant, while Write checks
    /// appended lengths against MaxBytes, which defaults to it.
    /// </summary>
    internal const long MaxFileBytes = 512L * 1024 * 1024;
    internal Action? BeforePointWriteForTest;

    private readonly object _gate = new();
    private readonly List<double[]> _points = [];
    private readonly List<TrackEventDto> _events = [];
    private readonly List<double?[]> _sop = [];
    private readonly List<RecoveryGapIntervalDto> _allGaps = [];
    private readonly List<RecoveryGapIntervalDto> _pendingGaps = [];
    private readonly List<PendingCapture> _pendingCaptures = [];
    private readonly List<ImportCheckpoint> _activatedCheckpoints = [];
    /// <summary>
    /// Maps each applied (segment, ordinal) to the SHA-256 of its item JSON. A resent item with the
    /// same bytes is skipped, and one with different bytes is rejected.
    /// </summary>
    private readonly Dictionary<(string Segment, long Ordinal), string> _imported = [];
    /// <summary>
    /// Highest ordinal applied for each segment. ValidateImportItem requires each new item's
    /// ordinal to exceed it.
    /// </summary>
    private readonly Dictionary<string, long> _lastImportOrdinal = [];
    /// <summary>
    /// Keys applied during the current import generation. ResetImportSuffix removes them from
    /// _imported on restart.
    /// </summary>
    private readonly List<(string Segment, long Ordinal)> _currentImportItems = [];
    /// <summary>
    /// Checksum of the last record written or replayed. Each new record's checksum hashes this
    /// value together with its payload, which chains every line to the one before it.
    /// </summary>
    private string _checksum = "";
    /// <summary>
    /// Receives the journaled landing simulator and landing inputs when the file is replayed.
    /// </summary>
    internal LandingReplay Landing { get; } = new();
    internal long MaxBytes { get; set; } = MaxFileBytes;

    internal FlightIdentity? Identity { get; private set; }
    internal bool CaptureActive { get; private set; }
    internal double? LastObservedSec { get; private set; }
    /// <summary>
    /// LastObservedSec only moves forward. With 12.0 recorded, the values 11.5, NaN, infinities and
    /// negatives are ignored, while 12.5 replaces it.
    /// </summary>
    private void Observe(double t) { if (double.IsFinite(t) && t >= 0 && (LastObservedSec is null || t > LastObservedSec.GetValueOrDefault())) LastObservedSec = t; }
    private void ObservePoint(double[] value) { if (value.Length > 0) Observe(value[0]); }
    private void ObserveSop(double?[] value) { if (value.Length > 0 && value[0] is { } t) Observe(t); }
    public string SessionId { get; }
    internal string FilePath => _stream.Name;
    public string BaseUrl { get; }
    public bool IsFree { get; }
    internal string? OwnerId { get; private set; }
    public int NextSeq { get; private set; }
    public TrackBatchDto? Prepared => _prepared;
    internal TrackSkipSnapshot? SkipIntent => _skipIntent;
    internal bool ImportOpen => _importManifest is not null;
    /// <summary>
    /// Accessors that expose lists return snapshots taken under _gate, so callers never hold a list
    /// that is being changed.
    /// </summary>
    internal IReadOnlyList<PendingCapture> PendingCaptures { get { lock (_gate) return _pendingCaptures.ToArray(); } }
    /// <summary>
    /// Returns a record copy that carries its own Sources list.
    /// </summary>
    internal ImportDescriptor? PendingImportDescriptor { get { lock (_gate) return _importDescriptor is { } d ? d with { Sources = [.. d.Sources] } : null; } }
    internal IReadOnlyList<ImportCheckpoint> ActivatedCheckpoints { get { lock (_gate) return _activatedCheckpoints.ToArray(); } }
    public CompleteDto? Completion => _complete;
    internal SubmitSource? CompletionSource => _completionSource;
    public EvidenceCommit? CompletionEvidence => _completionEvidence;
    public bool Terminal => _terminal;
    internal bool Discarded { get; private set; }
    public bool RecoveredPartialTail { get; private set; }
    internal string? JournalGapProof { get; private set; }

    /// <summary>Reads only the identity-bearing first record. Continuation opens never create or repair a base journal.</summary>
    internal static (string SessionId, string BaseUrl, bool IsFree, int Seq, string? OwnerId) ReadHeader(string path)
    {
        var name = Path.GetFileName(path);
        // Bad prefixes each error with the file name. Field checks that a property exists and has
        // the wanted kind; passing True as the kind accepts either boolean.
        InvalidDataException Bad(string what) => new($"Recovery journal {name}: {what}");
        JsonElement Field(JsonElement parent, string field, JsonValueKind kind, string where)
        {
            if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(field, out var value))
                throw Bad("header lacks '" + where + field + "'");
            if (value.ValueKind != kind && (kind != JsonValueKind.True || value.ValueKind != JsonValueKind.False))
                throw Bad($"header field '{where}{field}' is {value.ValueKind}");
            return value;
        }

        // FileShare.None makes this read fail while another handle, such as one from Open, holds
        // the journal. The size check happens before any parsing.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
        if (file.Length > MaxFileBytes) throw Bad("too large");
        using var reader = new BoundedLineReader(file);
        var first = reader.ReadLine() ?? throw Bad("missing header");
        // Only the first line is parsed, and capping it at 4096 characters bounds the work spent
        // on a header.
        if (first.Length > 4096) throw Bad("header too large");
        JsonDocument doc;
        try { doc = JsonDocument.Parse(first); }
        catch (JsonException ex) { throw new InvalidDataException("Recovery journal " + name + ": header is not JSON", ex); }
        using (doc)
        {
            var root = doc.RootElement;
            Field(root, "record", JsonValueKind.Object, "");
            Field(root, "checksum", JsonValueKind.String, "");
            // The header checksum is verified without a previous checksum, the same starting point
            // Write uses for the first record.
            var record = VerifyRecord(root, "", out _);
            var meta = Field(record, "meta", JsonValueKind.Object, "record.");
            if (Field(meta, "version", JsonValueKind.Number, "meta.").GetInt32() != FormatVersion)
                throw Bad("unknown version");
            var session = Field(meta, "sessionId", JsonValueKind.String, "meta.").GetString() ?? "";
            // Session ids must be 1 to 128 characters, each an ASCII letter, digit or hyphen.
            if (session.Length is < 1 or > 128 || !session.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                throw Bad("invalid session identity");
            var url = Field(meta, "baseUrl", JsonValueKind.String, "meta.").GetString() ?? "";
            var free = Field(meta, "isFree", JsonValueKind.True, "meta.").GetBoolean();
            var seq = Field(meta, "seq", JsonValueKind.Number, "meta.").GetInt32();
            // ownerId is optional. Any non-string value is read as no owner.
            return (session, url, free, seq, meta.TryGetProperty("ownerId", out var ownerElement)
                && ownerElement.ValueKind == JsonValueKind.String ? ownerElement.GetString()! : null);
        }
    }

    private RecoveryJournal(FileStream stream, string sessionId, string baseUrl, bool isFree, int seq, string? ownerId)
    { _stream = stream; SessionId = sessionId; BaseUrl = baseUrl; IsFree = isFree; NextSeq = seq; OwnerId = ownerId; }

    /// <summary>
    /// Creates the directory and file if needed. An empty file gets a fresh header built from the
    /// arguments, while an existing file is replayed and its header must match them.
    /// </summary>
    public static RecoveryJournal Open(string path, string sessionId, string baseUrl, bool isFree, int seq, string? ownerId = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.None keeps the journal exclusive to this instance. A buffer size of 1 disables
        // FileStream buffering, so each write goes straight to the OS before Flush(true).
        var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1);
        try
        {
            if (stream.Length > MaxFileBytes) throw new InvalidDataException("Recovery journal too large");
            var journal = new RecoveryJournal(stream, sessionId, baseUrl, isFree, seq, ownerId);
            // Gap markers are read before replay, so RecoveredPartialTail is already known when
            // ReadRecords meets a submit line whose approval no longer matches.
            journal.RefreshGapProof();
            if (stream.Length == 0) journal.Write(new { meta = new { version = FormatVersion, sessionId, baseUrl, isFree, seq, ownerId } });
            else journal.Read();
            return journal;
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// Live samples are refused while an import is open. Each sample is journaled first, then added
    /// to the pending list and to LastObservedSec, so a failed write leaves memory unchanged.
    /// </summary>
    public void Point(double[] value)
    { lock (_gate) { EnsureNoImport(); BeforePointWriteForTest?.Invoke(); Write(new { p = value }); _points.Add(value); ObservePoint(value); } }
    public void Event(TrackEventDto value)
    { lock (_gate) { EnsureNoImport(); Write(new { e = value }); _events.Add(value); Observe(value.T); } }
    public void Sop(double?[] value)
    { lock (_gate) { EnsureNoImport(); Write(new { s = value }); _sop.Add(value); ObserveSop(value); } }

    private void EnsureNoImport() { if (ImportOpen) throw new InvalidDataException("Recovery import is not activated"); }

    internal void BindFlightIdentity(DateTime startedAtUtc, string? bookingId, string simulator)
    {
        lock (_gate)
        {
            var identity = new FlightIdentity(startedAtUtc, bookingId, simulator);
            ValidateFlightIdentity(identity);
            if (Identity is not null)
            {
                // Binding is idempotent for an identity that is equal in JSON, and an error for
                // any different one.
                if (!Same(Identity, identity)) throw new InvalidDataException("Recovery flight identity changed");
                return;
            }
            // A first binding is refused once the journal is terminal or an import is open.
            if (_terminal || ImportOpen) throw new InvalidDataException("Cannot bind this recovery journal");
            Write(new { flightIdentity = identity });
            Identity = identity;
        }
    }

    private void ValidateFlightIdentity(FlightIdentity identity)
    {
        // StartedAtUtc must be UTC and from year 2000 on. A booking id is required exactly when
        // the flight is not free and may not be empty. The simulator must be 1 to 32 ASCII
        // letters, digits, hyphens or underscores. The journal file name must equal FileName for
        // this session and start time, ignoring case.
        if (identity.StartedAtUtc.Kind != DateTimeKind.Utc || identity.StartedAtUtc.Year < 2000
            || IsFree != (identity.BookingId is null) || identity.BookingId is { Length: 0 }
            || string.IsNullOrEmpty(identity.Simulator) || identity.Simulator.Length > 32
            || !identity.Simulator.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            || !string.Equals(Path.GetFileName(FilePath), FileName(SessionId, identity.StartedAtUtc),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid recovery flight identity");
    }

    internal void BeginCapture()
    {
        lock (_gate)
        {
            // Capture needs a bound identity and no submission intent. Calling it again while
            // capture is active writes nothing.
            if (_terminal || Identity is null || _complete is not null) throw new InvalidDataException("Cannot activate recovery capture");
            if (CaptureActive) return;
            Write(new { captureActive = true });
            CaptureActive = true;
        }
    }

    internal void EndCapture()
    {
        lock (_gate)
        {
            // Returns without writing when the journal is terminal or capture is already inactive.
            if (_terminal || !CaptureActive) return;
            Write(new { captureActive = false });
            CaptureActive = false;
        }
    }

    internal void AddGap(RecoveryGapIntervalDto gap)
    { lock (_gate) {
        EnsureNoImport();
        ValidateGap(gap);
        if (_terminal || _complete is not null) throw new InvalidDataException("Recovery gap after terminal or submit intent");
        // Gaps are deduplicated by Id. A repeat that is identical in JSON is ignored, while a
        // repeat with different fields throws.
        var old = _allGaps.FirstOrDefault(g => g.Id == gap.Id);
        if (old is not null) { if (!Same(old, gap)) throw new InvalidDataException("Conflicting recovery gap"); return; }
        // The JSON round trip stores a separate object in the same shape that replay will read
        // back from the file.
        var normalized = JsonSerializer.Deserialize<RecoveryGapIntervalDto>(JsonSerializer.Serialize(gap, Json), Json)
            ?? throw new InvalidDataException("Invalid recovery gap");
        // _allGaps keeps every gap for summaries and the approval proof. _pendingGaps holds only
        // the gaps not yet consumed by an acknowledged batch.
        Write(new { gap = normalized }); _allGaps.Add(normalized); _pendingGaps.Add(normalized);
    } }

    private static void ValidateGap(RecoveryGapIntervalDto gap)
    {
        static bool Valid(double? value) => value is null || (double.IsFinite(value.Value) && value >= 0);
        // Reasons are limited to three values. Any time that is given must be finite and
        // non-negative, and FromSec may not exceed ToSec, so 5 to 3 fails while 3 to 3 passes.
        if (gap.Id == Guid.Empty || gap.Reason is not ("restart" or "unconfirmed" or "skipped_packet")
            || !Valid(gap.FromSec) || !Valid(gap.ToSec) || !Valid(gap.ObservedAtSec) || gap.FromSec is { } a && gap.ToSec is { } b && a > b)
            throw new InvalidDataException("Invalid recovery gap");
    }

    internal IReadOnlyList<RecoveryGapIntervalDto> PendingGaps() { lock (_gate) return _pendingGaps.Select(CloneGap).ToArray(); }
    internal IReadOnlyList<RecoveryGapIntervalDto> AllGaps() { lock (_gate) return _allGaps.Select(CloneGap).ToArray(); }
    private static RecoveryGapIntervalDto CloneGap(RecoveryGapIntervalDto gap) => new()
    {
        Id = gap.Id, FromSec = gap.FromSec, ToSec = gap.ToSec,
        ObservedAtSec = gap.ObservedAtSec, Reason = gap.Reason
    };

    private static string ImportId(string id)
    {
        // Import ids are 64 hex digits, upper-cased so that ids differing only in case compare
        // equal.
        if (id.Length != 64 || !id.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid import identity");
        return id.ToUpperInvariant();
    }

    internal void BeginImport(string manifest)
    { lock (_gate) {
        manifest = ImportId(manifest);
        if (_terminal || _complete is not null || _skipIntent is not null) throw new InvalidDataException("Cannot import into this journal");
        // Repeating the open manifest is a no-op, while a different manifest throws.
        if (_importManifest is not null) { if (_importManifest != manifest) throw new InvalidDataException("A different import is pending"); return; }
        // This overload sets no descriptor. As a result, RestartImport is unavailable for this
        // import and ActivateImport does not demand a checkpoint.
        Write(new { importBegin = manifest }); _importManifest = manifest; SnapshotImportBase();
        _importPrepared = false; _importCheckpoint = null;
    } }

    internal void BeginImport(ImportDescriptor descriptor)
    { lock (_gate) {
        ValidateImportDescriptor(descriptor);
        // Unlike the manifest-only overload, any open import makes this throw, even one with the
        // same manifest.
        if (_terminal || _complete is not null || _skipIntent is not null || _importManifest is not null)
            throw new InvalidDataException("Cannot begin this import");
        var normalized = new ImportDescriptor(ImportId(descriptor.Manifest), [.. descriptor.Sources],
            descriptor.LiveTail, descriptor.FirstCanonicalOrdinal);
        Write(new { importDescriptor = normalized });
        _importManifest = normalized.Manifest;
        _importDescriptor = normalized;
        SnapshotImportBase();
        _importPrepared = false; _importCheckpoint = null;
    } }

    /// <summary>
    /// The prefix is 12 characters, an N-format GUID 32 and the extension 6, giving the required
    /// 50. A bare file name is required, so no directory part can be included.
    /// </summary>
    private static bool ValidCaptureFile(string? file) => file is [_, ..] && file.Length == 50
        && Path.GetFileName(file) == file && file.StartsWith("unconfirmed-", StringComparison.Ordinal)
        && file.EndsWith(".jsonl", StringComparison.Ordinal) && Guid.TryParseExact(file[12..^6], "N", out _);

    internal void RegisterPendingCapture(string captureId, string root)
    {
        lock (_gate)
        {
            // At most 256 captures may wait. Ids and roots must be unique, and capture must be
            // active with a bound identity.
            if (Identity is null || !CaptureActive || _terminal || _complete is not null
                || _pendingCaptures.Count >= 256 || !Guid.TryParseExact(captureId, "N", out _)
                || !ValidCaptureFile(root) || _pendingCaptures.Any(c => c.CaptureId == captureId || c.Root == root))
                throw new InvalidDataException("Invalid pending capture");
            var pending = new PendingCapture(captureId, root, null);
            Write(new { importCapture = pending});
            _pendingCaptures.Add(pending);
        }
    }

    internal void RegisterPendingCaptureTail(string captureId, string tail)
    {
        lock (_gate)
        {
            var index = _pendingCaptures.FindIndex(c => c.CaptureId == captureId);
            if (Identity is null || !CaptureActive || _terminal || index < 0 || !ValidCaptureFile(tail)
                || _pendingCaptures.Any(c => c.Root == tail || c.Tail == tail))
                throw new InvalidDataException("Invalid pending capture tail");
            // previousTail is journaled so that replay can check the tail moved on from the value
            // it last held.
            Write(new { importCaptureTail = new { captureId, previousTail = _pendingCaptures[index].Tail, tail }});
            _pendingCaptures[index] = _pendingCaptures[index] with { Tail = tail };
        }
    }

    internal void ForgetEmptyPendingCapture(string captureId, string root)
    {
        lock (_gate)
        {
            var index = _pendingCaptures.FindIndex(c => c.CaptureId == captureId);
            if (index < 0 || _pendingCaptures[index].Root != root || _pendingCaptures[index].Tail is not null)
                throw new InvalidDataException("Empty capture identity changed");
            // The capture root is resolved in the journal's directory and opened for reading.
            using var file = new FileStream(Path.Combine(Path.GetDirectoryName(FilePath)!, root),
                FileMode.Open, FileAccess.Read, FileShare.Read);
            bool first = true, observed = false;
            // The first committed item must carry a capture identity that matches this journal and
            // flight. Any later item other than deviceConfig counts as recorded data.
            var (_, tailPresent, corrupt, closed, _) = LandingInputWriter.VisitCommitted(file, item =>
            {
                if (first)
                {
                    first = false;
                    var identity = UnconfirmedArchive.ReadIdentity(item.GetProperty("unconfirmed"));
                    if (identity.CaptureId != captureId || identity.SessionId != SessionId || identity.OwnerId != OwnerId
                        || identity.BaseUrl != BaseUrl || identity.IsFree != IsFree
                        || identity.Simulator != Identity?.Simulator
                        || identity.ExpectedStart != Identity?.StartedAtUtc
                        || identity.BookingId != Identity?.BookingId)
                        throw new InvalidDataException("Empty capture belongs to another attempt");
                }
                else if (!item.TryGetProperty("deviceConfig", out _)) observed = true;
            });
            // Only a closed, uncorrupted file with an identity line, no data items and no
            // uncommitted tail may be forgotten.
            if (first || observed || !closed || corrupt || tailPresent)
                throw new InvalidDataException("Capture is not provably empty");
            Write(new { importCaptureEmpty = new { captureId, root } });
            _pendingCaptures.RemoveAt(index);
        }
    }

    internal void BeginImportFromPending(ImportDescriptor descriptor, string captureId)
    {
        lock (_gate)
        {
            ValidateImportDescriptor(descriptor);
            // Captures are imported in registration order, so only the first pending capture may
            // start a generation.
            if (_terminal || _complete is not null || _skipIntent is not null || _importManifest is not null
                || _pendingCaptures.Count == 0 || _pendingCaptures[0].CaptureId != captureId)
                throw new InvalidDataException("Cannot begin registered import");
            ValidateCaptureDescriptor(_pendingCaptures[0], descriptor);
            var normalized = new ImportDescriptor(ImportId(descriptor.Manifest), [.. descriptor.Sources],
                descriptor.LiveTail, descriptor.FirstCanonicalOrdinal);
            // The descriptor and the consumed capture share one record, so replay sees both or
            // neither.
            Write(new { importDescriptor = normalized, consumeCapture = captureId });
            _pendingCaptures.RemoveAt(0);
            _importManifest = normalized.Manifest;
            _importDescriptor = normalized;
            SnapshotImportBase();
            _importPrepared = false; _importCheckpoint = null;
        }
    }

    private static void ValidateCaptureDescriptor(PendingCapture pending, ImportDescriptor next)
    {
        // A capture with no tail must import as zero finished sources, with the root as the live
        // tail. A capture with a tail must list the root as its first source and use the tail as
        // the live file.
        if (pending.Tail is null
            ? next.Sources.Count != 0 || next.LiveTail != pending.Root
            : next.Sources.Count == 0 || next.Sources[0].File != pending.Root || next.LiveTail != pending.Tail)
            throw new InvalidDataException("Import capture source changed");
    }

    private void SnapshotImportBase()
    {
        _importBasePoints = _points.Count; _importBaseEvents = _events.Count; _importBaseSop = _sop.Count;
        _importBaseGaps = _allGaps.Count; _importBasePendingGaps = _pendingGaps.Count; _currentImportItems.Clear();
    }

    internal void RestartImport(ImportDescriptor expected)
    { lock (_gate) {
        ValidateImportDescriptor(expected);
        // Restarts apply only to descriptor imports, and only when the caller's descriptor equals
        // the open one.
        if (_terminal || _importDescriptor is null || !Same(_importDescriptor, expected))
            throw new InvalidDataException("Import descriptor changed");
        Write(new { importRestart = _importManifest });
        ResetImportSuffix();
    } }

    internal void TransitionImport(ImportDescriptor next, string captureId)
    {
        lock (_gate)
        {
            ValidateImportDescriptor(next);
            // A transition needs a prepared generation with a checkpoint, and the capture named
            // must be the next one in line.
            if (_terminal || _importDescriptor is null || !_importPrepared || _importCheckpoint is null)
                throw new InvalidDataException("Import generation is not prepared");
            if (_pendingCaptures.Count == 0 || _pendingCaptures[0].CaptureId != captureId)
                throw new InvalidDataException("Import capture order changed");
            ValidateCaptureDescriptor(_pendingCaptures[0], next);
            using var file = new FileStream(Path.Combine(Path.GetDirectoryName(FilePath)!, _importCheckpoint.Segment),
                FileMode.Open, FileAccess.Read, FileShare.Read);
            // The checkpoint segment must still be uncorrupted, hold at least the checkpointed
            // count, and list the exact (count, checksum) commit.
            var (count, _, corrupt, _, commits) = LandingInputWriter.VisitCommitted(file, _ => { });
            if (corrupt || count < _importCheckpoint.Count
                || !commits.Contains(new LandingInputWriter.LandingCommit(_importCheckpoint.Count, _importCheckpoint.Checksum)))
                throw new InvalidDataException("Import generation evidence changed");
            var normalized = new ImportDescriptor(ImportId(next.Manifest), [.. next.Sources], next.LiveTail,
                next.FirstCanonicalOrdinal);
            Write(new { importTransition = new {
                previous = _importManifest, next = normalized, captureId
            } });
            ApplyImportTransition(normalized, captureId);
        }
    }

    /// <summary>
    /// Used by both the live path and replay. It consumes the first pending capture, keeps the
    /// finished checkpoint as activated evidence, and starts a new generation. The new base is
    /// taken after the previous generation's items, so a later restart cannot remove them.
    /// </summary>
    private void ApplyImportTransition(ImportDescriptor next, string captureId)
    {
        if (_pendingCaptures.Count == 0 || _pendingCaptures[0].CaptureId != captureId)
            throw new InvalidDataException("Import capture order changed");
        ValidateCaptureDescriptor(_pendingCaptures[0], next);
        _pendingCaptures.RemoveAt(0);
        _activatedCheckpoints.Add(_importCheckpoint!);
        _currentImportItems.Clear();
        _importDescriptor = next;
        _importManifest = ImportId(next.Manifest);
        _importPrepared = false; _importCheckpoint = null;
        SnapshotImportBase();
    }

    private void ResetImportSuffix()
    {
        // With 10 points before the generation began and 4 imported since, this removes indexes 10
        // to 13. Events, SOP samples and gaps are trimmed the same way.
        _points.RemoveRange(_importBasePoints, _points.Count - _importBasePoints);
        _events.RemoveRange(_importBaseEvents, _events.Count - _importBaseEvents);
        _sop.RemoveRange(_importBaseSop, _sop.Count - _importBaseSop);
        _allGaps.RemoveRange(_importBaseGaps, _allGaps.Count - _importBaseGaps);
        _pendingGaps.RemoveRange(_importBasePendingGaps, _pendingGaps.Count - _importBasePendingGaps);
        foreach (var item in _currentImportItems) _imported.Remove(item);
        _currentImportItems.Clear();
        _lastImportOrdinal.Clear();
        // After removal, the highest remaining ordinal for each segment is rebuilt from _imported,
        // so ordering checks continue from items of earlier generations.
        foreach (var key in _imported.Keys)
            if (!_lastImportOrdinal.TryGetValue(key.Segment, out var current) || key.Ordinal > current)
                _lastImportOrdinal[key.Segment] = key.Ordinal;
        _importPrepared = false; _importCheckpoint = null;
    }

    internal void ImportGap(RecoveryGapIntervalDto gap)
    { lock (_gate) {
        // Import gaps are accepted only before preparation. Unlike AddGap, a repeated Id throws
        // even when the gap is identical.
        if (_terminal || _importManifest is null || _importPrepared) throw new InvalidDataException("Import gap is not writable");
        ValidateGap(gap);
        if (_allGaps.Any(old => old.Id == gap.Id)) throw new InvalidDataException("Duplicate import gap");
        var copy = CloneGap(gap);
        Write(new { importGap = copy });
        _allGaps.Add(copy); _pendingGaps.Add(copy);
    } }

    internal static void ValidateImportDescriptor(ImportDescriptor descriptor)
    {
        ImportId(descriptor.Manifest);
        // A null FirstCanonicalOrdinal fails the range pattern, so a value is required. Up to 256
        // sources are allowed.
        if (descriptor.Sources is null || descriptor.Sources.Count > 256
            || descriptor.FirstCanonicalOrdinal is not (>= 0 and <= 99_999_999))
            throw new InvalidDataException("Invalid import sources");
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in descriptor.Sources)
        {
            var file = source.File;
            // Each source must be a unique capture file name, compared ignoring case, with a count
            // of at least 1 and a 64-hex digest and checksum.
            if (file is null || Path.GetFileName(file) != file
                || !file.StartsWith("unconfirmed-", StringComparison.Ordinal)
                || !file.EndsWith(".jsonl", StringComparison.Ordinal) || file.Length != 50
                || !Guid.TryParseExact(file[12..^6], "N", out _) || !files.Add(file)
                || source.Count < 1 || source.Digest is null || source.Digest.Length != 64
                || !source.Digest.All(Uri.IsHexDigit) || source.Checksum is not { Length: 64 }
                || !source.Checksum.All(Uri.IsHexDigit))
                throw new InvalidDataException("Invalid import source evidence");
        }
        var tail = descriptor.LiveTail;
        // The live tail is required, follows the same file name rules, and may not also appear
        // among the sources.
        if (tail is null || Path.GetFileName(tail) != tail || tail.Length != 50
            || !tail.StartsWith("unconfirmed-", StringComparison.Ordinal)
            || !tail.EndsWith(".jsonl", StringComparison.Ordinal)
            || !Guid.TryParseExact(tail[12..^6], "N", out _) || files.Contains(tail))
            throw new InvalidDataException("Invalid live import source");
    }
    /// <summary>
    /// Each item is an object with segment, ordinal and exactly one of p, e or s, the
    /// three-property shape that ValidateImportItem enforces.
    /// </summary>
    internal void ImportPoint(string segment, long ordinal, double[] value)
        => Import(new { segment = ImportId(segment), ordinal, p = value });
    internal void ImportEvent(string segment, long ordinal, TrackEventDto value)
        => Import(new { segment = ImportId(segment), ordinal, e = value });
    internal void ImportSop(string segment, long ordinal, double?[] value)
        => Import(new { segment = ImportId(segment), ordinal, s = value });

    private void Import(object value)
    { lock (_gate) {
        // Serializing first means the identity hash and the written record come from the same JSON
        // text.
        var item = JsonSerializer.SerializeToElement(value, Json);
        if (_terminal || _importManifest is null) throw new InvalidDataException("Import is not writable");
        // The duplicate check runs before the preparation check, so resending an applied item
        // after PrepareImport leaves the import prepared.
        if (ImportAlreadyApplied(item)) return;
        // A new item invalidates preparation, so an importResumed record is written before it.
        // Replay rejects items that arrive while the import is prepared.
        if (_importPrepared) { Write(new { importResumed = _importManifest }); _importPrepared = false; }
        ValidateImportItem(item);
        Write(new { importItem = item });
        ApplyImportItem(item);
    } }

    internal void PrepareImport(string manifest)
    { lock (_gate) {
        // Manifest-only preparation without a checkpoint. A repeat while already prepared writes
        // nothing.
        if (_terminal || _importManifest != ImportId(manifest)) throw new InvalidDataException("Import identity mismatch");
        if (_importPrepared) return;
        Write(new { importPrepared = _importManifest }); _importPrepared = true;
    } }

    internal void PrepareImport(string manifest, ImportCheckpoint checkpoint)
    { lock (_gate) {
        if (_terminal || _importManifest != ImportId(manifest)) throw new InvalidDataException("Import identity mismatch");
        ValidateCheckpoint(checkpoint);
        // An identical checkpoint that is already prepared is a no-op. A different one first
        // writes importResumed, because replay accepts importCheckpoint only while unprepared,
        // then records the checkpoint and prepares again.
        if (_importPrepared && Same(_importCheckpoint, checkpoint)) return;
        if (_importPrepared) { Write(new { importResumed = _importManifest }); _importPrepared = false; }
        Write(new { importCheckpoint = checkpoint }); _importCheckpoint = checkpoint;
        Write(new { importPrepared = _importManifest }); _importPrepared = true;
    } }

    private void ValidateCheckpoint(ImportCheckpoint checkpoint)
    {
        // The segment must be this journal's file name followed by .landing. and a 14-character
        // generation made of 8 ASCII digits plus .jsonl, such as 00000001.jsonl. The count must be
        // at least 1 and the checksum 64 hex digits.
        var prefix = Path.GetFileName(FilePath) + ".landing.";
        var generation = checkpoint.Segment.StartsWith(prefix, StringComparison.Ordinal)
            ? checkpoint.Segment[prefix.Length..] : "";
        if (Path.GetFileName(checkpoint.Segment) != checkpoint.Segment || generation.Length != 14
            || !generation.EndsWith(".jsonl", StringComparison.Ordinal)
            || !generation[..8].All(char.IsAsciiDigit) || checkpoint.Count < 1
            || checkpoint.Checksum.Length != 64 || !checkpoint.Checksum.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid import checkpoint");
    }

    internal void ActivateImport(string manifest)
    { lock (_gate) {
        if (_terminal || !_importPrepared || _importManifest != ImportId(manifest))
            throw new InvalidDataException("Import is not prepared");
        // Descriptor imports need a checkpoint before activation, and every registered capture
        // must already have been imported.
        if (_importDescriptor is not null && _importCheckpoint is null)
            throw new InvalidDataException("Production import lacks canonical evidence");
        if (_pendingCaptures.Count != 0) throw new InvalidDataException("A pending capture has not been imported");
        Write(new { importActivated = _importManifest });
        // Activation keeps the checkpoint as evidence and clears all import state, which allows
        // live sample writes again.
        if (_importCheckpoint is not null) _activatedCheckpoints.Add(_importCheckpoint);
        _currentImportItems.Clear();
        _importManifest = null; _importDescriptor = null; _importPrepared = false; _importCheckpoint = null;
    } }

    /// <summary>
    /// Opens each activated checkpoint segment with FileShare.Read, re-verifies its commit, and
    /// returns a handle that keeps writers out until it is disposed. Any failure closes the streams
    /// already opened.
    /// </summary>
    internal IDisposable LockActivatedImportEvidence(bool allowPendingImport = false)
    {
        lock (_gate)
        {
            if (!allowPendingImport) EnsureNoImport();
            var files = new List<FileStream>();
            try
            {
                foreach (var checkpoint in _activatedCheckpoints)
                {
                    ValidateCheckpoint(checkpoint);
                    var file = new FileStream(Path.Combine(Path.GetDirectoryName(FilePath)!, checkpoint.Segment),
                        FileMode.Open, FileAccess.Read, FileShare.Read);
                    files.Add(file);
                    var (count, _, corrupt, _, commits) = LandingInputWriter.VisitCommitted(file, _ => { });
                    if (corrupt || count < checkpoint.Count
                        || !commits.Contains(new LandingInputWriter.LandingCommit(checkpoint.Count, checkpoint.Checksum)))
                        throw new InvalidDataException("Activated import evidence is missing or changed");
                }
                return new LockedImportFiles(files);
            }
            catch { foreach (var file in files) file.Dispose(); throw; }
        }
    }

    internal void ActivateImport(string manifest, ImportCheckpoint checkpoint)
    { lock (_gate) {
        // Re-checks that the segment still holds the prepared commit, then delegates. Monitor
        // locks are reentrant, so the nested lock in ActivateImport does not block.
        ValidateCheckpoint(checkpoint);
        if (!_importPrepared || !Same(_importCheckpoint, checkpoint) || _importManifest != ImportId(manifest))
            throw new InvalidDataException("Import checkpoint does not match prepared state");
        var (count, _, _, _, commits) = LandingInputWriter.VisitCommitted(
            Path.Combine(Path.GetDirectoryName(FilePath)!, checkpoint.Segment), _ => { });
        if (count < checkpoint.Count || !commits.Contains(new LandingInputWriter.LandingCommit(
            checkpoint.Count, checkpoint.Checksum)))
            throw new InvalidDataException("Imported input checkpoint is missing or changed");
        ActivateImport(manifest);
    } }

    private static (string Segment, long Ordinal, string Checksum) ImportIdentity(JsonElement item)
    {
        var segment = ImportId(item.GetProperty("segment").GetString() ?? "");
        var ordinal = item.GetProperty("ordinal").GetInt64();
        // Ordinals must be non-negative. The payload hash covers the whole item text, including
        // segment and ordinal.
        if (ordinal < 0) throw new InvalidDataException("Invalid import ordinal");
        var payload = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item.GetRawText())));
        return (segment, ordinal, payload);
    }

    private bool ImportAlreadyApplied(JsonElement item)
    {
        var (segment, ordinal, payload) = ImportIdentity(item);
        if (!_imported.TryGetValue((segment, ordinal), out var previous)) return false;
        if (previous != payload) throw new InvalidDataException("Imported item conflicts with the journal");
        return true;
    }

    private void ValidateImportItem(JsonElement item)
    {
        var (segment, ordinal, _) = ImportIdentity(item);
        // An item needs exactly three properties with one sample kind, and its ordinal must exceed
        // the last one applied for its segment, so ordinal 5 after 7 fails.
        if (item.EnumerateObject().Count() != 3
            || (item.TryGetProperty("p", out _) ? 1 : 0) + (item.TryGetProperty("e", out _) ? 1 : 0)
                + (item.TryGetProperty("s", out _) ? 1 : 0) != 1
            || _lastImportOrdinal.TryGetValue(segment, out var last) && ordinal <= last)
            throw new InvalidDataException("Invalid import item ordering");
        // Deserializing checks that the payload has the expected type and is not JSON null.
        if (item.TryGetProperty("p", out var p)) { if (JsonSerializer.Deserialize<double[]>(p, Json) is null) throw new InvalidDataException(); }
        else if (item.TryGetProperty("e", out var e)) { if (JsonSerializer.Deserialize<TrackEventDto>(e, Json) is null) throw new InvalidDataException(); }
        else if (item.TryGetProperty("s", out var s)) { if (JsonSerializer.Deserialize<double?[]>(s, Json) is null) throw new InvalidDataException(); }
    }

    private void ApplyImportItem(JsonElement item)
    {
        var (segment, ordinal, payload) = ImportIdentity(item);
        if (item.TryGetProperty("p", out var p))
        { var value = JsonSerializer.Deserialize<double[]>(p, Json)!; _points.Add(value); ObservePoint(value); }
        else if (item.TryGetProperty("e", out var e))
        { var value = JsonSerializer.Deserialize<TrackEventDto>(e, Json)!; _events.Add(value); Observe(value.T); }
        else { var value = JsonSerializer.Deserialize<double?[]>(item.GetProperty("s"), Json)!; _sop.Add(value); ObserveSop(value); }
        // Each applied item is recorded for duplicate detection, ordering checks and a possible
        // restart.
        _imported.Add((segment, ordinal), payload); _lastImportOrdinal[segment] = ordinal;
        _currentImportItems.Add((segment, ordinal));
    }

    public void LandingSimulator(string simulator) { lock (_gate) {
        EnsureNoImport();
        // Only the first simulator is journaled. Later calls go straight to Landing.
        if (Landing.Simulator is null) { Write(new { landingSimulator = simulator }); Landing.SetSimulator(simulator); }
        else Landing.SetSimulator(simulator);
    } }

    /// <summary>
    /// Landing inputs are only written to the journal here. ReadRecords feeds each stored
    /// landingInput into Landing when the file is reopened.
    /// </summary>
    private void LandingInput(object value) { lock (_gate) { EnsureNoImport(); Write(new { landingInput = value }); } }
    public void LandingBurst(BurstSample value, bool? spoilers) =>
        LandingInput(new { burst = value, spoilers });
    public void LandingFrame(RollSample value) => LandingInput(new { frame = value });
    public void LandingRun(double time, ValdaTec.Sim.RunFrame value) =>
        LandingInput(new { run = value, time });
    public void LandingBreak(double time, string reason) =>
        LandingInput(new { @break = reason, time });

    public void Prepare(TrackBatchDto batch)
    { lock (_gate) {
        // A batch must carry NextSeq and be a prefix of the pending points, events, SOP samples
        // and gaps. No import, skip or terminal state may be open.
        if (_terminal || ImportOpen || _skipIntent is not null || batch.Seq != NextSeq || !IsPrefix(batch)) throw new InvalidDataException("Invalid recovery batch");
        // Resending the same prepared batch is idempotent. A different batch needs a Reject first.
        if (_prepared is not null) { if (!Same(_prepared, batch)) throw new InvalidDataException("Prepared recovery batch changed without rejection"); return; }
        Write(new { batch });
        // A JSON copy is stored, so later changes to the caller's batch cannot alter the prepared
        // one.
        _prepared = JsonSerializer.Deserialize<TrackBatchDto>(JsonSerializer.Serialize(batch, Json), Json) ?? throw new InvalidDataException("Invalid recovery batch");
    } }

    public void Acknowledge(int seq)
    { lock (_gate) {
        if (ImportOpen || _skipIntent is not null || _prepared is null || _prepared.Seq != seq || !IsPrefix(_prepared)) throw new InvalidDataException("Invalid recovery acknowledgement");
        // The ack is journaled before the batch's items are removed from the front of the pending
        // lists. Checked arithmetic makes a seq of int.MaxValue throw instead of wrapping.
        Write(new { ack = seq }); Consume(_prepared); _prepared = null; NextSeq = checked(seq + 1);
    } }

    internal void ApproveSkip(TrackSkipSnapshot snapshot)
    { lock (_gate) {
        // A skip stands in for the prepared batch with an empty snapshot that must be compatible
        // with it, and the snapshot hash must be 64 hex digits.
        if (_terminal || ImportOpen || _prepared is null || _skipIntent is not null
            || snapshot.SnapshotHash.Length != 64 || !snapshot.SnapshotHash.All(Uri.IsHexDigit)
            || snapshot.Points.Count != 0 || snapshot.Events.Count != 0 || snapshot.Sop.Count != 0
            || !TrackSkipCompatibility.IsCompatible(_prepared, snapshot))
            throw new InvalidDataException("Recovery skip conflicts with the prepared batch");
        var copy = JsonSerializer.Deserialize<TrackSkipSnapshot>(JsonSerializer.Serialize(snapshot, Json), Json)
            ?? throw new InvalidDataException("Invalid recovery snapshot");
        var gap = new RecoveryGapIntervalDto { Id = Guid.NewGuid(), Reason = "skipped_packet" };
        // The snapshot and its skipped_packet gap share one record. Any submission intent is
        // cleared, because the gap set, and with it the approval proof, has changed.
        Write(new { skipIntent = copy, skipGap = gap });
        _skipIntent = copy; _allGaps.Add(gap); _pendingGaps.Add(gap);
        _complete = null; _completionSource = null; _completionEvidence = null;
    } }

    internal void AcknowledgeSkip(int seq, string snapshotHash)
    { lock (_gate) {
        if (ImportOpen || _prepared is null || _skipIntent is null || _prepared.Seq != seq
            || _skipIntent.SnapshotHash != snapshotHash || !IsPrefix(_prepared)
            || !TrackSkipCompatibility.IsCompatible(_prepared, _skipIntent)) throw new InvalidDataException("Invalid recovery skip acknowledgement");
        // Consumes the prepared batch's items exactly as Acknowledge does and advances NextSeq.
        Write(new { skipAck = new { seq, snapshotHash } });
        Consume(_prepared); _prepared = null; _skipIntent = null; NextSeq = checked(seq + 1);
    } }

    public void Reject(int seq)
    { lock (_gate) {
        if (ImportOpen || _skipIntent is not null || _prepared is null || _prepared.Seq != seq) throw new InvalidDataException("Invalid rejection");
        // Rejection drops the prepared batch without consuming items or advancing NextSeq, so the
        // same seq can be prepared again.
        Write(new { reject = seq }); _prepared = null;
    } }

    /// <summary>
    /// Returns null when there are no gaps. Otherwise it hashes identity, every gap, any skip
    /// intent, the journal's repair proof and prior evidence, so a change to any of these yields a
    /// different proof.
    /// </summary>
    internal string? GapApprovalProof(IReadOnlyList<PriorEvidence>? previous)
    { lock (_gate) return _allGaps.Count == 0 ? null : Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
        new { v = 1, sessionId = SessionId, baseUrl = BaseUrl, ownerId = OwnerId, gaps = _allGaps, skip = _skipIntent, journalGapProof = JournalGapProof, previous }, Json))); }

    public void Submit(CompleteDto value, EvidenceCommit? evidence = null,
        SubmitSource source = SubmitSource.Manual, string? gapApprovalProof = null)
    { lock (_gate) {
        EnsureNoImport();
        // Only three sources are accepted, and a terminal journal takes no submission.
        if (source is not (SubmitSource.Manual or SubmitSource.ConfiguredAuto or SubmitSource.InternalAutoFile) || _terminal)
            throw new InvalidDataException("Submission source is not authorized");
        if (!ValidSubmissionGaps(value, evidence)) throw new InvalidDataException("Submission gap proof does not match journal");
        // With gaps present, the caller must pass the proof as computed now. An approval given
        // before a new gap or skip no longer matches.
        if (_allGaps.Count > 0 && (gapApprovalProof is null || gapApprovalProof != GapApprovalProof(evidence?.Previous)))
            throw new InvalidDataException("Recovery gap approval has changed");
        // A repeat must match the source, body and evidence exactly, and then writes nothing.
        if (_complete is not null)
        { if (_completionSource != source || !Same(_complete, value) || !Same(_completionEvidence, evidence)) throw new InvalidDataException("Submission intent changed"); return; }
        var copy = JsonSerializer.Deserialize<CompleteDto>(JsonSerializer.Serialize(value, Json), Json) ?? throw new InvalidDataException("Invalid submission body");
        // The source is stored as a fixed string, which replay maps back to the enum.
        var sourceName = source == SubmitSource.Manual ? "manual"
            : source == SubmitSource.ConfiguredAuto ? "configuredAuto" : "internalAutoFile";
        Write(new { pilotSubmit = new { body = copy, evidence, source = sourceName, gapApprovalProof } });
        _complete = copy; _completionEvidence = evidence; _completionSource = source;
    } }
    private bool ValidSubmissionGaps(CompleteDto value, EvidenceCommit? evidence)
    {
        // Without gaps, the body must carry no summary. With gaps, the evidence must acknowledge
        // them and the summary must list every gap in journal order; equal counts plus a prefix
        // match mean the lists are equal.
        if (_allGaps.Count == 0) return value.RecoveryGapSummary is null;
        if (evidence?.GapAcknowledged != true) return false;
        var summary = value.RecoveryGapSummary;
        return summary is not null && summary.Version == 1 && summary.HasGaps
            && summary.Intervals.Count == _allGaps.Count && Prefix(_allGaps, summary.Intervals);
    }

    public void Done()
    { lock (_gate) {
        EnsureNoImport();
        if (DoneFailsForTest.Value) throw new IOException("Recovery journal limit reached");
        // The done record marks the journal terminal. Replay also requires that no import be open
        // at that point.
        Write(new { done = true }); _terminal = true;
    } }
    public void Discard()
    { lock (_gate) { if (_terminal) return; Write(new { discard = true }); _terminal = true; Discarded = true; } }
    /// <summary>
    /// Returns copies of the pending lists, so callers can read them outside the lock.
    /// </summary>
    public (List<double[]> Points, List<TrackEventDto> Events, List<double?[]> Sop) Pending()
    { lock (_gate) return (new(_points), new(_events), new(_sop)); }

    /// <summary>
    /// Two values count as equal when their serialized JSON text matches.
    /// </summary>
    private static bool Same<T>(T a, T b) => JsonSerializer.Serialize(a, Json) == JsonSerializer.Serialize(b, Json);
    /// <summary>
    /// For example, [a, b] is a prefix of [a, b, c], but [b] is not.
    /// </summary>
    private static bool Prefix<T>(IReadOnlyList<T> all, IReadOnlyList<T> first) =>
        first.Count <= all.Count && first.Select((v, i) => Same(all[i], v)).All(v => v);
    /// <summary>
    /// A batch's gap summary, if present, must be version 1, report gaps, and list a non-empty
    /// prefix of the pending gaps.
    /// </summary>
    private bool IsPrefix(TrackBatchDto b) => Prefix(_points, b.Points) && Prefix(_events, b.Events)
        && Prefix(_sop, b.Sop?.Samples ?? []) && (b.RecoveryGapSummary is null || (
            b.RecoveryGapSummary.Version == 1 && b.RecoveryGapSummary.HasGaps && b.RecoveryGapSummary.Intervals.Count > 0
            && Prefix(_pendingGaps, b.RecoveryGapSummary.Intervals)));
    /// <summary>
    /// Removes from the front exactly the counts the batch carries, which IsPrefix has already
    /// matched.
    /// </summary>
    private void Consume(TrackBatchDto b)
    { _points.RemoveRange(0, b.Points.Count); _events.RemoveRange(0, b.Events.Count); _sop.RemoveRange(0, b.Sop?.Samples.Count ?? 0); _pendingGaps.RemoveRange(0, b.RecoveryGapSummary?.Intervals.Count ?? 0); }
    /// <summary>Publishes one valid JSONL line or none. A failed append is truncated back to the previous length; if that rollback also fails, the journal is latched and refuses further writes.</summary>
    private bool _poisoned;
    internal static Action? BeforeRollbackForTest;
    private void Write(object value)
    {
        // After a failed rollback the file may end in a partial line, so every later write is
        // refused.
        if (_poisoned) throw new IOException("Recovery journal refused: a failed write could not be rolled back");
        var payload = JsonSerializer.Serialize(value, Json);
        // The record's checksum hashes the previous checksum together with this payload, chaining
        // it to the line before.
        var checksum = Checksum(_checksum, payload);
        var data = Encoding.UTF8.GetBytes("{\"record\":" + payload + ",\"checksum\":\"" + checksum + "\"}\n");
        // The size check uses the full encoded line, so a record that would cross MaxBytes is
        // refused before any byte is written.
        if (_stream.Length + data.Length > MaxBytes) throw new IOException("Recovery journal limit reached");
        // The length before writing is the rollback point; truncating back to it removes any
        // partial line.
        var before = _stream.Length;
        try { WriteRecord(payload, data); }
        catch
        {
            try { BeforeRollbackForTest?.Invoke(); _stream.SetLength(before); _stream.Flush(true); }
            catch { _poisoned = true; }
            throw;
        }
        // The chain advances only after a successful append, so after a failed write the next
        // record still chains to the last good one.
        _checksum = checksum;
    }
    internal static Func<string, long?>? FreeSpaceForTest;
    /// <summary>
    /// 1 MiB of headroom is required on top of the journal size before a repair copies the file.
    /// </summary>
    private const long RepairSpareBytes = 1024 * 1024;

    private void WriteRecord(string payload, byte[] data)
    {
        // Always appends at the end, wherever earlier reads left the position.
        _stream.Seek(0, SeekOrigin.End);
        if (ImportWriteStepForTest is not null
            && (payload.StartsWith("{\"importItem\":", StringComparison.Ordinal)
                || payload.StartsWith("{\"importRestart\":", StringComparison.Ordinal)))
        {
            // Writes half the line, flushes, reports a step, then writes the rest. A caller that
            // stops at that step leaves a torn line on disk.
            var half = data.Length / 2;
            _stream.Write(data.AsSpan(0, half));
            _stream.Flush(true);
            ImportWriteStepForTest(payload.StartsWith("{\"importRestart\":", StringComparison.Ordinal)
                ? "restart-half" : "item-half");
            _stream.Write(data.AsSpan(half));
        }
        else _stream.Write(data);
        // Flush(true) also flushes OS buffers to disk before returning.
        _stream.Flush(true);
        if (payload.StartsWith("{\"importItem\":", StringComparison.Ordinal))
            ImportWriteStepForTest?.Invoke("item-flushed");
        else if (payload.StartsWith("{\"importRestart\":", StringComparison.Ordinal))
            ImportWriteStepForTest?.Invoke("restart-flushed");
        else if (payload.StartsWith("{\"importTransition\":", StringComparison.Ordinal))
            ImportWriteStepForTest?.Invoke("transition-flushed");
        else if (payload.StartsWith("{\"importPrepared\":", StringComparison.Ordinal))
            ImportWriteStepForTest?.Invoke("prepared");
    }
    private static string Checksum(string previous, string payload) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(previous + payload)));
    /// <summary>
    /// Compares against the record's raw text exactly as stored, so any changed byte in a record or
    /// checksum breaks the chain from that line onward.
    /// </summary>
    private static JsonElement VerifyRecord(JsonElement envelope, string previous, out string checksum)
    {
        var record = envelope.GetProperty("record");
        checksum = envelope.GetProperty("checksum").GetString() ?? "";
        if (!string.Equals(checksum, Checksum(previous, record.GetRawText()), StringComparison.Ordinal))
            throw new InvalidDataException("Recovery journal checksum mismatch");
        return record;
    }

    private static void EnsureRepairSpace(string path, long length)
    {
        long? available;
        try
        {
            // When free space cannot be read, the check is skipped and the repair goes ahead.
            available = FreeSpaceForTest is not null
                ? FreeSpaceForTest(path)
                : new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { available = null; }
        // For example, a 10 MiB journal needs at least 11 MiB free.
        if (available is { } free && free < length + RepairSpareBytes)
            throw new IOException("Not enough space to repair the recovery journal");
    }

    /// <summary>Repairs a torn tail without hiding it: the exact old bytes are snapshotted, a gap marker is recorded,
    /// and only then is the stream truncated back to its last complete line. A crash between these steps leaves the
    /// torn tail in place, so the next open repeats the repair.</summary>
    private void Read()
    {
        // Read is reached only for a non-empty file, so the last byte exists. A final newline
        // means every line is complete.
        _stream.Seek(-1, SeekOrigin.End);
        if (_stream.ReadByte() != '\n')
        {
            var prefix = LastCompleteLine(_stream);
            // A file with no newline at all has no complete header and cannot be repaired.
            if (prefix == 0) throw new InvalidDataException("Incomplete recovery header");
            _stream.Seek(0, SeekOrigin.Begin);
            // The complete lines are replayed through PrefixStream first, so an invalid journal
            // throws before any repair file is created.
            using (var safePrefix = new PrefixStream(_stream, prefix)) ReadRecords(safePrefix);
            var tempPath = _stream.Name + ".truncated-" + Guid.NewGuid().ToString("N");
            EnsureRepairSpace(_stream.Name, _stream.Length);
            _stream.Seek(0, SeekOrigin.Begin);
            try
            {
                // The whole file, torn tail included, is copied to a uniquely named snapshot and
                // flushed. If the copy fails, the partial snapshot is deleted.
                using var snapshot = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                RepairStepForTest?.Invoke("copying");
                _stream.CopyTo(snapshot);
                snapshot.Flush(true);
            }
            catch
            {
                try { File.Delete(tempPath); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                throw;
            }
            RepairStepForTest?.Invoke("copied");
            // An empty .gap- marker file records the repair. RefreshGapProof then folds it into
            // JournalGapProof and sets RecoveredPartialTail.
            using (var marker = new FileStream(_stream.Name + ".gap-" + Guid.NewGuid().ToString("N"),
                FileMode.CreateNew, FileAccess.Write, FileShare.Read)) marker.Flush(true);
            RefreshGapProof();
            RepairStepForTest?.Invoke("marked");
            // Truncation comes last, after the snapshot and the marker are both on disk.
            _stream.SetLength(prefix);
            _stream.Flush(true);
            RepairStepForTest?.Invoke("truncated");
            _stream.Seek(0, SeekOrigin.End);
            return;
        }
        _stream.Seek(0, SeekOrigin.Begin);
        ReadRecords(_stream);
    }

    /// <summary>Proof of unresolved repairs, hashed over the gap marker names in ordinal order; more than 1024 markers are rejected.</summary>
    private void RefreshGapProof()
    {
        var directory = Path.GetDirectoryName(_stream.Name) ?? throw new InvalidDataException();
        var stem = Path.GetFileName(_stream.Name) + ".gap-";
        // Taking 1025 names is enough to detect more than 1024 markers without enumerating the
        // rest. Each suffix must be an N-format GUID.
        var markers = Directory.EnumerateFiles(directory, stem + "*").Select(Path.GetFileName)
            .OrderBy(name => name, StringComparer.Ordinal).Take(1025).ToArray();
        if (markers.Length > 1024 || markers.Any(name => name is null || !Guid.TryParseExact(name[stem.Length..], "N", out _)))
            throw new InvalidDataException("Invalid recovery gap markers");
        RecoveredPartialTail = markers.Length != 0;
        // The proof hashes the sorted names joined by newlines, so it changes whenever a marker is
        // added or removed.
        JournalGapProof = RecoveredPartialTail
            ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', markers)))) : null;
    }

    private static long LastCompleteLine(Stream stream)
    {
        var buffer = new byte[8192];
        // Scans backwards in 8 KiB chunks and returns the offset just after the last newline. For
        // a file holding A, a newline, B and C, it returns 2; with no newline it returns 0.
        for (long pos = stream.Length; pos > 0;)
        {
            var read = (int)Math.Min(buffer.Length, pos); var start = pos - read;
            stream.Seek(start, SeekOrigin.Begin); stream.ReadExactly(buffer.AsSpan(0, read));
            for (var i = read - 1; i >= 0; i--) if (buffer[i] == '\n') return start + i + 1;
            pos = start;
        }
        return 0;
    }

    private void ReadRecords(Stream sourceStream)
    {
        // This first parsed record is always the append checksum seed. A missing or altered seed makes every record unverifiable.
        using var reader = new BoundedLineReader(sourceStream);
        using (var header = JsonDocument.Parse(reader.ReadLine() ?? throw new InvalidDataException("Missing recovery header")))
        {
            // The header seeds _checksum for the chain and must match this instance's version,
            // session, base URL and free flag. An owner already known must match as well.
            var meta = VerifyRecord(header.RootElement, "", out _checksum).GetProperty("meta");
            var ownerId = meta.TryGetProperty("ownerId", out var owner) && owner.ValueKind == JsonValueKind.String
                ? owner.GetString() : null;
            if (meta.GetProperty("version").GetInt32() != FormatVersion || meta.GetProperty("sessionId").GetString() != SessionId
                || meta.GetProperty("baseUrl").GetString() != BaseUrl || meta.GetProperty("isFree").GetBoolean() != IsFree
                || OwnerId is not null && ownerId != OwnerId)
                throw new InvalidDataException("Recovery journal identity mismatch");
            // The file's owner and sequence replace the values passed to the constructor.
            OwnerId = ownerId;
            NextSeq = meta.GetProperty("seq").GetInt32();
        }
        // Each later record is verified against the running checksum, then dispatched on its key
        // under the same preconditions as the live method that wrote it, so a reordered or foreign
        // record fails the open.
        while (reader.ReadLine() is { } line)
        {
            using var doc = JsonDocument.Parse(line);
            var r = VerifyRecord(doc.RootElement, _checksum, out _checksum);
            if (r.TryGetProperty("flightIdentity", out var identityElement))
            {
                if (_terminal || ImportOpen || Identity is not null) throw new InvalidDataException("Invalid recovery flight identity record");
                var decoded = JsonSerializer.Deserialize<FlightIdentity>(identityElement, Json)
                    ?? throw new InvalidDataException();
                ValidateFlightIdentity(decoded); Identity = decoded;
            }
            else if (r.TryGetProperty("captureActive", out var captureElement))
            {
                // captureActive must be a boolean and requires a bound identity.
                if (_terminal || Identity is null || captureElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new InvalidDataException("Invalid recovery capture state");
                CaptureActive = captureElement.GetBoolean();
            }
            else if (r.TryGetProperty("importDescriptor", out var descriptorElement))
            {
                if (_terminal || _complete is not null || _skipIntent is not null || _importManifest is not null)
                    throw new InvalidDataException("Invalid import descriptor");
                var descriptor = JsonSerializer.Deserialize<ImportDescriptor>(descriptorElement, Json)
                    ?? throw new InvalidDataException("Missing import descriptor");
                ValidateImportDescriptor(descriptor);
                if (r.TryGetProperty("consumeCapture", out var consumed))
                {
                    if (_pendingCaptures.Count == 0 || consumed.GetString() != _pendingCaptures[0].CaptureId)
                        throw new InvalidDataException("Invalid initial import capture");
                    ValidateCaptureDescriptor(_pendingCaptures[0], descriptor);
                    _pendingCaptures.RemoveAt(0);
                }
                _importDescriptor = descriptor;
                _importManifest = ImportId(descriptor.Manifest); SnapshotImportBase();
                _importPrepared = false; _importCheckpoint = null;
            }
            else if (r.TryGetProperty("importBegin", out var begin))
            {
                if (_terminal || _complete is not null || _skipIntent is not null || _importManifest is not null)
                    throw new InvalidDataException("Invalid import start");
                _importManifest = ImportId(begin.GetString() ?? ""); SnapshotImportBase();
                _importPrepared = false; _importCheckpoint = null;
            }
            else if (r.TryGetProperty("importRestart", out var restart))
            {
                if (_terminal || _importDescriptor is null || _importManifest is null
                    || ImportId(restart.GetString() ?? "") != _importManifest)
                    throw new InvalidDataException("Invalid import restart");
                ResetImportSuffix();
            }
            else if (r.TryGetProperty("importCapture", out var capture))
            {
                var pending = JsonSerializer.Deserialize<PendingCapture>(capture, Json)
                    ?? throw new InvalidDataException();
                if (Identity is null || !CaptureActive || _terminal || _complete is not null
                    || _pendingCaptures.Count >= 256 || !Guid.TryParseExact(pending.CaptureId, "N", out _)
                    || !ValidCaptureFile(pending.Root) || pending.Tail is not null
                    || _pendingCaptures.Any(c => c.CaptureId == pending.CaptureId || c.Root == pending.Root))
                    throw new InvalidDataException("Invalid pending capture record");
                _pendingCaptures.Add(pending);
            }
            else if (r.TryGetProperty("importCaptureTail", out var captureTail))
            {
                var captureId = captureTail.GetProperty("captureId").GetString() ?? "";
                var tail = captureTail.GetProperty("tail").GetString() ?? "";
                var index = _pendingCaptures.FindIndex(c => c.CaptureId == captureId);
                var previous = captureTail.TryGetProperty("previousTail", out var p)
                    && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                if (Identity is null || !CaptureActive || _terminal || index < 0
                    || _pendingCaptures[index].Tail != previous
                    || !ValidCaptureFile(tail) || _pendingCaptures.Any(c => c.Root == tail || c.Tail == tail))
                    throw new InvalidDataException("Invalid pending capture tail record");
                _pendingCaptures[index] = _pendingCaptures[index] with { Tail = tail };
            }
            else if (r.TryGetProperty("importCaptureEmpty", out var emptyCapture))
            {
                var captureId = emptyCapture.GetProperty("captureId").GetString() ?? "";
                var root = emptyCapture.GetProperty("root").GetString() ?? "";
                var index = _pendingCaptures.FindIndex(c => c.CaptureId == captureId);
                if (index < 0 || _pendingCaptures[index].Root != root || _pendingCaptures[index].Tail is not null)
                    throw new InvalidDataException("Invalid empty capture record");
                _pendingCaptures.RemoveAt(index);
            }
            else if (r.TryGetProperty("importTransition", out var transition))
            {
                if (_terminal || _importDescriptor is null || !_importPrepared || _importCheckpoint is null
                    || ImportId(transition.GetProperty("previous").GetString() ?? "") != _importManifest)
                    throw new InvalidDataException("Invalid import transition");
                var next = JsonSerializer.Deserialize<ImportDescriptor>(transition.GetProperty("next"), Json)
                    ?? throw new InvalidDataException();
                ValidateImportDescriptor(next);
                ApplyImportTransition(next, transition.GetProperty("captureId").GetString() ?? "");
            }
            else if (r.TryGetProperty("importItem", out var item))
            {
                // On replay, an already applied item is an error, since the live path skips
                // duplicates instead of writing them.
                if (_terminal || _importManifest is null || _importPrepared || ImportAlreadyApplied(item))
                    throw new InvalidDataException("Invalid or duplicate import item");
                ValidateImportItem(item); ApplyImportItem(item);
            }
            else if (r.TryGetProperty("importGap", out var gapElement))
            {
                if (_terminal || _importManifest is null || _importPrepared)
                    throw new InvalidDataException("Invalid import gap");
                var gap = JsonSerializer.Deserialize<RecoveryGapIntervalDto>(gapElement, Json)
                    ?? throw new InvalidDataException();
                ValidateGap(gap);
                if (_allGaps.Any(old => old.Id == gap.Id)) throw new InvalidDataException("Duplicate import gap");
                _allGaps.Add(gap); _pendingGaps.Add(gap);
            }
            else if (r.TryGetProperty("importPrepared", out var prepared))
            {
                if (_terminal || _importManifest is null || _importPrepared ||
                    ImportId(prepared.GetString() ?? "") != _importManifest)
                    throw new InvalidDataException("Invalid import preparation");
                _importPrepared = true;
            }
            else if (r.TryGetProperty("importCheckpoint", out var checkpoint))
            {
                if (_terminal || _importManifest is null || _importPrepared)
                    throw new InvalidDataException("Invalid import checkpoint");
                _importCheckpoint = JsonSerializer.Deserialize<ImportCheckpoint>(checkpoint, Json)
                    ?? throw new InvalidDataException();
                ValidateCheckpoint(_importCheckpoint);
            }
            else if (r.TryGetProperty("importResumed", out var resumed))
            {
                if (_terminal || _importManifest is null || !_importPrepared
                    || ImportId(resumed.GetString() ?? "") != _importManifest)
                    throw new InvalidDataException("Invalid resumed import");
                _importPrepared = false;
            }
            else if (r.TryGetProperty("importActivated", out var active))
            {
                if (_terminal || _importManifest is null || !_importPrepared
                    || ImportId(active.GetString() ?? "") != _importManifest)
                    throw new InvalidDataException("Invalid import activation");
                // Mirrors ActivateImport: the checkpoint becomes activated evidence and the import
                // state is cleared.
                if (_importCheckpoint is not null) _activatedCheckpoints.Add(_importCheckpoint);
                _currentImportItems.Clear();
                _importManifest = null; _importDescriptor = null; _importPrepared = false; _importCheckpoint = null;
            }
            else if (r.TryGetProperty("p", out var p)) { EnsureNoImport(); var v = JsonSerializer.Deserialize<double[]>(p, Json) ?? throw new InvalidDataException(); _points.Add(v); ObservePoint(v); }
            else if (r.TryGetProperty("e", out var e)) { EnsureNoImport(); var v = JsonSerializer.Deserialize<TrackEventDto>(e, Json) ?? throw new InvalidDataException(); _events.Add(v); Observe(v.T); }
            else if (r.TryGetProperty("s", out var s)) { EnsureNoImport(); var v = JsonSerializer.Deserialize<double?[]>(s, Json) ?? throw new InvalidDataException(); _sop.Add(v); ObserveSop(v); }
            else if (r.TryGetProperty("gap", out var liveGapElement))
            {
                EnsureNoImport();
                var gap = JsonSerializer.Deserialize<RecoveryGapIntervalDto>(liveGapElement, Json)
                    ?? throw new InvalidDataException();
                ValidateGap(gap);
                if (_terminal || _complete is not null || _allGaps.Any(old => old.Id == gap.Id))
                    throw new InvalidDataException("Duplicate or terminal recovery gap");
                _allGaps.Add(gap); _pendingGaps.Add(gap);
            }
            else if (r.TryGetProperty("landingSimulator", out var simulator))
            { EnsureNoImport(); Landing.SetSimulator(simulator.GetString() ?? throw new InvalidDataException()); }
            else if (r.TryGetProperty("landingInput", out var landingInput))
            { EnsureNoImport(); Landing.Add(landingInput); }
            else if (r.TryGetProperty("batch", out var batchElement))
            {
                var batch = JsonSerializer.Deserialize<TrackBatchDto>(batchElement, Json) ?? throw new InvalidDataException();
                // Same checks as Prepare. Since NextSeq is rebuilt from the header and each ack, a
                // batch with a stale seq fails.
                if (_terminal || ImportOpen || _skipIntent is not null || batch.Seq != NextSeq || !IsPrefix(batch)) throw new InvalidDataException("Invalid recovery batch");
                if (_prepared is not null && !Same(_prepared, batch)) throw new InvalidDataException("Prepared recovery batch changed without rejection");
                _prepared = batch;
            }
            else if (r.TryGetProperty("skipIntent", out var skipElement))
            {
                var snapshot = JsonSerializer.Deserialize<TrackSkipSnapshot>(skipElement, Json) ?? throw new InvalidDataException();
                if (_terminal || ImportOpen || _prepared is null || _skipIntent is not null
                    || snapshot.SnapshotHash.Length != 64 || !snapshot.SnapshotHash.All(Uri.IsHexDigit)
                    || snapshot.Points.Count != 0 || snapshot.Events.Count != 0 || snapshot.Sop.Count != 0
                    || !TrackSkipCompatibility.IsCompatible(_prepared, snapshot))
                    throw new InvalidDataException("Invalid recovery skip intent");
                // The skipGap stored with the intent must be a skipped_packet gap with a new Id.
                var gap = JsonSerializer.Deserialize<RecoveryGapIntervalDto>(r.GetProperty("skipGap"), Json)
                    ?? throw new InvalidDataException();
                ValidateGap(gap);
                if (gap.Reason != "skipped_packet" || _allGaps.Any(existing => existing.Id == gap.Id)) throw new InvalidDataException("Invalid recovery skip gap");
                _skipIntent = snapshot; _allGaps.Add(gap); _pendingGaps.Add(gap);
                _complete = null; _completionSource = null; _completionEvidence = null;
            }
            else if (r.TryGetProperty("skipAck", out var skipAck))
            {
                var seq = skipAck.GetProperty("seq").GetInt32();
                if (ImportOpen || _prepared is null || _skipIntent is null || _prepared.Seq != seq
                    || _skipIntent.SnapshotHash != skipAck.GetProperty("snapshotHash").GetString()
                    || !IsPrefix(_prepared) || !TrackSkipCompatibility.IsCompatible(_prepared, _skipIntent)) throw new InvalidDataException("Invalid recovery skip ack");
                Consume(_prepared); _prepared = null; _skipIntent = null; NextSeq = checked(seq + 1);
            }
            else if (r.TryGetProperty("ack", out var ack))
            {
                var seq = ack.GetInt32();
                if (ImportOpen || _skipIntent is not null || _prepared is null || _prepared.Seq != seq || !IsPrefix(_prepared)) throw new InvalidDataException("Invalid recovery ack");
                Consume(_prepared); _prepared = null; NextSeq = checked(seq + 1);
            }
            else if (r.TryGetProperty("reject", out var reject))
            {
                if (ImportOpen || _skipIntent is not null || _prepared is null || _prepared.Seq != reject.GetInt32()) throw new InvalidDataException("Invalid recovery rejection");
                _prepared = null;
            }
            else if (r.TryGetProperty("pilotSubmit", out var submit))
            {
                EnsureNoImport();
                if (_complete is not null || _terminal) throw new InvalidDataException("Repeated submission intent");
                // Maps the stored source string back to the enum; unknown text fails the open.
                _completionSource = submit.GetProperty("source").GetString() switch
                {
                    "manual" => SubmitSource.Manual,
                    "configuredAuto" => SubmitSource.ConfiguredAuto,
                    "internalAutoFile" => SubmitSource.InternalAutoFile,
                    _ => throw new InvalidDataException("Unknown submission source")
                };
                _complete = JsonSerializer.Deserialize<CompleteDto>(submit.GetProperty("body"), Json)
                    ?? throw new InvalidDataException();
                _completionEvidence = submit.TryGetProperty("evidence", out var evidence)
                    && evidence.ValueKind != JsonValueKind.Null
                    ? JsonSerializer.Deserialize<EvidenceCommit>(evidence, Json)
                      ?? throw new InvalidDataException()
                    : null;
                // The body's gap summary must still agree with the replayed gap list.
                if (!ValidSubmissionGaps(_complete, _completionEvidence))
                    throw new InvalidDataException("Submission gap proof does not match journal");
                if (_allGaps.Count > 0 && (!submit.TryGetProperty("gapApprovalProof", out var proof)
                    || proof.ValueKind != JsonValueKind.String
                    || proof.GetString() != GapApprovalProof(_completionEvidence?.Previous)))
                {
                    // A crash after truncate can leave prior events before an unconfirmed submit line.
                    // Accepting that line would authorize evidence the pilot never approved. Startup will
                    // re-create an equivalent pending submission from prior and current committed files.
                    if (!RecoveredPartialTail) throw new InvalidDataException("Submission gap approval does not match journal");
                    _complete = null; _completionSource = null; _completionEvidence = null; continue;
                }
            }
            else if (r.TryGetProperty("done", out _)) { EnsureNoImport(); _terminal = true; }
            else if (r.TryGetProperty("discard", out _))
            { if (_terminal) throw new InvalidDataException("Duplicate terminal record"); _terminal = true; Discarded = true; }
            else throw new InvalidDataException("Unknown recovery record");
        }
    }
    /// <summary>
    /// Takes _gate so that disposal cannot interleave with a write in progress.
    /// </summary>
    public void Dispose() { lock (_gate) _stream.Dispose(); }

    /// <summary>
    /// Read-only, forward-only view over the first length bytes of source. It lets ReadRecords
    /// parse the complete lines without reaching the torn tail.
    /// </summary>
    private sealed class PrefixStream(Stream source, long length) : Stream
    {
        private long _position;
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => length; public override long Position { get => _position; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Each read is clamped to the bytes remaining. At the limit the request becomes zero,
            // 0 is returned, and the reader sees the end of the stream.
            var read = source.Read(buffer, offset, (int)Math.Min(count, length - _position));
            _position += read; return read;
        }
        public override int Read(Span<byte> buffer)
        {
            var read = source.Read(buffer[..(int)Math.Min(buffer.Length, length - _position)]);
            _position += read; return read;
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

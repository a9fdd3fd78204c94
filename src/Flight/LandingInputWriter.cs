using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace ValdaTec.Flight;

internal sealed partial class LandingInputWriter : IAsyncDisposable
{
    /// <summary>
    /// The check in WriteRecordAsync counts the whole line, envelope and checksum included, so no
    /// record that would cross this size is ever written in part.
    /// </summary>
    internal const long MaxFileBytes = 2147483648; // 2 GiB

    private readonly Channel<Work> _queue;
    private readonly FileStream _file;
    private readonly Task _worker;
    private readonly Task _timer;
    private readonly int _batchSize;
    private readonly Func<Task>? _beforeWrite;
    /// <summary>
    /// Only ever moves from 0 to 1, and only through Fail, so FailedChanged is raised at most once.
    /// </summary>
    private int _failed;
    private long _accepted, _committed;

    public bool Failed => Volatile.Read(ref _failed) != 0;
    public event Action? FailedChanged;
    public string? FailureReason { get; private set; }

    private void Fail(string reason)
    {
        // The exchange decides which caller wins, so when several threads fail at once only the
        // first reason is kept.
        if (Interlocked.Exchange(ref _failed, 1) == 0)
        {
            FailureReason = reason;
            // A throwing handler must not turn a recorded failure into an exception on the append
            // or write path.
            try { FailedChanged?.Invoke(); } catch { }
        }
    }

    public long Accepted => Interlocked.Read(ref _accepted);
    public long Committed => Interlocked.Read(ref _committed);

    private readonly CancellationTokenSource _timerStop = new();
    private string _checksum = "";

    public LandingInputWriter(
        string path,
        int capacity = 4096,
        int batchSize = 64,
        Func<Task>? beforeWrite = null)
    {
        // The limit of 4096 keeps one batch at no more than 4096 inputs of up to 16384 bytes each
        // before compression.
        if (capacity < 1 || batchSize is < 1 or > 4096) throw new ArgumentOutOfRangeException();
        _batchSize = batchSize;
        _beforeWrite = beforeWrite;
        // CreateNew throws if the path already exists, so an earlier recording is never
        // overwritten or appended to.
        _file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, true);
        _queue = Channel.CreateBounded<Work>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        _worker = Task.Run(WriteLoop);
        _timer = Task.Run(TimerLoop);
    }

    public bool TryAppend(object input)
    {
        if (Failed) return false;
        // A Serialized input arrives as its exact wire text
        // - re-serializing an equal value is not guaranteed: dictionary
        // ordering or a future field would change the checksum chain after
        // any recovery of that record.
        string text;
        int bytes;
        try
        {
            // Serialization runs on the caller's thread, so the worker only ever handles strings
            // whose size is already known.
            text = input is Serialized pre ? pre.Json : RecoveryInput.SerializeBounded(input);
        }
        catch (Exception ex)
        {
            Fail("input not serializable: " + ex.Message);
            return false;
        }
        bytes = Encoding.UTF8.GetByteCount(text);
        // The limit is in UTF-8 bytes rather than characters; for example 6000 Cyrillic characters
        // take 12000 bytes and pass.
        if (bytes > 16384)
        {
            Fail($"input of {bytes} bytes exceeds 16384");
            return false;
        }
        // TryWrite never waits. A full queue fails the whole writer instead of blocking the
        // simulator thread or dropping one input unnoticed.
        if (!_queue.Writer.TryWrite(new Work(text, null))) { Fail("input queue overflow"); return false; }
        Interlocked.Increment(ref _accepted);
        return true;
    }

    internal sealed record LandingCommit(long Count, string Checksum);

    private sealed record Work(string? Input, TaskCompletionSource<LandingCommit>? Barrier, bool Close = false);

    internal sealed record Serialized(string Json);

    public async Task<LandingCommit> CommitAsync(CancellationToken ct = default)
    {
        if (Failed) throw new IOException("Landing input queue failed or overflowed");
        var done = new TaskCompletionSource<LandingCommit>(TaskCreationOptions.RunContinuationsAsynchronously);
        // WriteAsync waits while the queue is full, unlike TryAppend, so a commit is delayed
        // rather than lost.
        await _queue.Writer.WriteAsync(new Work(null, done), ct);
        var commit = await done.Task.WaitAsync(ct);
        // Checked again because the worker can fail after this barrier was already resolved by an
        // earlier flush.
        if (Failed) throw new IOException("Landing input queue failed or overflowed");
        return commit;
    }

    // Commits once a second whenever inputs were accepted since the last commit.
    private async Task TimerLoop()
    {
        long last = 0;
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), _timerStop.Token);
                // Comparing the totals, not a flag, means an idle second enqueues no barrier and
                // writes no empty commit.
                long accepted = Accepted;
                if (accepted != last)
                {
                    await CommitAsync(_timerStop.Token);
                    last = accepted;
                }
            }
        }
        catch (OperationCanceledException) when (_timerStop.IsCancellationRequested) { }
        catch (Exception ex) { Fail("commit timer: " + ex.Message); }
    }

    // Objects are serialized and compressed as one Brotli block, then flushed as one JSON-framed data
    // record plus one commit; reader counts only committed records.
    //
    // Wire, per committed batch:
    //   {"record":{"record":"BASE64-of(brotli(JSON array of inputs))","count":N},"checksum":...}
    //   {"record":{"written":N,"entirely":BOOL},"checksum":...}
    private async Task WriteLoop()
    {
        var barriers = new List<TaskCompletionSource<LandingCommit>>();
        long written = 0;
        int sinceCommit = 0;
        var pending = new List<string>(_batchSize);
        try
        {
            // The worker is the only reader and the only code that touches _file and _checksum, so
            // the checksum chain needs no lock.
            await foreach (var item in _queue.Reader.ReadAllAsync())
            {
                if (item.Input is not null)
                {
                    // Awaited before each input is added, so the hook can slow the worker and let
                    // the bounded queue fill.
                    if (_beforeWrite is not null) await _beforeWrite();
                    pending.Add(item.Input);
                    written++;
                    sinceCommit++;
                }
                if (item.Barrier is not null) barriers.Add(item.Barrier);
                // A barrier or a close always writes a commit, even with no pending inputs, so
                // every waiter gets an identity.
                if (sinceCommit >= _batchSize || item.Barrier is not null || item.Close)
                {
                    if (pending.Count > 0)
                    {
                        using var compressed = new MemoryStream();
                        using (var brotli = new BrotliStream(compressed, CompressionLevel.Fastest, true))
                        {
                            // Each entry is already valid JSON text, so joining them with commas
                            // builds the array without parsing it again.
                            var block = Encoding.UTF8.GetBytes("[" + string.Join(',', pending) + "]");
                            await brotli.WriteAsync(block);
                        }
                        await WriteRecordAsync(JsonSerializer.Serialize(new
                        {
                            record = Convert.ToBase64String(compressed.ToArray()),
                            count = pending.Count
                        }));
                        pending.Clear();
                    }
                    // The commit record carries the running total, not the batch size: batches of
                    // 64 and then 10 give written 64, then 74.
                    await WriteRecordAsync(JsonSerializer.Serialize(new { written, entirely = item.Close }));
                    await _file.FlushAsync();
                    // Flush(true) asks the OS to write through to the disk; only after it do
                    // Committed and the barriers report the prefix.
                    _file.Flush(true);
                    Interlocked.Exchange(ref _committed, written);
                    sinceCommit = 0;
                    // One fsync covers every barrier in the batch; each
                    // identity carries the committed record count and the
                    // chain checksum AT that prefix.
                    foreach (var b in barriers) b.TrySetResult(new LandingCommit(written, _checksum));
                    barriers.Clear();
                }
            }
        }
        catch (Exception ex)
        {
            Fail("write: " + ex.Message);
            // Completing with the exception makes later CommitAsync writes throw instead of
            // waiting on a worker that has stopped.
            _queue.Writer.TryComplete(ex);
            foreach (var b in barriers) b.TrySetException(ex);
            while (_queue.Reader.TryRead(out var w)) w.Barrier?.TrySetException(ex);
        }
        finally
        {
            await _file.DisposeAsync();
        }
    }

    private static string Checksum(string previous, string payload)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(previous + payload)));

    private async Task WriteRecordAsync(string payload)
    {
        var next = Checksum(_checksum, payload);
        var line = Encoding.UTF8.GetBytes($"{{\"record\":{payload},\"checksum\":\"{next}\"}}\n");
        // _file.Length counts bytes already buffered by the stream, so the check uses the full
        // size even before a flush.
        if (_file.Length + line.Length > MaxFileBytes)
            throw new IOException("Landing input limit reached");
        await _file.WriteAsync(line);
        // The chain only moves forward once the write has been issued; a throw here leaves
        // _checksum at the last written record.
        _checksum = next;
    }

    public async ValueTask DisposeAsync()
    {
        // Stop the timer before closing the channel: a commit enqueued into
        // a completed channel would fail.
        _timerStop.Cancel();
        await _timer;
        if (!Failed)
        {
            var done = new TaskCompletionSource<LandingCommit>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The Close item is written as a commit with entirely = true, which marks the
            // recording as finished normally.
            try { await _queue.Writer.WriteAsync(new Work(null, done, true)); await done.Task; }
            catch (Exception ex) { Fail("close: " + ex.Message); }
        }
        _queue.Writer.TryComplete();
        await _worker;
        _timerStop.Dispose();
    }

    internal static (IReadOnlyList<JsonElement> Committed, bool Ambiguous, bool Corrupt, bool Entirely, IReadOnlyList<LandingCommit> Identities) ReadCommitted(string path)
    {
        var all = new List<JsonElement>();
        long materializedBytes = 0;
        var recovery = VisitCommitted(path, input =>
        {
            // Counts the raw JSON text length of each input, checked before it is cloned into
            // memory.
            materializedBytes += input.GetRawText().Length;
            if (materializedBytes > 128 * 1024 * 1024)
                throw new InvalidDataException("Landing materialized input limit reached");
            all.Add(input.Clone());
        });
        // The committed count is authoritative.
        if (all.Count > recovery.Committed)
            all.RemoveRange(checked((int)recovery.Committed), all.Count - checked((int)recovery.Committed));
        return (all, recovery.Ambiguous, recovery.Corrupt, recovery.Entirely, recovery.Identities);
    }

    /// <summary>
    /// What a reader found: Committed inputs, whether a tail follows the last commit (a torn line
    /// or data with no commit after it), whether the chain broke, whether the last commit closed
    /// the file entirely, and every commit with the chain checksum after its line.
    /// </summary>
    internal sealed record CommittedRead(long Committed, bool Ambiguous, bool Corrupt, bool Entirely,
        IReadOnlyList<LandingCommit> Identities);

    internal static CommittedRead VisitCommitted(string path, Action<JsonElement> visitor)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return VisitCommitted(stream, visitor);
    }

    /// <summary>
    /// Reads the stream from its start and leaves it open, since callers hash and visit the same
    /// stream more than once. Inputs reach the visitor only once a commit line covers them; the
    /// first line that breaks the checksum chain or does not decode ends the read as corrupt.
    /// </summary>
    internal static CommittedRead VisitCommitted(Stream stream, Action<JsonElement> visitor)
    {
        // Every line the writer finished ends in "\n"; a last line without one is a torn append.
        bool torn = false;
        if (stream.Length > 0) { stream.Seek(-1, SeekOrigin.End); torn = stream.ReadByte() != '\n'; }
        stream.Seek(0, SeekOrigin.Begin);
        var commits = new List<LandingCommit>();
        var pending = new List<JsonDocument>();
        long committed = 0, pendingCount = 0;
        bool entirely = false, corrupt = false;
        string checksum = "";
        try
        {
            using var reader = new BoundedLineReader(stream);
            string? line = ReadLineOrNull(reader, ref corrupt);
            while (line is not null && !corrupt)
            {
                string? next = ReadLineOrNull(reader, ref corrupt);
                if (torn && next is null && !corrupt) break;
                JsonDocument? batch = null;
                (long Written, bool Entirely)? commit = null;
                try
                {
                    using var envelope = JsonDocument.Parse(line);
                    var record = envelope.RootElement.GetProperty("record");
                    var expected = Checksum(checksum, record.GetRawText());
                    if (envelope.RootElement.GetProperty("checksum").GetString() != expected)
                        throw new InvalidDataException("Landing input checksum mismatch");
                    if (record.TryGetProperty("written", out var written))
                        commit = (written.GetInt64(), record.GetProperty("entirely").GetBoolean());
                    else
                        batch = Decode(record.GetProperty("record").GetString()!, record.GetProperty("count").GetInt32());
                    checksum = expected;
                }
                catch (Exception ex) when (ex is JsonException or InvalidDataException or FormatException
                    or KeyNotFoundException or InvalidOperationException or IOException)
                {
                    corrupt = true;
                    break;
                }
                if (batch is not null) { pending.Add(batch); pendingCount += batch.RootElement.GetArrayLength(); }
                else if (commit is { } c)
                {
                    // The commit carries the running total, so it must cover exactly what came before.
                    if (c.Written != committed + pendingCount) { corrupt = true; break; }
                    foreach (var doc in pending)
                    {
                        foreach (var input in doc.RootElement.EnumerateArray()) visitor(input);
                        doc.Dispose();
                    }
                    pending.Clear();
                    pendingCount = 0;
                    committed = c.Written;
                    entirely = c.Entirely;
                    commits.Add(new LandingCommit(committed, checksum));
                }
                line = next;
            }
            return new CommittedRead(committed, torn || pending.Count > 0, corrupt, entirely, commits);
        }
        finally { foreach (var doc in pending) doc.Dispose(); }
    }

    private static string? ReadLineOrNull(BoundedLineReader reader, ref bool corrupt)
    {
        try { return reader.ReadLine(); }
        catch (InvalidDataException) { corrupt = true; return null; }
    }

    // One data record: the Brotli block of a JSON array holding exactly `count` inputs. The
    // decompressed size is held to what the writer can produce (4096 inputs of 16384 bytes).
    private static JsonDocument Decode(string data, int count)
    {
        if (count is < 1 or > 4096) throw new InvalidDataException("Invalid landing input count");
        using var brotli = new BrotliStream(new MemoryStream(Convert.FromBase64String(data)), CompressionMode.Decompress);
        using var block = new MemoryStream();
        var buffer = new byte[81920];
        for (int read; (read = brotli.Read(buffer)) > 0;)
        {
            if (block.Length + read > 2 + 4096L * 16385) throw new InvalidDataException("Landing input block too large");
            block.Write(buffer, 0, read);
        }
        var doc = JsonDocument.Parse(block.ToArray());
        if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() != count)
        {
            doc.Dispose();
            throw new InvalidDataException("Landing input count mismatch");
        }
        return doc;
    }

    // True when the file's committed prefix ENDS at exactly this identity:
    // a longer, later committed prefix of the same recording must not admit
    // it.
    internal static bool VerifyCommit(string path, LandingCommit expected)
    {
        var committed = VisitCommitted(path, _ => { });
        // A recording that ended normally is refused, and so is one whose committed count has
        // since moved beyond expected.Count.
        return !committed.Corrupt && !committed.Entirely
            && committed.Committed == expected.Count
            && committed.Identities.Contains(expected);
    }
}

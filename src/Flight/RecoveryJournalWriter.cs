using System.Collections.Concurrent;
using System.Threading.Channels;

namespace ValdaTec.Flight;

/// <summary>
/// Single ordered durable-write worker. Callers queue the final state first,
/// then await the returned barrier, so no later live/event input can pass an
/// earlier checkpoint.
/// </summary>
internal sealed class RecoveryJournalWriter
{
    /// <summary>
    /// Closing tasks stay here after completion and are removed only by WaitClosedAsync; the key
    /// comparison ignores case, so paths that differ only in case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> Closing = new(StringComparer.OrdinalIgnoreCase);

    internal static async Task WaitClosedAsync(string path, CancellationToken ct)
    {
        if (!Closing.TryGetValue(path, out var task))
        {
            return;
        }

        await task.WaitAsync(ct).ConfigureAwait(false);
        // Removes the pair only if it still maps to this task, so a newer close published under
        // the same path in the meantime is kept.
        Closing.TryRemove(new KeyValuePair<string, Task>(path, task));
    }
    private sealed record Entry(Action? Write, TaskCompletionSource? Barrier);
    private readonly Channel<Entry> _queue;
    private readonly Task _worker;
    private readonly Action<Exception> _failed;
    private readonly RecoveryJournal _journal;
    private Exception? _failure, _diskFailure;
    private int _closed;

    internal RecoveryJournalWriter(RecoveryJournal journal, Action<Exception> failed, int capacity = 4096)
    {
        _journal = journal;
        _failed = failed;
        _queue = Channel.CreateBounded<Entry>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            AllowSynchronousContinuations = false,
        });
        _worker = Task.Run(WorkAsync);
    }

    internal bool TryPoint(double[] value) => TrySnapshot(() =>
    {
        // A throw here is caught by TrySnapshot and makes the writer fail for good, not just drop
        // this sample.
        if (value.Length > 256) throw new InvalidDataException("Recovery point too large");
        // The array is copied on the caller's thread so later changes by the caller cannot reach
        // the queued write.
        var snapshot = value.ToArray();
        return j => j.Point(snapshot);
    });
    internal bool TrySop(double?[] value) => TrySnapshot(() =>
    {
        if (value.Length > 256) throw new InvalidDataException("Recovery SOP sample too large");
        var snapshot = value.ToArray();
        return j => j.Sop(snapshot);
    });
    internal bool TryEndCapture() => TrySnapshot(() => j => j.EndCapture());
    internal bool TryEvent(ValdaTec.Api.TrackEventDto value) => TrySnapshot(() =>
    {
        var snapshot = RecoveryInput.CopyEvent(value);
        return j => j.Event(snapshot);
    });

    /// <summary>
    /// Copies the input on the caller's thread and queues the journal mutation.
    /// A failure while copying or queueing is terminal for the writer.
    /// </summary>
    private bool TrySnapshot(Func<Action<RecoveryJournal>> copy)
    {
        // Checked again in TryAppend because copy() runs in between and the writer may close or
        // fail during the copy.
        if (Volatile.Read(ref _closed) != 0 || Volatile.Read(ref _failure) != null) return false;
        try { return TryAppend(copy()); }
        catch (Exception ex) { Fail(ex); return false; }
    }

    private bool TryAppend(Action<RecoveryJournal> append)
    {
        if (Volatile.Read(ref _closed) != 0 || Volatile.Read(ref _failure) != null) return false;
        // Overflow is a terminal I/O condition for the bounded queue.
        if (_queue.Writer.TryWrite(new Entry(() => append(_journal), null))) return true;

        // TryWrite never waits, so a full queue of 4096 entries by default fails the writer
        // instead of blocking the caller.
        Fail(new IOException("Recovery journal queue overflow"));
        return false;
    }

    internal async Task BarrierAsync(CancellationToken ct = default)
    {
        var managedFailure = Volatile.Read(ref _failure);
        if (managedFailure != null) throw new IOException("Recovery journal writer failed", managedFailure);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Unlike the Try methods, the barrier waits for room in a full queue instead of failing.
        try { await _queue.Writer.WriteAsync(new Entry(null, done), ct).ConfigureAwait(false); }
        catch (ChannelClosedException) { throw new IOException("Recovery journal writer is closed", _failure); }
        // Completes only after every entry queued earlier has run, because the single worker
        // handles entries in order.
        await done.Task.WaitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Queues the durable activation effect after the publication that proves
    /// its checkpoint was promoted. Both effects stay on this one serial worker,
    /// preventing later journal bytes from racing activation.
    /// </summary>
    internal Task QueueActivation(string manifest, RecoveryJournal.ImportCheckpoint checkpoint, Task<bool> published)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // TryWrite returns false both when the queue is full and after it was completed, so either
        // case throws to the caller.
        if (Volatile.Read(ref _closed) != 0 || Volatile.Read(ref _failure) != null || !_queue.Writer.TryWrite(new Entry(() =>
        {
            // Blocks the worker until publication finishes, so nothing queued after the activation
            // can be written before it.
            if (!published.GetAwaiter().GetResult())
                throw new InvalidDataException("Recorder publication was cancelled");
            // A failure raised after this entry was queued, such as a later overflow, stops the
            // activation even though the entry still runs.
            var failedBeforeActivation = Volatile.Read(ref _failure);
            if (failedBeforeActivation != null) throw new IOException("Recovery queue failed before activation", failedBeforeActivation);
            _journal.ActivateImport(manifest, checkpoint);
        }, done))) throw new IOException("Unable to queue import activation");
        return done.Task;
    }

    private void Fail(Exception ex)
    {
        // Only the first failure is kept and reported; later ones return here without completing
        // the queue or calling back again.
        if (Interlocked.CompareExchange(ref _failure, ex, null) != null) return;
        _queue.Writer.TryComplete();
        _failed(ex);
    }
    private async Task WorkAsync()
    {
        await foreach (var e in _queue.Reader.ReadAllAsync())
        {
            var failure = Volatile.Read(ref _diskFailure);
            // After a failed write, remaining entries are drained without running, and every
            // barrier among them fails.
            if (failure != null) { e.Barrier?.TrySetException(new IOException("Recovery journal writer failed", failure)); continue; }
            try
            {
                e.Write?.Invoke();
                // A write can succeed while the writer has already failed elsewhere; the barrier
                // then fails so the caller does not treat the data as durable.
                var terminalFailure = Volatile.Read(ref _failure);
                if (terminalFailure != null) e.Barrier?.TrySetException(new IOException("Recovery journal writer failed", terminalFailure));
                else e.Barrier?.TrySetResult();
            }
            catch (Exception ex)
            {
                _diskFailure = ex;
                Fail(ex);
                e.Barrier?.TrySetException(new IOException("Recovery journal writer failed", ex));
            }
        }
    }

    internal Task CloseAsync()
    {
        // Completing the queue lets the worker finish the entries already queued and then end.
        if (Interlocked.Exchange(ref _closed, 1) == 0) _queue.Writer.TryComplete();
        return _worker;
    }

    /// <summary>
    /// Closes the queue, waits for the worker and the uploader to go idle, then
    /// disposes the journal. The closing task is published per path so a later
    /// caller on the same path can wait for that disposal.
    /// </summary>
    internal Task CloseAndDisposeAsync(Task uploaderIdle)
    {
        var path = _journal.FilePath;
        var closing = CloseAndDisposeAsync();
        // Published after the close has started; a caller that looks up the path before this line
        // finds no entry and does not wait.
        Closing[path] = closing;
        return closing;

        async Task CloseAndDisposeAsync()
        {
            try
            {
                await Task.WhenAll(CloseAsync(), uploaderIdle).ConfigureAwait(false);
            }
            finally
            {
                // Always release the stream, even when closing failed.
                _journal.Dispose();
                // Completed tasks stay cached; WaitClosedAsync removes them.
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValdaTec.Api;
namespace ValdaTec.Photos;
/// <summary>
/// Resumable upload of a flight's photos. The persisted set of committed ids
/// lets a retry or a restart continue where it stopped.
/// </summary>
internal sealed class ScreenshotUploader(
    ScreenshotStore store,
    ApiClient api)
{
    /// <summary>
    /// Serializes SelectAsync and UploadAsync within this instance, so the batch file is never read
    /// and rewritten by both at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Replaces the saved upload selection; photos already uploaded must
    /// stay selected.
    /// </summary>
    internal async Task SelectAsync(
        Guid sessionId,
        IReadOnlyCollection<Guid> selected,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var batch = store.LoadBatch(sessionId);
            // One to four distinct photos, each a capture that exists on disk.
            if (selected.Count is < 1 or > ScreenshotStore.MaxDraftPhotos
                || selected.Distinct().Count() != selected.Count)
            {
                throw new ArgumentException("Choose between one and four photos", nameof(selected));
            }
            // Selection is checked before this rule: a server-committed photo must stay selected,
            // or the record of what is uploaded would be lost.
            if (batch is not null && batch.Uploaded.Any(id => !selected.Contains(id)))
            {
                throw new InvalidOperationException(
                    "An uploaded photo cannot be removed from the batch");
            }
            // Only finished originals in the session folder qualify; unassigned or still-capturing
            // photos are rejected.
            var originals = store.Photos(sessionId).ToHashSet();
            if (selected.Any(id => !originals.Contains(id)))
            {
                throw new ArgumentException("Photo is not in this flight", nameof(selected));
            }
            // Keeps the already uploaded ids and replaces only the selection.
            store.SaveBatch(
                sessionId,
                new ScreenshotStore.Batch(
                    selected.ToArray(),
                    batch?.Uploaded ?? []));
        }
        finally
        {
            _gate.Release();
        }
    }
    internal async Task UploadAsync(Guid sessionId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var batch = store.LoadBatch(sessionId)
                ?? throw new InvalidOperationException("No photos selected");
            // The status is checked once, before any upload; a change during the loop is not seen.
            var status = await api.GetPhotoSessionStatusAsync(
                sessionId, ct).ConfigureAwait(false);
            if (!status.Accepted || !status.UploadEnabled)
            {
                // The server must have accepted the flight and enabled uploads.
                throw new InvalidOperationException(
                    "Flight photos are not available yet");
            }
            var uploaded = batch.Uploaded.ToList();
            // Photos go up in selection order, one at a time, and each saved batch contains that
            // progress.
            foreach (var photoId in batch.Selected)
            {
                if (!uploaded.Contains(photoId))
                {
                    ct.ThrowIfCancellationRequested();
                    var bytes = store.Prepare(sessionId, photoId);
                    // If the upload succeeds but SaveBatch fails, the photo is not recorded and a
                    // retry sends it again with the same photoId.
                    await api.UploadFlightPhotoAsync(
                        sessionId, photoId, bytes, ct).ConfigureAwait(false);
                    // Commit progress per photo; a restart re-uploads only
                    // the photos not yet recorded as uploaded.
                    uploaded.Add(photoId);
                    store.SaveBatch(sessionId, new ScreenshotStore.Batch(
                        batch.Selected, uploaded.ToArray()));
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}

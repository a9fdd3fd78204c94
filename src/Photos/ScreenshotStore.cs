using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace ValdaTec.Photos;
/// <summary>
/// Stores flight photos in one directory per flight session under the
/// given root. Capture writes to a temporary file that finalization turns
/// into an original PNG, and upload preparation lazily encodes and caches a
/// JPEG beside it. Unassigned captures wait outside the session directories
/// until they are assigned to a session with its flight context.
/// </summary>
internal sealed class ScreenshotStore(string root)
{
    /// <summary>
    /// The directory name is the GUID in "D" format, which Sessions and Photos parse back with the
    /// same format, so a change here must change both.
    /// </summary>
    private string SessionDir(Guid sessionId)
        => Path.Combine(root, sessionId.ToString("D"));
    internal string OriginalPath(Guid sessionId, Guid photoId)
        => Path.Combine(SessionDir(sessionId), $"{photoId:D}.png");
    internal string PreparedPath(Guid sessionId, Guid photoId)
        => Path.Combine(SessionDir(sessionId), $"{photoId:D}.jpg");
    /// <summary>
    /// All sessions with at least one photo on disk (newest folder first).
    /// The directory is named by the session's GUID
    /// (<see cref="OriginalPath"/>); folders that are not valid GUIDs, or
    /// empty of photos, are not sessions and are left out.
    /// </summary>
    internal IReadOnlyList<Guid> Sessions()
    {
        if (!Directory.Exists(root))
        {
            return [];
        }
        // Guid.Empty stands for an unparsable name and is then filtered out, so a folder literally
        // named with the all-zero GUID is never listed.
        return Directory.EnumerateDirectories(root)
            .Select(Path.GetFileName)
            .Select(name => Guid.TryParseExact(name, "D", out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty && Photos(id).Count > 0)
            .OrderByDescending(id => Directory.GetCreationTimeUtc(SessionDir(id)))
            .ToArray();
    }
    /// <summary>
    /// Creates the session directory first so the capture writer can open the ".tmp" file directly;
    /// the returned path ends in ".png.tmp", so Photos never sees a half-written file.
    /// </summary>
    internal string NewCapturePath(Guid sessionId, Guid photoId)
    {
        Directory.CreateDirectory(SessionDir(sessionId));
        return OriginalPath(sessionId, photoId) + ".tmp";
    }
    /// <summary>
    /// The rename publishes the capture only once it is complete; it throws if the ".tmp" is
    /// missing or the PNG already exists.
    /// </summary>
    internal void FinishCapture(Guid sessionId, Guid photoId)
        => File.Move(OriginalPath(sessionId, photoId) + ".tmp",
            OriginalPath(sessionId, photoId));
    /// <summary>
    /// Moves the pending capture out to the Unassigned folder instead of finishing it in this
    /// session.
    /// </summary>
    internal void PreserveUnassigned(Guid sessionId, Guid photoId)
        => File.Move(OriginalPath(sessionId, photoId) + ".tmp",
            NewUnassignedCapturePath(photoId));
    private string UnassignedPath(Guid photoId)
        => Path.Combine(root, "Unassigned", $"{photoId:D}.png");
    internal string NewUnassignedCapturePath(Guid photoId)
    {
        Directory.CreateDirectory(Path.Combine(root, "Unassigned"));
        return UnassignedPath(photoId);
    }
    /// <summary>
    /// The context is written before the photo moves, so a session folder that holds a photo also
    /// holds its flight.json even if the move then fails.
    /// </summary>
    internal void AssignOriginal(
        Guid sessionId,
        Guid photoId,
        FlightContext context)
    {
        SaveContext(sessionId, context);
        File.Move(UnassignedPath(photoId),
            OriginalPath(sessionId, photoId));
    }
    /// <summary>
    /// The photos of a session on disk, oldest first.
    /// </summary>
    internal IReadOnlyList<Guid> Photos(Guid sessionId)
    {
        var dir = SessionDir(sessionId);
        if (!Directory.Exists(dir))
        {
            return [];
        }
        // Only "*.png" originals count; the cached ".jpg" files and the json files in the same
        // folder are ignored.
        return Directory.EnumerateFiles(dir, "*.png")
            .Select(f => Guid.TryParseExact(
                Path.GetFileNameWithoutExtension(f), "D", out var id)
                    ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .OrderBy(id => File.GetCreationTimeUtc(OriginalPath(sessionId, id)))
            .ToArray();
    }
    internal void SaveContext(Guid sessionId, FlightContext context)
    {
        var dir = SessionDir(sessionId);
        Directory.CreateDirectory(dir);
        WriteAtomic(Path.Combine(dir, "flight.json"),
            JsonSerializer.Serialize(context));
    }
    /// <summary>
    /// Returns null both when no context was saved and when the file is not valid JSON, so callers
    /// cannot tell the two apart.
    /// </summary>
    internal FlightContext ReadContext(Guid sessionId)
    {
        var path = Path.Combine(SessionDir(sessionId), "flight.json");
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<FlightContext>(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            return null;
        }
    }
    /// <param name="Selected">Source photos currently chosen for upload, ordered.</param>
    /// <param name="Uploaded">Selected photos already committed by the server.</param>
    internal sealed record Batch(Guid[] Selected, Guid[] Uploaded);
    /// <summary>
    /// The non-secret flight context stored with a session's photos.
    /// </summary>
    internal sealed record FlightContext(
        string FlightNumber,
        string Departure,
        string Arrival,
        bool IsFree);
    /// <summary>
    /// Writes to a uniquely named sibling file, flushes it to disk, then replaces the target, so
    /// readers see either the old json or the new one, never a partial write.
    /// </summary>
    private static void WriteAtomic(string path, string json)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp,
                FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(json);
                writer.Flush();
                // Flush(true) asks the OS to write through to the disk before the rename makes the
                // file visible.
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            // Runs only when the write or the move failed; after a successful move the temp name
            // no longer exists.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
    internal const int MaxDraftPhotos = 4;
    /// <summary>
    /// Last photo selection, in order, for a session; null when none was
    /// saved. Bounded and de-duplicated like the upload batch; a corrupt,
    /// oversized or duplicated draft is the same as none.
    /// </summary>
    internal Guid[] LoadDraft(Guid sessionId)
    {
        var path = Path.Combine(SessionDir(sessionId), "draft.json");
        if (!File.Exists(path))
        {
            return null;
        }
        Guid[] draft;
        try
        {
            draft = JsonSerializer.Deserialize<Guid[]>(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            return null;
        }
        // For example five ids, or two equal ids, yield null. An empty array is accepted here,
        // whereas a batch needs at least one photo.
        return draft != null
            && draft.Length <= MaxDraftPhotos
            && draft.Distinct().Count() == draft.Length ? draft : null;
    }
    internal void SaveDraft(Guid sessionId, Guid[] selected)
    {
        // Applies the same limits as LoadDraft, so a saved draft always loads back.
        if (selected.Length > MaxDraftPhotos
            || selected.Distinct().Count() != selected.Length)
        {
            throw new ArgumentException("Invalid screenshot draft", nameof(selected));
        }
        var dir = SessionDir(sessionId);
        Directory.CreateDirectory(dir);
        WriteAtomic(Path.Combine(dir, "draft.json"),
            JsonSerializer.Serialize(selected));
    }
    /// <summary>
    /// The saved batch for a session; null when none was saved. Selection is
    /// one to <see cref="MaxDraftPhotos"/> distinct photos and everything
    /// uploaded must be one of the selected, or the batch is rejected as
    /// malformed (as is a batch of an unexpected shape).
    /// </summary>
    internal Batch LoadBatch(Guid sessionId)
    {
        var path = Path.Combine(SessionDir(sessionId), "batch.json");
        if (!File.Exists(path))
        {
            return null;
        }
        var batch = JsonSerializer.Deserialize<Batch>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Invalid screenshot batch");
        // Null arrays are checked explicitly because deserialization can leave a missing property
        // null.
        return batch.Selected == null || batch.Uploaded == null
            || batch.Selected.Length is < 1 or > MaxDraftPhotos
            || batch.Selected.Distinct().Count() != batch.Selected.Length
            || batch.Uploaded.Distinct().Count() != batch.Uploaded.Length
            || batch.Uploaded.Any(id => !batch.Selected.Contains(id))
                ? throw new InvalidDataException("Invalid screenshot batch")
                : batch;
    }
    internal void SaveBatch(Guid sessionId, Batch batch)
    {
        // Keeps the same rules as LoadBatch, so every batch written can be read back.
        if (batch.Selected.Length is < 1 or > MaxDraftPhotos
            || batch.Selected.Distinct().Count() != batch.Selected.Length
            || batch.Uploaded.Distinct().Count() != batch.Uploaded.Length
            || batch.Uploaded.Any(id => !batch.Selected.Contains(id)))
        {
            throw new ArgumentException("Invalid screenshot selection", nameof(batch));
        }
        var dir = SessionDir(sessionId);
        Directory.CreateDirectory(dir);
        WriteAtomic(Path.Combine(dir, "batch.json"),
            JsonSerializer.Serialize(batch));
    }
    /// <summary>
    /// Images bytes for upload: the cached encoded JPEG when present, else lazily encoded 
    /// now and cached. Capture never pays for this; only the upload path which must wait anyway.
    /// </summary>
    internal byte[] Prepare(Guid sessionId, Guid photoId)
    {
        var cache = PreparedPath(sessionId, photoId);
        // The cache is trusted as is; an existing JPEG is never re-encoded even if the original
        // has changed.
        if (File.Exists(cache))
        {
            return File.ReadAllBytes(cache);
        }
        var encoded = PhotoEncoder.Encode(OriginalPath(sessionId, photoId));
        var temp = $"{cache}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temp, encoded);
            try
            {
                // Move without overwrite: if a concurrent Prepare cached the JPEG first, that copy
                // wins and its bytes are returned, so both callers upload identical data.
                File.Move(temp, cache);
            }
            catch (IOException) when (File.Exists(cache))
            {
                return File.ReadAllBytes(cache);
            }
            return encoded;
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}

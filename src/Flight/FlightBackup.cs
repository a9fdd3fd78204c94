using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValdaTec.Api;
using ValdaTec.Config;

namespace ValdaTec.Flight;

/// <summary>
/// A flight's plain backup copy beside the recovery journals: one JSON line per track point, SOP
/// sample and event as they are recorded, plus a report the server refused for good, so nothing
/// flown is lost even when the journal and the server both fail. Writes are best effort and
/// never stop the recording; only <see cref="AppendUndelivered"/> reports its failure.
/// </summary>
public sealed class FlightBackup : IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>The recovery folder under the program's data folder; created on first use.</summary>
    public static string Dir
    {
        get
        {
            var dir = Path.Combine(AppConfig.DataDir, "recovery");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>The backup's name for one session and start: readable, and outside the
    /// journal and capture name patterns the recovery sweep owns.</summary>
    public static string FileName(string sessionId, DateTime startedUtc)
    {
        var safe = new string(sessionId.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        return $"backup-{safe}-{startedUtc.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture)}.jsonl";
    }

    /// <summary>Companion file that keeps the held track-rejection counts of a backup.</summary>
    public static string HeldPath(string backupPath) => Path.ChangeExtension(backupPath, ".held.json");

    /// <summary>Writes through a temporary file and a rename, so a crash leaves either the old
    /// text or the new one, never half of it.</summary>
    public static void WriteAtomically(string path, string text)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Adds a report the server refused for good to the session's backup in
    /// <paramref name="dir"/> and returns the backup's path. Throws when it cannot be written.</summary>
    public static string AppendUndelivered(string dir, string sessionId, DateTime startedAt, CompleteDto? complete,
        int status, string? code, string message)
    {
        var path = Path.Combine(dir, FileName(sessionId, startedAt));
        Append(path, UndeliveredLine(complete, status, code, message));
        return path;
    }

    private static string UndeliveredLine(CompleteDto? complete, int status, string? code, string message) =>
        JsonSerializer.Serialize(new
        {
            undelivered = new { at = DateTime.UtcNow, status, code, message, complete },
        }, Json);

    private static void Append(string path, string line)
    {
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }

    private readonly object _lock = new();
    private bool _failed, _disposed;

    public string? FilePath { get; }

    public FlightBackup(string sessionId, DateTime startedUtc, string? dir = null)
    {
        try
        {
            FilePath = Path.Combine(dir ?? Dir, FileName(sessionId, startedUtc));
            Write(new { session = sessionId, startedAt = startedUtc.ToUniversalTime() });
        }
        catch (Exception ex)
        {
            FilePath = null;
            CrashLog.Write("FlightBackup", ex);
        }
    }

    public void Point(double[] p) => Write(new { p });
    public void SopPoint(double?[] s) => Write(new { s });
    public void Event(TrackEventDto e) => Write(new { e });

    /// <summary>The report the server refused for good, kept with the flight's data.</summary>
    public void Undelivered(CompleteDto? complete, int status, string? code, string message)
    {
        if (FilePath is null) return;
        lock (_lock)
        {
            try { Append(FilePath, UndeliveredLine(complete, status, code, message)); }
            catch (Exception ex) { CrashLog.Write("FlightBackup", ex); }
        }
    }

    private void Write(object item)
    {
        lock (_lock)
        {
            // After the first failure the copy is given up, so a full disk is not retried and
            // logged once a second.
            if (_failed || _disposed || FilePath is null) return;
            try { Append(FilePath, JsonSerializer.Serialize(item, Json)); }
            catch (Exception ex)
            {
                _failed = true;
                CrashLog.Write("FlightBackup", ex);
            }
        }
    }

    public void Dispose()
    {
        lock (_lock) _disposed = true;
    }
}

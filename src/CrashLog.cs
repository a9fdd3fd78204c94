using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using ValdaTec.Config;

namespace ValdaTec;
using ValdaTec.Update;

/// <summary>
/// An app that never writes its crashes down is impossible to debug after one —
/// whole days go into guessing instead of reading one file.
/// </summary>
public static class CrashLog
{
    /// <summary>
    /// A non-empty VAT_CRASHLOG_DIR overrides the data directory; an empty value is ignored.
    /// </summary>
    private static readonly string Dir =
        Environment.GetEnvironmentVariable("VAT_CRASHLOG_DIR") is { Length: > 0 } envDir
            ? envDir
            : AppConfig.DataDir;

    public static readonly string LogFile = Path.Combine(Dir, "crash.log");
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();
    private static readonly RepeatFolder Folder = new();
    private static bool _versionNoted;

    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => Write("AppDomain", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("UnobservedTask", e.Exception);
            // Marking it observed stops the exception from being escalated once it has been
            // logged.
            e.SetObserved();
        };
    }

    // One line per log file — enough for a bug report to carry its version.

    private static void NoteVersion()
    {
        // Only called under Gate, so the flag check and the write don't race.
        if (_versionNoted) return;
        _versionNoted = true;
        File.AppendAllText(LogFile, $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}] · трекер {TrackerVersion.CurrentString}\n");
    }

    /// One event line in the same file — for landmarks that aren't exceptions: session start,
    /// truth monitoring on/off, a forced close. Diagnostics at 2 am come from one file, and the
    /// milestones between the crashes are exactly what it's missing.
    public static void Note(string message)
    {
        try
        {
            lock (Gate)
            {
                // A singleton error repeating on a timer is a DoS on the support copy, not a log:
                // the same message folds into a count instead of claiming megabytes of the file.
                if (Folder.Fold(message, DateTime.Now)) return;
                Directory.CreateDirectory(Dir);
                // Rotate runs before NoteVersion so that after a rotation the version line opens
                // the new file. Repeats are flushed before the message so their count comes first.
                Rotate();
                NoteVersion();
                FlushRepeats();
                File.AppendAllText(LogFile,
                    $"[{DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}] · {message}\n");
            }
        }
        catch
        {
            // Logging must never be the thing that takes the app down — same rule as Write.
        }
    }

    // Writes how many times a folded message repeated since it was last written.
    private static void FlushRepeats()
    {
        if (Folder.Take() is not { } folded) return;
        File.AppendAllText(LogFile,
            $"[{DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}] · ↑ повторено ещё {folded.Count} раз (последний в {folded.LastAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture)})\n");
    }

    private static void Rotate()
    {
        try
        {
            // 2 МБ: в полёте ошибки сыплются залпом — копия не должна вытеснять ранние строки.
            var fi = new FileInfo(LogFile);
            if (!fi.Exists || fi.Length < MaxBytes) return;
            string bak = LogFile + ".old";
            // File.Move throws when the target exists, so the previous backup is deleted first. At
            // most one old file of about 2 MiB (2,097,152 bytes) is kept.
            if (File.Exists(bak)) File.Delete(bak);
            File.Move(LogFile, bak);
            // A fresh file starts a fresh fold window, and the first line in it carries the version again.
            Folder.Reset();
            _versionNoted = false;
        }
        catch { }
    }

    public static void Write(string source, Exception? ex)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                Rotate();
                NoteVersion();
                FlushRepeats();
                // Pending repeat counts are written before the exception, and the fold window then
                // restarts.
                Folder.Reset();
                File.AppendAllText(LogFile,
                    $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}] {source}: {ex}\n\n");
            }
        }
        catch
        {
            // Logging must never be the thing that takes the app down.
        }
    }
}

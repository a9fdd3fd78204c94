using System.Diagnostics;
using System.Globalization;
using ValdaTec.Api;
using ValdaTec.Localization;

namespace ValdaTec.Scenery;

/// <summary>Единая цепочка установки сценария от сервера.
///   <c>sdk_installer</c> запускается только вне X-Plane.</summary>
public sealed class SceneryInstaller {
    public const string StagingPrefix = ".cybedex-staging-";

    private readonly ApiClient _api;
    private readonly SceneryTargets _targets;
    private readonly SceneryDownloader _downloader;
    private readonly SceneryPlacer _placer;
    private readonly ISceneryNotifier _notifier;
    private readonly Action<string> _log;
    private readonly Func<string, long?> _freeBytes;
    private readonly ExtractLimits _limits;

    /// <summary>Реестр установленного — пишется после удачной установки.</summary>
    public SceneryRegistry? Registry { get; init; }

    internal TimeSpan? ReportMinInterval { get; init; }
    internal TimeSpan? ReportHeartbeat { get; init; }
    internal TimeSpan FinalRetryDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Запущен ли X-Plane (sdk_installer — только вне симулятора). По умолчанию
    /// — реальный процесс; подставляется в тестах.</summary>
    public Func<bool> XPlaneRunning { get; init; } = XPlaneProcessRunning;

    public SceneryInstaller(ApiClient api, SceneryTargets targets, ISceneryNotifier notifier,
        Action<string> log, SceneryDownloader? downloader = null, SceneryPlacer? placer = null,
        Func<string, long?>? freeBytes = null, ExtractLimits? limits = null) {
        _api = api; _targets = targets; _notifier = notifier; _log = log;
        // Dependencies not supplied are built with defaults, so tests can replace only the parts
        // they need.
        _downloader = downloader ?? new SceneryDownloader(null, null);
        _placer = placer ?? new SceneryPlacer(null);
        _freeBytes = freeBytes ?? FreeBytes;
        _limits = limits ?? ExtractLimits.Default;
    }

    /// <summary>Любой отказ, до клейма или после: отчёт об ошибке и уведомление.</summary>
    private async Task<SceneryOutcome> FailAsync(SceneryJobDto job, SceneryJobReporter reporter,
        Exception ex, bool claimed) {
        string code = SceneryError.Classify(ex);
        _log($"Сценарии: {job.Icao} не установлен — {code}: {ex}");
        var final = new SceneryJobReportReq { Status = "FAILED", Error = code };
        SceneryJobReportReq? deferred = null;
        // Before the claim, a single send decides the outcome: a lost job means another client
        // took it, and a network error defers it, so no failure toast is shown in either case.
        if (!claimed) {
            var r = await reporter.SendNowAsync(final, default);
            if (r is ReportResult.Lost) return new(SceneryResult.Taken, null, null, null);
            if (r is ReportResult.NetError) return new(SceneryResult.Deferred, null, null, null);
        } else {
            // After the claim the failure must reach the server; if three attempts fail, the
            // report is returned in the outcome for a later send.
            deferred = await SendFinalAsync(reporter, final);
        }
        // Отмена — норма, уведомление не нужно.
        if (code != "cancelled")
            _notifier.Show(Loc.T("scenery.toast.failTitle"),
                Loc.T("scenery.toast.failBody",
                    ("what", Describe(job)), ("reason", Loc.T("scenery.err." + code))));
        return new(SceneryResult.Failed, code, null, deferred);
    }

    /// <summary>Три попытки доставить итоговый отчёт. Не дошёл — отдаём его наружу,
    /// чтобы досдать позже.</summary>
    private async Task<SceneryJobReportReq?> SendFinalAsync(
        SceneryJobReporter reporter, SceneryJobReportReq final) {
        for (int attempt = 0; attempt < 3; attempt++) {
            // The delay comes only between attempts, so three failures wait two times
            // FinalRetryDelay, 10 s by default.
            if (attempt > 0) await Task.Delay(FinalRetryDelay);
            // Any reply other than a network error counts as delivered and ends the retries.
            if (await reporter.SendNowAsync(final, default) != ReportResult.NetError) return null;
        }
        return final;
    }

    /// <summary>Реестр установленного: пакет уже на диске, нужно только записать.
    /// Ошибка записи реестра — не повод рушить установку.</summary>
    private void Remember(SceneryJobDto job, SceneryTarget target, IReadOnlyList<SceneryPackage> packages) {
        // A job without a PackageId is installed but not recorded, and a registry write failure is
        // only logged so a package already on disk still counts as installed.
        if (Registry is null || string.IsNullOrWhiteSpace(job.PackageId)) return;
        string? id = SceneryRegistry.NormalizeId(job.PackageId);
        if (id is null) {   // не тот формат — писать нечего
            _log($"Сценарии: {job.Icao} — неверный packageId «{job.PackageId}», в реестр не пишу");
            return;
        }
        try {
            Registry.Record(new SceneryRegistryEntry {
                PackageId = id, Icao = job.Icao, Sim = job.Sim, Family = target.Family,
                Dir = target.Dir, Folders = packages.Select(p => p.Name).ToList(), InstalledAt = DateTimeOffset.UtcNow,
            });
        } catch (Exception ex) { _log("Сценарии: реестр установленного не обновлён — " + ex.Message); }
    }

    /// <summary>
    /// Empty parts are dropped, so "UUEE", "MSFS", with no developer and version "1.2", gives "UUEE
    /// · MSFS · 1.2".
    /// </summary>
    public static string Describe(SceneryJobDto job) => string.Join(" · ",
        new[] { job.Icao, job.Sim, string.Join(" ", new[] { job.Dev, job.Version }
            .Where(s => !string.IsNullOrWhiteSpace(s))) }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>Имя папки пакета: если корень — не сам каталог распаковки, берётся имя
    /// корня; иначе имя файла архива, а при его отсутствии — ICAO со суффиксом.</summary>
    internal static string PackageName(string root, string unpacked, SceneryJobDto job) {
        if (!string.Equals(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(unpacked).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return Path.GetFileName(root);
        // An empty fallback here lets the code see an unusable archive name and fall through to
        // the ICAO-based name.
        string fromZip = SafeFileName(Path.GetFileNameWithoutExtension(job.FileName), "");
        // With ICAO "UUEE" the fallback is "UUEE-scenery"; if even that is unusable, the name is
        // "scenery".
        return fromZip.Length > 0 ? fromZip : SafeFileName(job.Icao + "-scenery", "scenery");
    }

    /// <summary>Безопасное имя файла/папки из внешних данных: разделители и управляющие
    /// символы заменяются, <c>.</c>, <c>..</c> и хвостовые точки/пробелы отбрасываются;
    /// пустое — заглушка от вызывающего, длинное — обрезается до 120 символов. Имена с
    /// префиксом <see cref="StagingPrefix"/> тоже отвергаются: такую папку удалила бы
    /// <see cref="SweepStaleStaging"/>.</summary>
    internal static string SafeFileName(string name, string fallback) {
        if (string.IsNullOrWhiteSpace(name)) return fallback;
        var bad = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        // Backslashes are turned into slashes first so Path.GetFileName keeps only the last
        // segment on every OS; "a\b/c.zip" becomes "c.zip", which cuts off any directory part.
        string s = new string(Path.GetFileName(name.Replace('\\', '/'))
            .Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        // Rejecting names that start with the staging prefix stops a package folder from being
        // taken as a leftover and deleted by the sweep on a later install.
        if (s.Length == 0 || s == "." || s == ".." || s.StartsWith(StagingPrefix, StringComparison.OrdinalIgnoreCase))
            return fallback;
        // Names are cut to the first 120 characters, so two long names with the same start map to
        // the same folder.
        return s.Length <= 120 ? s : s[..120];
    }

    /// <summary>На диске должно поместиться около трёх размеров архива: сам архив
    /// и место под распаковку.</summary>
    private void CheckSpace(string targetDir, long archiveBytes) {
        // For a 200 MB archive this asks for about 600 MB free.
        long need = archiveBytes * 3;
        long? free = _freeBytes(targetDir);
        // Диск не измерим — не отказываем.
        if (free is { } n && n < need)
            throw new SceneryInstallException("disk_full",
                $"свободно {Mb(n)}, нужно около {Mb(need)} в {targetDir}", null);
    }

    internal static long? FreeBytes(string dir) {
        try {
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            // UNC/сетевые пути не измеряем — null.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return null;
            return new DriveInfo(root).AvailableFreeSpace;
        } catch { return null; }   // измерить нельзя — не блокируем
    }

    /// <summary>Чистка брошенного: предыдущий убитый процесс мог оставить папки
    /// <see cref="StagingPrefix"/>.</summary>
    private void SweepStaleStaging(string targetDir, string current) {
        try {
            if (!Directory.Exists(targetDir)) return;
            foreach (string d in Directory.EnumerateDirectories(targetDir, StagingPrefix + "*"))
                if (!string.Equals(d, current, StringComparison.OrdinalIgnoreCase)) {
                    TryDeleteDir(d);
                    _log("Сценарии: убрал брошенный каталог распаковки " + d);
                }
        } catch { /* чистка необязательна */ }
    }

    /// <summary>Вызов проверки; исключение = «не запущен».</summary>
    private static bool SafeRunning(Func<bool> f) { try { return f(); } catch { return false; } }

    internal static bool XPlaneProcessRunning() {
        if (!OperatingSystem.IsWindows()) return false;
        try {
            // Every returned Process is disposed before the count is read; on any OS other than
            // Windows the check always reports "not running".
            Process[] p = Process.GetProcessesByName("X-Plane");   // точное имя процесса, а не подстрока
            foreach (var x in p) x.Dispose();
            return p.Length > 0;
        } catch { return false; }
    }

    /// <summary>
    /// The cut keeps max-1 characters and adds "…", so the result is exactly max characters long.
    /// </summary>
    private static string Clip(string s, int max) => s.Length > max ? s[..(max - 1)] + "…" : s;

    private static string Mb(long? bytes) => bytes is { } b
        ? (b / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture) + " МБ" : "размер неизвестен";

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    private static void TryDeleteDir(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
}

/*
 * Installs one server-queued scenery job from start to finish. It resolves the target folder,
 * claims the job by reporting DOWNLOADING, downloads into a per-job staging folder, extracts
 * within limits, finds and places the package roots, updates scenery_packs.ini for X-Plane, writes
 * the registry and reports INSTALLED. A SceneryJobReporter made for each job sends progress and
 * final reports, and its Lost token is linked with the caller's token so a job lost on the server
 * cancels the work. Failures are classified into a code and reported as FAILED. A final report
 * still undelivered after three tries is returned in the outcome for later delivery.
 */
using System.Diagnostics;
using System.Globalization;
using ValdaTec.Api;
using ValdaTec.Localization;

namespace ValdaTec.Scenery;

/// <summary>Единая цепочка установки сценария от сервера.
///   <c>sdk_installer</c> запускается только вне X-Plane.</summary>
public sealed class SceneryInstaller {
    /// <summary>
    /// Per-job staging folders inside the target folder carry this prefix. SweepStaleStaging
    /// deletes every folder with it except the current one, and SafeFileName refuses names starting
    /// with it.
    /// </summary>
    public const string StagingPrefix = ".cybedex-staging-";

    private readonly ApiClient _api;
    private readonly SceneryTargets _targets;
    private readonly SceneryDownloader _downloader;
    private readonly SceneryPlacer _placer;
    private readonly ISceneryNotifier _notifier;
    private readonly Action<string> _log;
    /// <summary>
    /// Gives the free bytes for a directory, or null when they cannot be measured. Taken from the
    /// constructor, otherwise FreeBytes.
    /// </summary>
    private readonly Func<string, long?> _freeBytes;
    private readonly ExtractLimits _limits;

    /// <summary>Реестр установленного — пишется после удачной установки.</summary>
    public SceneryRegistry? Registry { get; init; }

    /// <summary>
    /// Both intervals are passed unchanged to each SceneryJobReporter this class creates.
    /// </summary>
    internal TimeSpan? ReportMinInterval { get; init; }
    internal TimeSpan? ReportHeartbeat { get; init; }
    /// <summary>
    /// This is the pause between the three attempts in SendFinalAsync, so a delivery that fails
    /// every time waits twice this long (10 seconds with the default).
    /// </summary>
    internal TimeSpan FinalRetryDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Запущен ли X-Plane (sdk_installer — только вне симулятора). По умолчанию
    /// — реальный процесс; подставляется в тестах.</summary>
    public Func<bool> XPlaneRunning { get; init; } = XPlaneProcessRunning;

    public SceneryInstaller(ApiClient api, SceneryTargets targets, ISceneryNotifier notifier,
        Action<string> log, SceneryDownloader? downloader = null, SceneryPlacer? placer = null,
        Func<string, long?>? freeBytes = null, ExtractLimits? limits = null) {
        _api = api; _targets = targets; _notifier = notifier; _log = log;
        // Collaborators left null are replaced with default instances, so only the API, targets,
        // notifier and log are required.
        _downloader = downloader ?? new SceneryDownloader(null, null);
        _placer = placer ?? new SceneryPlacer(null);
        _freeBytes = freeBytes ?? FreeBytes;
        _limits = limits ?? ExtractLimits.Default;
    }

    /// <summary>Установка одной задачи очереди: цель → клейм (DOWNLOADING) → закачка → распаковка →
    /// размещение → реестр → INSTALLED. Любой сбой кончается отчётом FAILED со своим кодом.</summary>
    public async Task<SceneryOutcome> InstallAsync(SceneryJobDto job, Action<SceneryProgress> progress, CancellationToken ct) {
        // Адрес отчёта берёт Guid: задачу с другим id сервер не примет, отчитаться о ней нечем.
        if (!Guid.TryParse(job.Id, out var id)) {
            _log($"Сценарии: {job.Icao} — id задачи «{job.Id}» не Guid, пропускаю");
            return new(SceneryResult.Failed, SceneryError.Failed);
        }
        // Declared with await using, so the reporter is disposed only when the method returns,
        // after the catch and finally blocks have sent their reports.
        await using var reporter = new SceneryJobReporter(_api, id, null, ReportMinInterval, ReportHeartbeat);
        // One token for all work. It fires on caller cancellation or when the reporter marks the
        // job as lost.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct, reporter.Lost.Token);
        // Set only after the DOWNLOADING claim goes through. FailAsync uses it to choose between a
        // single report and retried delivery.
        bool claimed = false;
        string? staging = null;
        try {
            var target = _targets.Resolve(FamilyOf(job.Sim), job.Sim);
            // If the registry shows the package already complete in this target, nothing is
            // downloaded and INSTALLED is reported at once.
            if (IsInstalled(job, target))
                return new(SceneryResult.AlreadyInstalled, null, target,
                    await SendFinalAsync(reporter, new SceneryJobReportReq { Status = "INSTALLED", Progress = 100 }));

            // The claim is sent before any disk work. Lost means another client holds the job
            // (Taken), and NetError leaves the job untouched for a later try (Deferred).
            var claim = await reporter.SendNowAsync(new SceneryJobReportReq { Status = "DOWNLOADING", Progress = 0 }, cancel.Token);
            if (claim is ReportResult.Lost) return new(SceneryResult.Taken, null);
            if (claim is ReportResult.NetError) return new(SceneryResult.Deferred, null);
            claimed = true;
            // The pump is started only after a successful claim; every Progress call below comes
            // after it.
            reporter.StartPump();
            progress(new("DOWNLOADING", 0));

            // Guid "N" format gives 32 hex digits without hyphens, so a retry of the same job uses
            // the same folder and the sweep spares it.
            staging = Path.Combine(target.Dir, StagingPrefix + id.ToString("N"));
            SweepStaleStaging(target.Dir, staging);
            Directory.CreateDirectory(staging);
            string archive = Path.Combine(staging, "archive.zip");
            // Last percentage sent. Starting at -1 lets the first 0% callback through.
            int shown = -1;
            // The first callback gets the size known to the downloader, or job.SizeBytes if that
            // is null. With neither known, no space check runs. A DiskFull exception from
            // CheckSpace leaves the download and reaches the catch.
            long bytes = await _downloader.DownloadAsync(job.Url, archive,
                total => { if ((total ?? job.SizeBytes) is { } n) CheckSpace(target.Dir, n); },
                (done, total) => {
                    // For example, 30 MB of 120 MB gives 25. An unknown or zero total stays at 0,
                    // and a repeated percentage is dropped so reports and UI see each value once.
                    int pct = total is > 0 ? (int)(done * 100 / total.Value) : 0;
                    if (pct == shown) return;
                    shown = pct;
                    reporter.Progress("DOWNLOADING", pct);
                    progress(new("DOWNLOADING", pct));
                }, cancel.Token);
            _log($"Сценарии: {job.Icao} — скачан {SceneryDownloader.ForLog(job.Url)}, {Mb(bytes)}");

            reporter.Progress("INSTALLING", 0);
            progress(new("INSTALLING", 0));
            string unpacked = Path.Combine(staging, "unpacked");
            // Extraction is synchronous and runs on the thread pool. Both Extract and Task.Run
            // observe the linked token.
            await Task.Run(() => _limits.Extract(archive, unpacked, cancel.Token), cancel.Token);
            // The archive is removed right after extraction to free space. If this fails, the
            // staging cleanup in finally still covers it.
            TryDelete(archive);
            var roots = SceneryPackageFinder.Find(target.Family, unpacked);
            if (roots.Count == 0)
                throw new SceneryInstallException(SceneryError.NoPackage, "в архиве нет пакета " + target.Family);
            var packages = roots.Select(r => new SceneryPackage(r, PackageName(r, unpacked, job))).ToList();
            // This is the last cancellation point before files reach the target folder, because
            // PlaceAll takes no token.
            cancel.Token.ThrowIfCancellationRequested();

            // For example, after the 2nd of 4 packages the progress is 2 * 100 / 4 = 50.
            _placer.PlaceAll(packages, target.Dir, staging, (i, n) => {
                reporter.Progress("INSTALLING", i * 100 / n);
                progress(new("INSTALLING", i * 100 / n));
            });
            bool xp = target.Family == "xplane";
            if (xp) {
                // Only the placed folder names are handed to the ini update. Its notes are logged
                // clipped to 500 characters.
                var notes = SceneryPacksIni.Apply(target.Dir, packages.Select(p => p.Name).ToList());
                _log("Сценарии: scenery_packs.ini — " + Clip(string.Join("; ", notes), 500));
            }
            Remember(job, target, packages);

            // A non-null result is an INSTALLED report that did not get through; it goes out in
            // the outcome.
            var pending = await SendFinalAsync(reporter, new SceneryJobReportReq { Status = "INSTALLED", Progress = 100 });
            progress(new("INSTALLED", 100));
            _log($"Сценарии: {Describe(job)} установлен в {target.Dir}: {string.Join(", ", packages.Select(p => p.Name))}");
            string body = Loc.T("scenery.toast.okBody", ("what", Describe(job)), ("folder", target.TargetPrefix));
            // The restart hint is added only for X-Plane and only when the process check returns
            // true; a throwing check counts as not running.
            if (xp && SafeRunning(XPlaneRunning)) body += " " + Loc.T("scenery.toast.restartXp");
            _notifier.Show(Loc.T("scenery.toast.okTitle"), body);
            return new(SceneryResult.Installed, null, target, pending);
        } catch (Exception ex) {
            // Сервер снял задачу (404/409) посреди установки — её взял другой клиент.
            if (reporter.Lost.IsCancellationRequested) return new(SceneryResult.Taken, null);
            // Only caller cancellation becomes Cancelled. Other OperationCanceledException cases
            // keep their original exception for Classify.
            if (ex is OperationCanceledException && ct.IsCancellationRequested)
                ex = new SceneryInstallException(SceneryError.Cancelled, "установка отменена", ex);
            return await FailAsync(job, reporter, ex, claimed);
        } finally {
            // Staging is null when the method exits before it is set (bad target, already
            // installed, failed claim), so nothing is deleted then.
            if (staging is not null) TryDeleteDir(staging);
        }
    }

    /// <summary>Семейство симулятора из строки sim задачи: «MSFS 2024» → msfs, «X-Plane 12»/«XPLANE» → xplane.</summary>
    internal static string? FamilyOf(string? sim) {
        // Non-alphanumerics are stripped and the rest uppercased: "X-Plane 12" becomes "XPLANE12"
        // and maps to xplane, "msfs 2020" maps to msfs, and null or empty gives null.
        string s = new string((sim ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return s.StartsWith("MSFS", StringComparison.Ordinal) ? "msfs"
            : s.StartsWith("XP", StringComparison.Ordinal) ? "xplane" : null;
    }

    /// <summary>Пакет уже стоит в этой установке: запись реестра есть и все её папки на месте.</summary>
    private bool IsInstalled(SceneryJobDto job, SceneryTarget target) =>
        Registry is not null && SceneryRegistry.NormalizeId(job.PackageId) is { } pid &&
        Registry.All().Any(e => e.PackageId == pid && SceneryTargets.SamePath(e.Dir, target.Dir) &&
            e.Folders.Count > 0 && e.Folders.All(f => Directory.Exists(Path.Combine(e.Dir, f))));

    /// <summary>Любой отказ, до клейма или после: отчёт об ошибке и уведомление.</summary>
    private async Task<SceneryOutcome> FailAsync(SceneryJobDto job, SceneryJobReporter reporter,
        Exception ex, bool claimed) {
        // The code is used in the log, in the FAILED report and as the key suffix "scenery.err." +
        // code for the toast text.
        string code = SceneryError.Classify(ex);
        _log($"Сценарии: {job.Icao} не установлен — {code}: {ex}");
        var final = new SceneryJobReportReq { Status = "FAILED", Error = code };
        SceneryJobReportReq? deferred = null;
        // An unclaimed job gets one report with no token. Lost or NetError returns Taken or
        // Deferred with no toast. A claimed job gets up to three attempts, and an undelivered
        // report is returned.
        if (!claimed) {
            var r = await reporter.SendNowAsync(final, default);
            if (r is ReportResult.Lost) return new(SceneryResult.Taken, null, null, null);
            if (r is ReportResult.NetError) return new(SceneryResult.Deferred, null, null, null);
        } else {
            deferred = await SendFinalAsync(reporter, final);
        }
        // Отмена — норма, уведомление не нужно.
        if (code != SceneryError.Cancelled)
            _notifier.Show(Loc.T("scenery.toast.failTitle"),
                Loc.T("scenery.toast.failBody",
                    ("what", Describe(job)), ("reason", Loc.T("scenery.err." + code))));
        return new(SceneryResult.Failed, code, null, deferred);
    }

    /// <summary>Три попытки доставить итоговый отчёт. Не дошёл — отдаём его наружу,
    /// чтобы досдать позже.</summary>
    private async Task<SceneryJobReportReq?> SendFinalAsync(
        SceneryJobReporter reporter, SceneryJobReportReq final) {
        // Any result other than NetError, including Lost, counts as done and gives null. The
        // default token keeps caller cancellation from stopping delivery of the final status.
        for (int attempt = 0; attempt < 3; attempt++) {
            if (attempt > 0) await Task.Delay(FinalRetryDelay);
            if (await reporter.SendNowAsync(final, default) != ReportResult.NetError) return null;
        }
        return final;
    }

    /// <summary>Реестр установленного: пакет уже на диске, нужно только записать.
    /// Ошибка записи реестра — не повод рушить установку.</summary>
    private void Remember(SceneryJobDto job, SceneryTarget target, IReadOnlyList<SceneryPackage> packages) {
        // Nothing is recorded without a registry or a packageId, and a packageId that NormalizeId
        // rejects is logged and skipped.
        if (Registry is null || string.IsNullOrWhiteSpace(job.PackageId)) return;
        string? id = SceneryRegistry.NormalizeId(job.PackageId);
        if (id is null) {   // не тот формат — писать нечего
            _log($"Сценарии: {job.Icao} — неверный packageId «{job.PackageId}», в реестр не пишу");
            return;
        }
        try {
            // Folders are the placed package names under Dir, the same pairs IsInstalled later
            // checks on disk.
            Registry.Record(new SceneryRegistryEntry {
                PackageId = id, Icao = job.Icao, Sim = job.Sim, Family = target.Family,
                Dir = target.Dir, Folders = packages.Select(p => p.Name).ToList(), InstalledAt = DateTimeOffset.UtcNow,
            });
        } catch (Exception ex) { _log("Сценарии: реестр установленного не обновлён — " + ex.Message); }
    }

    /// <summary>
    /// Blank parts are dropped at both levels. ICAO "ABCD", sim "MSFS 2024", empty developer and
    /// version "1.2" give "ABCD · MSFS 2024 · 1.2".
    /// </summary>
    public static string Describe(SceneryJobDto job) => string.Join(" · ",
        new[] { job.Icao, job.Sim, string.Join(" ", new[] { job.Dev, job.Version }
            .Where(s => !string.IsNullOrWhiteSpace(s))) }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>Имя папки пакета: если корень — не сам каталог распаковки, берётся имя
    /// корня; иначе имя файла архива, а при его отсутствии — ICAO со суффиксом.</summary>
    internal static string PackageName(string root, string unpacked, SceneryJobDto job) {
        // Full paths are compared with trailing separators trimmed and case ignored. A root that
        // is a subfolder keeps its own folder name as it is.
        if (!string.Equals(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(unpacked).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return Path.GetFileName(root);
        // When the root is the extraction folder itself, the name comes from the archive name
        // without its extension, then from ICAO + "-scenery", then "scenery".
        string fromZip = SafeFileName(Path.GetFileNameWithoutExtension(job.FileName), "");
        return fromZip.Length > 0 ? fromZip : SafeFileName(job.Icao + "-scenery", "scenery");
    }

    /// <summary>Безопасное имя файла/папки из внешних данных: разделители и управляющие
    /// символы заменяются, <c>.</c>, <c>..</c> и хвостовые точки/пробелы отбрасываются;
    /// пустое — заглушка от вызывающего, длинное — обрезается до 120 символов. Имена с
    /// префиксом <see cref="StagingPrefix"/> тоже отвергаются: такую папку удалила бы
    /// <see cref="SweepStaleStaging"/>.</summary>
    internal static string SafeFileName(string name, string fallback) {
        if (string.IsNullOrWhiteSpace(name)) return fallback;
        // Reserved characters are added on top of the platform set, so the result is the same on
        // every OS.
        var bad = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        // Backslashes become '/' before GetFileName, so only the last segment survives: "dir\pack.
        // " becomes "pack". Bad or control characters turn into '_'.
        string s = new string(Path.GetFileName(name.Replace('\\', '/'))
            .Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        if (s.Length == 0 || s == "." || s == ".." || s.StartsWith(StagingPrefix, StringComparison.OrdinalIgnoreCase))
            return fallback;
        return s.Length <= 120 ? s : s[..120];
    }

    /// <summary>На диске должно поместиться около трёх размеров архива: сам архив
    /// и место под распаковку.</summary>
    private void CheckSpace(string targetDir, long archiveBytes) {
        // Three times the archive is needed: a 500 MB archive requires 1500 MB free in the target
        // folder.
        long need = archiveBytes * 3;
        long? free = _freeBytes(targetDir);
        // Диск не измерим — не отказываем.
        if (free is { } n && n < need)
            throw new SceneryInstallException(SceneryError.DiskFull,
                $"свободно {Mb(n)}, нужно около {Mb(need)} в {targetDir}", null);
    }

    internal static long? FreeBytes(string dir) {
        try {
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            // UNC/сетевые пути не измеряем — null.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return null;
            // This is the space available to the current user on the drive holding the path.
            return new DriveInfo(root).AvailableFreeSpace;
        } catch { return null; }   // измерить нельзя — не блокируем
    }

    /// <summary>Чистка брошенного: предыдущий убитый процесс мог оставить папки
    /// <see cref="StagingPrefix"/>.</summary>
    private void SweepStaleStaging(string targetDir, string current) {
        try {
            if (!Directory.Exists(targetDir)) return;
            // Only direct subfolders matching the prefix are touched. The current job's folder is
            // skipped with a case-insensitive comparison, and a log line follows each deletion
            // attempt.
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
        // Outside Windows the process check always reports false.
        if (!OperatingSystem.IsWindows()) return false;
        try {
            Process[] p = Process.GetProcessesByName("X-Plane");   // точное имя процесса, а не подстрока
            // Process objects are disposed right away; only their count is used.
            foreach (var x in p) x.Dispose();
            return p.Length > 0;
        } catch { return false; }
    }

    /// <summary>
    /// With max 500, the result is the first 499 characters plus an ellipsis, 500 in all.
    /// </summary>
    private static string Clip(string s, int max) => s.Length > max ? s[..(max - 1)] + "…" : s;

    /// <summary>
    /// The size is divided by 1,048,576 and shown with one decimal in invariant culture: 1,572,864
    /// bytes gives "1.5". Null gives the unknown-size text.
    /// </summary>
    private static string Mb(long? bytes) => bytes is { } b
        ? (b / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture) + " МБ" : "размер неизвестен";

    /// <summary>
    /// Both delete helpers swallow all errors; the directory delete is recursive.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    private static void TryDeleteDir(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
}

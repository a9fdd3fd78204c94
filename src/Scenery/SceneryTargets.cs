using System.Globalization;
using System.Text.RegularExpressions;
using ValdaTec.Msfs;

namespace ValdaTec.Scenery;

/// Установка симулятора, куда ляжет пакет.
/// Id: msfs2020/msfs2024/msfs-custom | xp11/xp12/xp-custom. Version — 2020/2024/11/12
/// или null у ручной папки; Manual — переопределение из настроек (папки
/// Community/Custom Scenery своего симулятора), всегда побеждает автовыбор.
public sealed record SimInstall(
    string Id,
    string Family,
    int? Version,
    string Dir,
    bool Manual);

/// Куда ставить пакет: семейство, папка, подпись папки для пользователя,
/// префикс цели и id установки.
public sealed record SceneryTarget(
    string Family,
    string Dir,
    string FolderLabel,
    string TargetPrefix,
    string InstallId = "");

/// Решение двух вопросов: КУДА ставить пакет и подходит ли он установке.
///
/// Куда: family ∈ {'msfs','xplane'} + список доступных установок.
/// Подходит: установка принимает пакет, если среди версий пакета есть версия
/// не выше версии установки; установки без версии и пакеты без версий
/// подходят всегда.
public sealed class SceneryTargets
{
    public const string Msfs2020 = "msfs2020";
    public const string Msfs2024 = "msfs2024";
    public const string MsfsCustom = "msfs-custom";
    public const string Xp11 = "xp11";
    public const string Xp12 = "xp12";
    public const string XpCustom = "xp-custom";

    public const string CustomScenery = "Custom Scenery";

    /// Год MSFS в строке sim пакета: «2020» или «2024».
    private static readonly Regex MsfsYear = new(@"20(20|24)", RegexOptions.CultureInvariant);

    /// Версия X-Plane в строке sim пакета: отдельное число 9–19.
    private static readonly Regex XpVersion = new(@"(?<!\d)(9|1[0-9])(?!\d)", RegexOptions.CultureInvariant);

    private readonly Func<IReadOnlyList<MsfsInstall>> _detectMsfs;
    private readonly Func<string?> _communityPath;
    private readonly Func<string?> _xplaneRoot;
    private readonly string _localAppData;

    public SceneryTargets(
        Func<IReadOnlyList<MsfsInstall>> detectMsfs,
        Func<string?> communityPath,
        Func<string?> xplaneRoot,
        string? localAppData = null)
    {
        _detectMsfs = detectMsfs;
        _communityPath = communityPath;
        _xplaneRoot = xplaneRoot;
        _localAppData = localAppData
            ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    /// Цель установки для пакета family/sim. Неизвестная family (не msfs/xplane)
    /// — unsupported_sim; нет ни одной установки этой family — no_sim_path.
    public SceneryTarget Resolve(string? family, string? sim, string? installId = null)
    {
        // Checked before any detection runs, so an unknown family fails even when simulators are
        // present.
        if (family is not ("msfs" or "xplane"))
            throw new SceneryInstallException(SceneryError.UnsupportedSim, $"симулятор «{sim}» трекер не ставит");

        var installs = Installs().Where(i => i.Family == family).ToList();
        if (installs.Count == 0)
            throw new SceneryInstallException(SceneryError.NoSimPath,
                family == "msfs" ? "папка Community не найдена" : "папка Custom Scenery не найдена");

        var pkg = PackageVersions(family, sim);
        return ToTarget(Pick(installs, pkg, installId));
    }

    /// Выбор установки: installId явный — либо она, либо отказ; иначе из
    /// совместимых установок ручное переопределение папки (Manual) всегда
    /// выигрывает, остальные упорядочиваются по рангу.
    internal static SimInstall Pick(IReadOnlyList<SimInstall> installs,
        IReadOnlyList<int> pkg, string? installId)
    {
        if (!string.IsNullOrWhiteSpace(installId))
        {
            // An explicit id bypasses the Manual preference and ranking, but not the compatibility
            // check.
            var chosen = installs.FirstOrDefault(i => i.Id == installId)
                ?? throw new SceneryInstallException(SceneryError.NoSimPath,
                    $"установка {installId} не найдена");
            if (!Compatible(chosen, pkg))
                throw new SceneryInstallException(SceneryError.SimMismatch,
                    $"пакет не для {installId}");
            return chosen;
        }

        var ok = installs.Where(i => Compatible(i, pkg)).ToList();
        if (ok.Count == 0)
            throw new SceneryInstallException(SceneryError.SimMismatch,
                $"нет подходящей версии: пакет {string.Join("/", pkg)}, " +
                $"найдены {string.Join(", ", installs.Select(i => i.Id))}");
        // The first Manual entry in list order wins, even over an exact version match.
        var manual = ok.FirstOrDefault(i => i.Manual);
        if (manual != null) return manual;
        // Equal ranks keep list order because OrderBy is stable. Example: package "2020" with
        // installs 2020 and 2024 gives ranks 2020 and 2024, so MSFS 2020 is chosen.
        return ok.OrderBy(i => Rank(i, pkg)).First();
    }

    /// Ранг: без версий пакета MSFS — по возрастанию версии, X-Plane — по
    /// убыванию; иначе версии, совпавшие с пакетом, идут раньше остальных.
    private static int Rank(SimInstall i, IReadOnlyList<int> pkg)
    {
        // An installation with no version ranks as 0. Such an installation is always Manual, so it
        // is usually returned earlier.
        var v = i.Version ?? 0;
        if (pkg.Count == 0)
            return i.Family == "msfs" ? v : -v;
        if (!pkg.Contains(v))
            return 100_000 + v;
        return v;
    }

    /// Версии, для которых собран пакет, из строки sim: msfs — годы 2020/2024,
    /// xplane — числа 9–19. Пусто = пакет универсальный, фильтр не нужен.
    public static IReadOnlyList<int> PackageVersions(string? family, string? sim)
    {
        var s = sim ?? "";
        var re = family == "msfs" ? MsfsYear : XpVersion;
        // The lookarounds keep the X-Plane match to a standalone number: "X-Plane 12" gives 12,
        // "120" gives nothing. Duplicates are dropped and the rest sorted ascending.
        return re.Matches(s).Select(m => int.Parse(m.Value, CultureInfo.InvariantCulture))
            .Distinct().Order().ToList();
    }

    /// Можно ли ставить пакет с такими версиями в установку. Установка без
    /// версии или пакет без версий — всегда да.
    public static bool Compatible(SimInstall install, IReadOnlyList<int> pkg)
    {
        if (install.Version is not { } iv) return true;
        // Older builds are accepted by newer simulators. A "2020" package fits a 2024 install
        // (2020 <= 2024), but a "2024" package does not fit 2020.
        return pkg.Count == 0 || pkg.Any(pv => pv <= iv);
    }

    /// Существующие установки: найденные MSFS, ручная папка Community,
    /// X-Plane из install-файлов, ручной корень X-Plane. Ручная папка,
    /// совпавшая с найденной установкой, помечает её как Manual.
    public IReadOnlyList<SimInstall> Installs()
    {
        List<SimInstall> res = [];
        IReadOnlyList<MsfsInstall> detected;
        try { detected = _detectMsfs(); }
        catch { detected = []; }

        foreach (var d in detected)
        {
            if (!SafeDirExists(d.CommunityPath)) continue;
            var version = d.Label.Contains("2024") ? 2024
                : d.Label.Contains("2020") ? 2020 : (int?)null;
            // Installations whose label names neither year are skipped entirely and cannot be
            // chosen.
            if (version == null) continue; // год не распознан — установку пропускаем
            var id = version == 2024 ? Msfs2024 : Msfs2020;
            // Only the first detected installation per year is kept, so a second 2024 install is
            // ignored.
            if (res.Any(i => i.Id == id)) continue;
            res.Add(new SimInstall(id, "msfs", version, d.CommunityPath, false));
        }

        string? manualMsfs = null;
        try { manualMsfs = _communityPath(); } catch { }
        // A manual Community folder that equals a detected one only flags that entry as Manual.
        // This keeps its version, so compatibility filtering still applies to it.
        if (!string.IsNullOrWhiteSpace(manualMsfs) && SafeDirExists(manualMsfs!))
        {
            var i = res.FindIndex(i => SamePath(i.Dir, manualMsfs!));
            if (i >= 0) res[i] = res[i] with { Manual = true };
            else res.Add(new SimInstall(MsfsCustom, "msfs", null, manualMsfs!, Manual: true));
        }

        // MSFS entries sit before this index. The manual X-Plane root is matched only against
        // X-Plane entries, so it can never flag an MSFS entry.
        var autoCount = res.Count;
        // 12 is added before 11, so with equal rank X-Plane 12 comes first.
        foreach (var ver in new[] { 12, 11 })
        {
            var root = FromInstallFile(_localAppData, ver);
            if (root != null)
                res.Add(new SimInstall(ver == 12 ? Xp12 : Xp11, "xplane", ver,
                    Path.Combine(root, CustomScenery), false));
        }
        string? manualXp = null;
        try { manualXp = NormalizeXPlaneRoot(_xplaneRoot()); } catch { }
        if (manualXp != null)
        {
            var dir = Path.Combine(manualXp, CustomScenery);
            // A manual root that points at an already found X-Plane keeps its version. Otherwise
            // it becomes a versionless xp-custom entry that accepts any package.
            var i2 = res.FindIndex(autoCount, i => SamePath(i.Dir, dir));
            if (i2 >= 0) res[i2] = res[i2] with { Manual = true };
            else res.Add(new SimInstall(XpCustom, "xplane", null, dir, Manual: true));
        }
        return res;
    }

    /// TargetDir + FolderLabel + TargetPrefix. MSFS — папка «Community»,
    /// X-Plane — «Custom Scenery».
    private static SceneryTarget ToTarget(SimInstall i)
    {
        var lead = i.Family == "msfs"
            ? (i.Version is { } mv ? $"MSFS {mv}" : "MSFS")
            : (i.Version is { } xv ? $"X-Plane {xv}" : "X-Plane");
        var folder = i.Family == "msfs" ? "Community" : CustomScenery;
        return new SceneryTarget(i.Family, i.Dir, folder, $"{lead} {folder}", i.Id);
    }

    /// Корень X-Plane из x-plane_install_<N>.txt в dir. Версия — из sim пакета
    /// (11 или 12), иначе сначала 12, потом 11. Прочитанная строка проверяется
    /// через NormalizeXPlaneRoot.
    public static string? FromInstallFiles(string dir, string? sim)
    {
        var versions = PackageVersions("xplane", sim);
        // A sim string naming both 11 and 12 searches only version 11's file.
        int[] search = versions.Contains(11) ? [11]
            : versions.Contains(12) ? [12]
            : [12, 11];
        foreach (var v in search)
        {
            var root = FromInstallFile(dir, v);
            if (root != null) return root;
        }
        return null;
    }

    private static string? FromInstallFile(string dir, int version)
    {
        var file = Path.Combine(dir, $"x-plane_install_{version}.txt");
        try { if (!File.Exists(file)) return null; }
        catch { return null; }
        string[] lines;
        try { lines = File.ReadAllLines(file); }
        catch { return null; }
        // The first line that resolves to an existing root wins. Blank or stale lines are skipped.
        foreach (var line in lines)
        {
            var root = NormalizeXPlaneRoot(line);
            if (root != null) return root;
        }
        return null;
    }

    /// Пусто/null → нет корня. Trim+кавычки+хвостовой разделитель + Directory.Exists(вход);
    /// если финальный сегмент — "Custom Scenery", берётся родитель; иначе проверяется
    /// Combine(p,"Custom Scenery") и возвращается p. Ошибки ФС глушатся.
    public static string? NormalizeXPlaneRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            // Whitespace is trimmed, then quotes, then trailing separators. This makes
            // `"C:\X-Plane 12\"` usable.
            var p = path!.Trim().Trim('"').TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (p.Length == 0 || !Directory.Exists(p)) return null;
            if (string.Equals(Path.GetFileName(p), CustomScenery, StringComparison.OrdinalIgnoreCase))
                return Path.GetDirectoryName(p);
            return Directory.Exists(Path.Combine(p, CustomScenery)) ? p : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool SafeDirExists(string? p)
    {
        try { return !string.IsNullOrWhiteSpace(p) && Directory.Exists(p!); }
        catch { return false; }
    }

    internal static bool SamePath(string a, string b)
    {
        try
        {
            // Any path that cannot be resolved compares unequal, even to itself.
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\', '/'),
                Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}

using System.IO;
using System.Security.Cryptography;
using System.Text;
using ValdaTec.Scenery;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// Плагин трафика для X-Plane: установка пакета из сборки трекера, подписи
/// бортов в его prf и поиск CSL-моделей у установленных источников.
/// </summary>
public static class XPlaneTrafficPlugin
{
    /// <summary>Имя папки плагина.</summary>
    public const string Folder = "CybeDexTraffic";

    /// <summary>Файлы пакета относительно папки плагина; первый — сам плагин.</summary>
    public static readonly string[] Files =
    [
        "win_x64/CybeDexTraffic.xpl",
        "Resources/Doc8643.txt",
        "Resources/MapIcons.png",
        "Resources/Obj8DataRefs.txt",
        "Resources/PlaceCSLPackagesHere.html",
        "Resources/XPMP2.example.prf",
        "Resources/relOp.txt",
        "Resources/related.txt",
        "LICENSE.txt"
    ];

    /// <summary>Каталог пакета в сборке трекера.</summary>
    public static string SourceDir => Path.Combine(AppContext.BaseDirectory, "xplane", Folder);


    /// <summary>Все ли файлы пакета лежат в каталоге.</summary>
    public static bool BundleIn(string dir) => Files.All(f => File.Exists(Path.Combine(dir, Rel(f))));

    /// <summary>Папка плагина в X-Plane.</summary>
    public static string PluginDir(string xplaneRoot) => Path.Combine(xplaneRoot, "Resources", "plugins", Folder);

    /// <summary>Каталог CSL-моделей плагина.</summary>
    public static string CslDir(string xplaneRoot) => Path.Combine(PluginDir(xplaneRoot), "Resources", "CSL");

    public static string PrefsFile(string xplaneRoot) =>
        Path.Combine(xplaneRoot, "Output", "preferences", "CybeDexTraffic.prf");

    /// <summary>
    /// Включить или выключить подписи бортов (LabelsDraw) в prf плагина.
    /// null — prf ещё нет.
    /// </summary>
    public static Outcome? SetLabels(string xplaneRoot, bool on)
    {
        var path = PrefsFile(xplaneRoot);
        try
        {
            if (!File.Exists(path)) return null;
            var updated = WithLabels(File.ReadAllText(path), on);
            // The file is left untouched when the line already has the wanted value.
            if (updated is null) return Outcome.UpToDate;
            var tmp = path + ".new";
            // Writing to a side file then moving it over keeps the prf whole if the write fails
            // midway; UTF-8 is written without BOM.
            try { File.WriteAllText(tmp, updated, new UTF8Encoding(false)); File.Move(tmp, path, true); }
            finally { try { File.Delete(tmp); } catch { } }
            return Outcome.Updated;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashLog.Note($"Трафик: подписи в {path} не записались — {ex.Message}");
            return Outcome.Failed;
        }
    }

    /// <summary>
    /// Текст prf со строкой LabelsDraw: заменяет имеющуюся или дописывает в конец,
    /// прочие строки не трогает. null — строка уже такая.
    /// </summary>
    internal static string? WithLabels(string text, bool on)
    {
        var value = on ? "LabelsDraw 1" : "LabelsDraw 0";
        // Line ending style follows the file: any CRLF makes the whole output CRLF.
        var crlf = text.Contains("\r\n");
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // Only the first LabelsDraw line is changed; the trailing space avoids matching longer
        // keys.
        var at = lines.FindIndex(l => l.StartsWith("LabelsDraw ", StringComparison.Ordinal));
        if (at >= 0)
        {
            if (lines[at].Trim() == value) return null;
            lines[at] = value;
            return string.Join(crlf ? "\r\n" : "\n", lines);
        }
        // Appending adds a line break first when the text does not end with one, so the new line
        // never joins the last one.
        return (text.Length == 0 || text.EndsWith('\n') ? text : text + (crlf ? "\r\n" : "\n"))
               + value + (crlf ? "\r\n" : "\n");
    }

    public enum Outcome
    {
        /// <summary>Уже стоит такой же — трогать нечего.</summary>
        UpToDate,

        /// <summary>Поставили впервые.</summary>
        Installed,

        /// <summary>Заменили старый.</summary>
        Updated,

        /// <summary>Не получилось — объяснить пилоту.</summary>
        Failed
    }

    public readonly record struct Result(Outcome Outcome, string? Error = null);

    /// <summary>
    /// Поставить (обновить) пакет в <c>&lt;XP&gt;/Resources/plugins/</c>. Файлы,
    /// что уже совпадают по размеру и хешу, не копируются.
    /// </summary>
    public static Result Ensure(string xplaneRoot, string? sourceDir = null)
    {
        sourceDir ??= SourceDir;
        try
        {
            if (!BundleIn(sourceDir))
                return new(Outcome.Failed, "пакета плагина нет в сборке трекера");
            var plugins = Path.Combine(xplaneRoot, "Resources", "plugins");
            if (!Directory.Exists(plugins))
                return new(Outcome.Failed, $"нет папки {plugins}");

            var dir = PluginDir(xplaneRoot);
            // Existence of the plugin binary alone decides Installed versus Updated.
            var existed = File.Exists(Path.Combine(dir, Rel(Files[0])));
            var changed = false;
            foreach (var f in Files)
            {
                var src = Path.Combine(sourceDir, Rel(f));
                var dst = Path.Combine(dir, Rel(f));
                // Unchanged files are skipped, so a rerun with nothing new copies nothing and
                // reports UpToDate.
                if (Same(src, dst)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                var tmp = dst + ".new";
                // Copy to a side file then move, so X-Plane never sees a half-written file; a
                // failure partway leaves earlier files already replaced.
                try { File.Copy(src, tmp, true); File.Move(tmp, dst, true); }
                finally { try { File.Delete(tmp); } catch { } }
                changed = true;
            }
            return new(changed ? existed ? Outcome.Updated : Outcome.Installed : Outcome.UpToDate);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(Outcome.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Корни X-Plane без повторов: из файлов установки X-Plane 12 и 11 и заданный пилотом.
    /// </summary>
    public static IReadOnlyList<string> Roots(string localAppData, string? manualRoot)
    {
        var list = new List<string>();
        void Add(string? root)
        {
            // Roots are kept in this order (X-Plane 12, 11, then manual); a path already present
            // in another spelling is skipped.
            if (root is null || list.Any(r => SceneryTargets.SamePath(r, root))) return;
            list.Add(root);
        }
        Add(SceneryTargets.FromInstallFiles(localAppData, "X-Plane 12"));
        Add(SceneryTargets.FromInstallFiles(localAppData, "X-Plane 11"));
        Add(SceneryTargets.NormalizeXPlaneRoot(manualRoot));
        return list;
    }

    /// <summary>
    /// Ставить ли плагин: пилот выбрал его сам или в симе есть CSL-модели.
    /// </summary>
    public static bool ShouldInstall(bool chosenByPilot, string? cslSource) =>
        chosenByPilot || cslSource is not null;

    /// <summary>Какой источник CSL-моделей есть в симе, в порядке приоритета.</summary>
    public static string? CslSource(string xplaneRoot)
    {
        // Models in this plugin's own folder take priority over any other source.
        if (HasCsl(Path.Combine(PluginDir(xplaneRoot), "Resources"))) return "CybeDex Traffic";

        // пути CSL, подключённые в LiveTraffic
        var prf = Path.Combine(xplaneRoot, "Output", "preferences", "LiveTraffic.prf");
        try
        {
            // An unreadable LiveTraffic prf is ignored and the folder checks below still run.
            if (File.Exists(prf) && LiveTrafficCslPaths(File.ReadAllText(prf), xplaneRoot).Any(HasCsl))
                return "LiveTraffic";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var plugins = Path.Combine(xplaneRoot, "Resources", "plugins");
        if (HasCsl(Path.Combine(plugins, "xPilot", "Resources", "CSL"))) return "xPilot";
        if (HasCsl(Path.Combine(plugins, "IVAO_CSL", "CSL"))) return "IVAO";
        return HasCsl(Path.Combine(plugins, "LiveTraffic", "Resources", "CSL")) ? "LiveTraffic" : null;
    }

    /// <summary>
    /// Включённые (<c>1|</c>) пути из секции <c>[CSLPaths]</c> prf LiveTraffic.
    /// Пути с ShippedCSL пропускаются, относительные берутся от корня X-Plane.
    /// </summary>
    internal static List<string> LiveTrafficCslPaths(string prfText, string xplaneRoot)
    {
        var full = new List<string>();
        var inSection = false;
        foreach (var line in prfText.Split('\n'))
        {
            var l = line.TrimEnd('\r');
            // Any section header switches state, so lines count only until the next section
            // begins.
            if (l.StartsWith('[')) { inSection = l == "[CSLPaths]"; continue; }
            // Only enabled entries ("1|" plus at least one character) are read; disabled ones are
            // skipped.
            if (!inSection || l.Length < 3 || !l.StartsWith("1|", StringComparison.Ordinal)) continue;
            var path = l[2..];
            if (path.Contains("ShippedCSL", StringComparison.OrdinalIgnoreCase)) continue;
            path = path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
            // A drive letter in the second character counts as absolute even where
            // Path.IsPathRooted would not say so.
            var absolute = Path.IsPathRooted(path) || (path.Length > 1 && path[1] == ':');
            full.Add(absolute ? path : Path.Combine(xplaneRoot, path));
        }
        return full;
    }

    internal static bool HasCsl(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return false;
            var opts = new EnumerationOptions
            {
                RecurseSubdirectories = true, MaxRecursionDepth = 4,
                IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive
            };
            return Directory.EnumerateFiles(dir, "xsb_aircraft.txt", opts).Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static string Rel(string f) => f.Replace('/', Path.DirectorySeparatorChar);

    private static bool Same(string a, string b)
    {
        if (!File.Exists(b)) return false;
        var fa = new FileInfo(a);
        var fb = new FileInfo(b);
        // Size is compared first so files that differ in length skip hashing.
        if (fa.Length != fb.Length) return false;
        using var sa = File.OpenRead(a);
        using var sb = File.OpenRead(b);
        return SHA256.HashData(sa).AsSpan().SequenceEqual(SHA256.HashData(sb));
    }
}

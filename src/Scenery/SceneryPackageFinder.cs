/*
 * Searches a download folder for unpacked package roots of the "msfs" or "xplane" family,
 * breadth-first, one directory level at a time. Each directory is tested with the family's
 * predicate. A match is recorded and not descended into, while any other directory passes its
 * subdirectories to the next level. Each level is sorted case-insensitively before it is
 * processed, so results come out ordered by depth and then by path.
 */
namespace ValdaTec.Scenery;

/// <summary>Поиск распакованных сценериев: от выбранного корня скачивания до 6 уровней вниз,
/// папка, похожая на пакет, берётся целиком, внутрь неё поиск не идёт. Ссылки (reparse point) не раскрываются.</summary>
public static class SceneryPackageFinder
{
    public const int MaxDepth = 6;

    /// <summary>
    /// An unrecognised family string yields an empty list rather than an error.
    /// </summary>
    public static IReadOnlyList<string> Find(string family, string root) => family switch
    {
        "msfs" => FindMsfs(root),
        "xplane" => FindXPlane(root),
        _ => []
    };

    /// <summary>Корень MSFS-пакета — layout.json и manifest.json.</summary>
    public static IReadOnlyList<string> FindMsfs(string root) =>
        Find(root, dir => HasFile(dir, "layout.json") && HasFile(dir, "manifest.json"));

    /// <summary>Корень X-Plane-пакета — папка Earth nav data или library.txt.</summary>
    public static IReadOnlyList<string> FindXPlane(string root) =>
        Find(root, dir => HasDir(dir, "Earth nav data") || HasFile(dir, "library.txt"));

    private static readonly HashSet<string> Junk = new(StringComparer.OrdinalIgnoreCase) { "__MACOSX" };

    private static readonly EnumerationOptions Dirs = new()
    {
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = true,
    };

    private static IReadOnlyList<string> Find(string root, Func<string, bool> isPackage)
    {
        List<string> found = [];
        if (!Directory.Exists(root)) return found;
        List<string> level = [Path.GetFullPath(root)];
        // The root is depth 0, so with MaxDepth 6 seven levels are tested; the loop also stops
        // early once a level has no directories left.
        for (var depth = 0; depth <= MaxDepth && level.Count > 0; depth++)
        {
            var nextLevel = new List<string>();
            foreach (var dir in level)
            {
                bool package;
                try { package = isPackage(dir); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { package = false; }
                if (package) { found.Add(dir); continue; }
                // Directories at the last depth are still tested as packages but never enumerated,
                // which keeps the search from going past MaxDepth.
                if (depth == MaxDepth) continue;
                IEnumerable<string> children;
                // ToList forces the enumeration inside the try, so an I/O or permission error on
                // this directory skips it instead of aborting the whole search.
                try { children = Directory.EnumerateDirectories(dir, "*", Dirs).ToList(); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                nextLevel.AddRange(children.Where(d => !Junk.Contains(Path.GetFileName(d))));
            }
            nextLevel.Sort(StringComparer.OrdinalIgnoreCase);
            level = nextLevel;
        }
        return found;
    }

    private static bool HasFile(string dir, string name) =>
        Directory.EnumerateFiles(dir, "*", Dirs).Any(f => string.Equals(Path.GetFileName(f), name,
            StringComparison.OrdinalIgnoreCase));

    private static bool HasDir(string dir, string name) =>
        Directory.EnumerateDirectories(dir, "*", Dirs).Any(d => string.Equals(Path.GetFileName(d), name,
            StringComparison.OrdinalIgnoreCase));
}

using ValdaTec.Config;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// The AI traffic models this PC has, read from the sources the settings name — model folders
/// (their aircraft.cfg liveries), vPilot .vmr rule files — and the CSL packages of the X-Plane
/// installs (the source <see cref="XPlaneTrafficPlugin.CslSource"/> finds), into the one
/// <see cref="ModelCatalog"/> the traffic picker chooses from.
/// </summary>
public sealed class ModelLibrary
{
    /// <summary>One source as read: its models and airlines, or why it could not be read.</summary>
    public sealed record Source(ModelSourceKind Kind, string Path, int Models, int Airlines, string? Error);

    private static readonly EnumerationOptions Deep = new()
    {
        RecurseSubdirectories = true, MaxRecursionDepth = 8, IgnoreInaccessible = true,
        MatchCasing = MatchCasing.CaseInsensitive,
    };

    private readonly AppConfig _config;

    public ModelLibrary(AppConfig config) => _config = config;

    /// <summary>The sources as the last <see cref="Scan"/> read them.</summary>
    public IReadOnlyList<Source> Sources { get; private set; } = [];

    /// <summary>The catalogue the last <see cref="Scan"/> built; empty before the first.</summary>
    public ModelCatalog Catalog { get; private set; } = ModelCatalog.Empty;

    /// <summary>Reads every source again (disk work: off the UI thread) into a new catalogue.</summary>
    public ModelCatalog Scan(IEnumerable<string> xplaneRoots)
    {
        var all = new List<ModelEntry>();
        var sources = new List<Source>();
        void Add(ModelSourceKind kind, string path, Func<List<ModelEntry>> read)
        {
            try
            {
                var entries = read();
                all.AddRange(entries);
                var part = new ModelCatalog(entries);
                sources.Add(new Source(kind, path, part.Count, part.Airlines, null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                sources.Add(new Source(kind, path, 0, 0, ex.Message));
            }
        }
        foreach (var folder in _config.SimTrafficModelFolders)
            Add(ModelSourceKind.Folder, folder, () => FromFolder(folder));
        foreach (var file in _config.SimTrafficVmrFiles)
        {
            var (entries, error) = VmrRules.Load(file);
            all.AddRange(entries);
            var part = new ModelCatalog(entries);
            sources.Add(new Source(ModelSourceKind.Vmr, file, part.Count, part.Airlines, error));
        }
        foreach (var dir in xplaneRoots.SelectMany(CslDirs).Distinct(StringComparer.OrdinalIgnoreCase))
            Add(ModelSourceKind.Folder, dir, () => FromCsl(dir));
        Sources = sources;
        return Catalog = new ModelCatalog(all);
    }

    /// <summary>
    /// The liveries of every aircraft.cfg under a folder. A livery package without a type of its own
    /// takes the type of its base container, found by that container's folder name.
    /// </summary>
    internal static List<ModelEntry> FromFolder(string folder)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        var cfgs = Directory.EnumerateFiles(folder, "aircraft.cfg", Deep)
            .Select(f => (File: f, Info: AircraftCfg.Parse(File.ReadAllText(f)))).ToList();
        var typeOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (file, info) in cfgs)
            if (info.Type is { } t) typeOf.TryAdd(Path.GetFileName(Path.GetDirectoryName(file)!), t);
        var list = new List<ModelEntry>();
        foreach (var (file, info) in cfgs)
        {
            string? type = info.Type ?? (info.BaseContainer is { } b
                && typeOf.TryGetValue(Path.GetFileName(b.Replace('\\', '/').TrimEnd('/')), out var bt) ? bt : null);
            string pack = PackOf(file, folder);
            foreach (var l in info.Liveries)
                list.Add(new ModelEntry(l.Title, l.Model ?? type, l.Airline, pack));
        }
        return list;
    }

    /// <summary>The package a cfg belongs to: the folder holding its SimObjects, else the scanned folder.</summary>
    private static string PackOf(string file, string folder)
    {
        for (var d = Path.GetDirectoryName(file); d is not null && d.Length > folder.Length; d = Path.GetDirectoryName(d))
            if (Path.GetFileName(d).Equals("SimObjects", StringComparison.OrdinalIgnoreCase))
                return Path.GetFileName(Path.GetDirectoryName(d)!);
        return Path.GetFileName(folder.TrimEnd('/', '\\'));
    }

    /// <summary>The CSL folders of the source an X-Plane install uses.</summary>
    private static IEnumerable<string> CslDirs(string root)
    {
        var plugins = Path.Combine(root, "Resources", "plugins");
        return XPlaneTrafficPlugin.CslSource(root) switch
        {
            "CybeDex Traffic" => [Path.Combine(XPlaneTrafficPlugin.PluginDir(root), "Resources")],
            "LiveTraffic" => LiveTrafficDirs(root).Append(Path.Combine(plugins, "LiveTraffic", "Resources", "CSL"))
                .Where(XPlaneTrafficPlugin.HasCsl),
            "xPilot" => [Path.Combine(plugins, "xPilot", "Resources", "CSL")],
            "IVAO" => [Path.Combine(plugins, "IVAO_CSL", "CSL")],
            _ => [],
        };
    }

    private static List<string> LiveTrafficDirs(string root)
    {
        var prf = Path.Combine(root, "Output", "preferences", "LiveTraffic.prf");
        try { return File.Exists(prf) ? XPlaneTrafficPlugin.LiveTrafficCslPaths(File.ReadAllText(prf), root) : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// The models of every xsb_aircraft.txt under a CSL folder: each OBJ8_AIRCRAFT with the type and
    /// airline of its ICAO, AIRLINE or LIVERY line; the package is the folder holding the file.
    /// </summary>
    internal static List<ModelEntry> FromCsl(string dir)
    {
        var list = new List<ModelEntry>();
        foreach (var file in Directory.EnumerateFiles(dir, "xsb_aircraft.txt", Deep))
        {
            string pack = Path.GetFileName(Path.GetDirectoryName(file)!);
            string? title = null;
            foreach (var line in File.ReadLines(file))
            {
                var p = line.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2) continue;
                if (p[0] is "OBJ8_AIRCRAFT" or "OBJECT" or "AIRCRAFT") title = string.Join(' ', p.Skip(1));
                else if (title is not null && p[0] is "ICAO" or "AIRLINE" or "LIVERY")
                {
                    list.Add(new ModelEntry(title, AircraftCfg.CleanType(p[1]), p.Length > 2 ? p[2].ToUpperInvariant() : null, pack));
                    title = null;
                }
            }
        }
        return list;
    }
}

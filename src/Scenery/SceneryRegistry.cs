using System.Text.Json;
using System.Text.RegularExpressions;
using ValdaTec.Config;

namespace ValdaTec.Scenery;

/// Реестр трекера: какие пакеты фиксов сейчас стоят в симе. Один файл на
/// машину, общий для всего процесса. Запись атомарная, через tmp+rename.
public sealed class SceneryRegistry
{
    public const string FileName = "scenery-installed.json";

    /// id пакета — ровно 16 строчных hex-символов.
    private static readonly Regex IdRe = new("^[0-9a-f]{16}$", RegexOptions.CultureInvariant);
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    private readonly string _path;
    /// <summary>
    /// Loaded once and then kept as the only copy; changes made to the file by other processes
    /// after the first load are not seen.
    /// </summary>
    private List<SceneryRegistryEntry>? _items;
    private readonly object _gate = new();

    public SceneryRegistry(string? path = null) =>
        _path = path ?? Path.Combine(AppConfig.ConfigDir, FileName);

    public string FilePath => _path;

    /// id — ТОЛЬКО [0-9a-f]{16} (в т.ч. после trim/ToLower); другое → null.
    public static string? NormalizeId(string? id)
    {
        var t = id?.Trim().ToLowerInvariant();
        return t != null && IdRe.IsMatch(t) ? t : null;
    }

    /// Копия под замком: перебор не разъезжается с Record/Remove.
    public IReadOnlyList<SceneryRegistryEntry> All()
    {
        // Entries are cloned, so callers cannot mutate the cached list outside the lock.
        lock (_gate)
            return Load().Select(Clone).ToList();
    }

    /// Добавить или заменить по (PackageId, Dir).
    public void Record(SceneryRegistryEntry entry)
    {
        var id = NormalizeId(entry.PackageId)
                 ?? throw new ArgumentException("packageId — 16 hex-символов", nameof(entry));
        // Store a copy so later changes to the caller's object cannot alter the registry behind
        // the lock.
        var e = Clone(entry);
        e.PackageId = id;
        lock (_gate)
        {
            var items = Load();
            // Any existing entry for the same id and the same installation folder is replaced.
            // Folders compare by full path, ignoring case and a trailing slash.
            items.RemoveAll(x => x.PackageId == id && SceneryTargets.SamePath(x.Dir, e.Dir));
            items.Add(e);
            Save(items);
        }
    }

    /// Удалить записи по (PackageId, Dir): Dir — установка, где пакет стоял.
    /// По одному id без Dir снялся бы одноимённый пакет и в другой установке.
    public int Remove(IEnumerable<(string PackageId, string Dir)> entries)
    {
        var rms = entries.ToList();
        if (rms.Count == 0) return 0;
        lock (_gate)
        {
            var items = Load();
            // The id is compared ordinally and without normalisation. Callers must pass the
            // lowercase 16-hex form stored here, or nothing matches.
            var removed = items.RemoveAll(x => rms.Any(r =>
                r.PackageId == x.PackageId && SceneryTargets.SamePath(r.Dir, x.Dir)));
            if (removed > 0) Save(items);
            return removed;
        }
    }

    /// Снять записи с этими id целиком, без сверки Dir.
    public int Remove(IEnumerable<string> ids)
    {
        // Ordinal set against stored lowercase ids, so an upper-case id removes nothing.
        var set = new HashSet<string>(ids, StringComparer.Ordinal);
        if (set.Count == 0) return 0;
        lock (_gate)
        {
            var items = Load();
            var removed = items.RemoveAll(x => set.Contains(x.PackageId));
            if (removed > 0) Save(items);
            return removed;
        }
    }

    private List<SceneryRegistryEntry> Load()
    {
        if (_items != null) return _items;
        List<SceneryRegistryEntry> raw = [];
        try
        {
            if (File.Exists(_path))
                raw = JsonSerializer.Deserialize<List<SceneryRegistryEntry>>(File.ReadAllText(_path), Opts)
                      ?? [];
        }
        catch (JsonException)
        {
            // битый файл — считаем пустым (сметётся атомарной записью)
        }
        // Нормализация: id → строчный, null Folders → пустой список; битые
        // записи выкидываются, из дублей (пакет + установка) побеждает последний.
        _items = raw
            .Where(x => x != null && NormalizeId(x.PackageId) != null
                        && !string.IsNullOrWhiteSpace(x.Dir))
            .Select(x =>
            {
                x.PackageId = NormalizeId(x.PackageId)!;
                x.Folders ??= [];
                return x;
            })
            .GroupBy(x => (x.PackageId, Dir: NormDir(x.Dir)))
            .Select(g => g.Last())
            .ToList();
        return _items;
    }

    private void Save(List<SceneryRegistryEntry> items)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Write to a side file, flush it to disk, then rename it over the real one. A crash
            // leaves either the old file or the new one, never a half-written file.
            var tmp = _path + ".tmp";
            var bytes = JsonSerializer.SerializeToUtf8Bytes(items, Opts);
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes);
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, _path, overwrite: true);
        }
        catch
        {
            // запись на диск упала — в памяти всё равно зафиксировано, дожмём
            // при следующем успешном сохранении
        }
    }

    /// Ключ установки — полный канонический путь.
    private static string NormDir(string dir)
    {
        // Same canonical form as SamePath (full path, no trailing slash, case ignored), so
        // deduplication on load and matching in Record agree.
        try { return Path.GetFullPath(dir).TrimEnd('\\', '/').ToUpperInvariant(); }
        catch { return dir.ToUpperInvariant(); }
    }

    private static SceneryRegistryEntry Clone(SceneryRegistryEntry e) => new()
    {
        PackageId = e.PackageId,
        Icao = e.Icao,
        Sim = e.Sim,
        Family = e.Family,
        Dir = e.Dir,
        Folders = (e.Folders ?? []).ToList(),
        InstalledAt = e.InstalledAt,
    };
}

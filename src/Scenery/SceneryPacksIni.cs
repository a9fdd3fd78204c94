/*
 * Adds folders to the scenery_packs.ini pack list while existing lines keep their text and order.
 * Apply reads the raw bytes, chooses strict UTF-8 or a Latin-1 fallback, classifies each new
 * folder on disk as airport, mesh or other, and hands the text to Update. Update splits the text
 * into lines, skips folders already listed, and inserts a SCENERY_PACK line for each new folder at
 * a position chosen by its kind, relative to lines whose folders classify as mesh. Apply writes
 * the result through a temporary file only when the text changed, and first backs up the previous
 * file.
 */
using System.Text;

namespace ValdaTec.Scenery;

/// <summary>Правка Custom Scenery/scenery_packs.ini: новые пакеты вставляются по своему виду, существующие
/// строки не переупорядочиваются и остаются как были.</summary>
public static class SceneryPacksIni
{
    public const string FileName = "scenery_packs.ini";
    public const string BackupName = FileName + ".cybedex.bak";
    private const string Pack = "SCENERY_PACK";
    private const string PackDisabled = "SCENERY_PACK_DISABLED";
    internal const string NewFileEol = "\r\n";
    private static readonly string[] Header = ["I", "1000 Version", "SCENERY", ""];

    /// <summary>
    /// A folder is an airport if apt.dat sits at its root or directly inside Earth nav data, and a
    /// mesh if any .dsf file exists anywhere under Earth nav data. Anything else is Other. Names
    /// match case-insensitively, and I/O or permission errors also give Other.
    /// </summary>
    public static XPlanePackKind Classify(string dir)
    {
        try
        {
            var earth = Child(dir, "Earth nav data", directory: true);
            if (Child(dir, "apt.dat", directory: false) is not null || earth is not null && Child(earth, "apt.dat", directory: false) is not null)
                return XPlanePackKind.Airport;
            if (earth is not null)
            {
                var files = Directory.EnumerateFiles(earth, "*", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    MatchCasing = MatchCasing.CaseInsensitive,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                });
                if (Enumerable.Any(files, f => f.EndsWith(".dsf", StringComparison.OrdinalIgnoreCase)))
                    return XPlanePackKind.Mesh;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return XPlanePackKind.Other;
    }

    /// <summary>Дочерний файл или папка по имени без учёта регистра; путь возвращается как на диске.</summary>
    private static string? Child(string dir, string name, bool directory)
    {
        var all = directory ? Directory.EnumerateDirectories(dir) : Directory.EnumerateFiles(dir);
        return all.FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Имя папки из строки пака, если это папка прямо под Custom Scenery; иначе (вложенная,
    /// чужой путь) null — такие строки не трогаются.</summary>
    internal static string? FolderOf(string value)
    {
        // Slashes are normalised and trailing ones dropped, so "Custom Scenery\KSEA\" gives
        // "KSEA", while "Custom Scenery/A/B/" gives null because a slash remains in the rest.
        var v = value.Trim().Replace('\\', '/').TrimEnd('/');
        if (!v.StartsWith("Custom Scenery/", StringComparison.OrdinalIgnoreCase)) return null;
        var rest = v["Custom Scenery/".Length..];
        return rest.Length > 0 && !rest.Contains('/') ? rest : null;
    }

    /// <summary>Разбор строки пака: префикс и значение после одного пробельного символа. SCENERY_PACK_DISABLED
    /// проверяется первым, префикс совпадает только целым словом.</summary>
    private static (string Prefix, string Value)? ParsePack(string text)
    {
        foreach (var prefix in new[] { PackDisabled, Pack })
        {
            // The whitespace check makes "SCENERY_PACK_DISABLED" fail the shorter prefix. Exactly
            // one character is cut, so any further spaces stay in the value until FolderOf trims
            // them.
            if (text.StartsWith(prefix, StringComparison.Ordinal) && text.Length > prefix.Length
                && char.IsWhiteSpace(text[prefix.Length]))
                return (prefix, text[(prefix.Length + 1)..]);
        }
        return null;
    }

    /// <summary>Текст файла → новый текст файла; пометки добавляются в notes. Все пакеты
    /// вставляются одним проходом.</summary>
    public static string Update(string? existing, IReadOnlyList<(string Folder, XPlanePackKind Kind)> packs,
        Func<string, XPlanePackKind?> classifyExisting, List<string> notes)
    {
        // Окончание новых строк — первое встреченное в файле, для нового файла CRLF; существующие не меняются.
        var eol = Split(string.IsNullOrEmpty(existing) ? null : existing).Select(l => l.Eol).FirstOrDefault(e => e.Length > 0) ?? NewFileEol;
        var lines = Split(existing);
        // A missing or empty file starts from the four header lines, the last one blank, each
        // ending with the chosen eol.
        if (lines.Count == 0)
        {
            lines.AddRange(Header.Select(h => new Line(h, eol)));
        }

        if (lines.Count > 0 && lines[^1].Eol.Length == 0 && lines[^1].Text.Length > 0) lines[^1].Eol = eol; // старый финал без \n
        if (lines.Count > 0 && lines[^1].Eol.Length == 0 && lines[^1].Text.Length == 0) lines.RemoveAt(lines.Count - 1);

        var airportPointer = -1; // куда встал последний аэропорт — следующего кладём за ним
        foreach (var (folder, kind) in packs)
        {
            // Matching ignores case and whether the line is enabled or disabled. A folder given
            // twice in packs hits the line inserted for its first occurrence and is reported as
            // already listed.
            var existingIndex = lines.FindIndex(l =>
                ParsePack(l.Text) is var pack && pack is { } p && string.Equals(FolderOf(p.Value), folder,
                    StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                var disabled = ParsePack(lines[existingIndex].Text)!.Value.Prefix == PackDisabled;
                notes.Add(disabled
                    ? $"{folder}: уже в списке и выключен (SCENERY_PACK_DISABLED) — оставил как было"
                    : $"{folder}: уже в списке — позицию не трогаю");
                continue;
            }

            var line = new Line("SCENERY_PACK Custom Scenery/" + folder + "/", eol);
            var firstMesh = lines.FindIndex(l => ParsePack(l.Text) is { } p
                && FolderOf(p.Value) is { } existingFolder
                && classifyExisting(existingFolder) == XPlanePackKind.Mesh);
            // FindLastIndex gives -1 when no line is a pack line, so the sum is 0. The next line
            // then moves the tail to the end, so new packs never land above the header.
            var tailStart = lines.FindLastIndex(l => ParsePack(l.Text) is not null) + 1;
            if (tailStart == 0) tailStart = lines.Count;
            int at;
            switch (kind)
            {
                // Example: with the four header lines, other pack A at 4 and mesh M at 5, airport
                // X goes to 5 and the pointer becomes 6. Airport Y then goes to 6, so X and Y stay
                // in order just above M. With no mesh, the first airport is appended.
                case XPlanePackKind.Airport:
                    at = airportPointer >= 0 ? airportPointer
                        : firstMesh >= 0 ? firstMesh
                        : lines.Count;
                    airportPointer = at + 1; // следующий — сразу за этим
                    notes.Add(folder + ": аэропорт — в начало списка");
                    break;
                // A mesh goes right after the last pack line, so any non-pack lines that follow it
                // stay below.
                case XPlanePackKind.Mesh:
                    at = tailStart;
                    notes.Add(folder + ": меш/орто — в конец списка");
                    break;
                default:
                    // Other packs go directly above the first line whose folder classifies as
                    // mesh, or after the last pack line when none does.
                    var firstMeshAny = FirstMesh(lines, classifyExisting);
                    at = firstMeshAny >= 0 ? firstMeshAny : tailStart;
                    notes.Add(firstMeshAny >= 0 ? folder + ": над первым мешем"
                        : folder + ": в конец списка (мешей не опознано)");
                    break;
            }
            lines.Insert(at, line);
        }

        var sb = new StringBuilder();
        foreach (var l in lines) sb.Append(l.Text).Append(l.Eol);
        return sb.ToString();
    }

    private static int FirstMesh(List<Line> lines, Func<string, XPlanePackKind?> classify)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            if (ParsePack(lines[i].Text) is not { } p) continue;
            var folder = FolderOf(p.Value);
            if (folder is not null && classify(folder) == XPlanePackKind.Mesh) return i;
        }
        return -1;
    }

    private sealed class Line(string text, string eol)
    {
        public string Text = text;
        public string Eol = eol;
    }

    /// <summary>
    /// Splits on \n only and records "\r\n" or "\n" as each line's ending, so joining Text and Eol
    /// reproduces the input. For example, "a\r\nb" gives ("a","\r\n") and ("b",""), and a lone \r
    /// stays inside the text.
    /// </summary>
    private static List<Line> Split(string? text)
    {
        var lines = new List<Line>();
        if (text is null) return lines;
        var start = 0;
        while (start < text.Length)
        {
            var nl = text.IndexOf('\n', start);
            if (nl < 0) { lines.Add(new Line(text[start..], "")); break; }
            var crlf = nl > start && text[nl - 1] == '\r';
            lines.Add(new Line(text[start..(crlf ? nl - 1 : nl)], crlf ? NewFileEol : "\n"));
            start = nl + 1;
        }
        return lines;
    }

    /// <summary>Добавляет пакеты в scenery_packs.ini и возвращает пометки. Файл не в UTF-8 читается и пишется
    /// как Latin-1. Перед заменой делается резервная копия, запись идёт через временный файл.</summary>
    public static List<string> Apply(string customScenery, IReadOnlyList<string> folders)
    {
        var notes = new List<string>();
        var path = Path.Combine(customScenery, FileName);
        var old = File.Exists(path) ? File.ReadAllBytes(path) : null;
        var strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        Encoding enc = strict;
        string? existing = null;
        var bom = old is not null && old.Length >= 3 && old[0] == 0xef && old[1] == 0xbb && old[2] == 0xbf;
        if (old is not null)
        {
            ReadOnlySpan<byte> body = bom ? old.AsSpan(3) : old;
            // The strict decoder throws on invalid byte sequences; that exception is what switches
            // both reading and writing to Latin-1.
            try { existing = strict.GetString(body); }
            catch (DecoderFallbackException)
            {
                enc = Encoding.Latin1;
                existing = Encoding.Latin1.GetString(body);
            }
        }

        // For a Latin-1 file, each folder name becomes the Latin-1 string of its UTF-8 bytes, so
        // writing with Latin-1 emits UTF-8. For example, "é" becomes the two characters "Ã©",
        // written back as C3 A9. Classification still uses the real folder name.
        var packs = folders.Select(f => (Folder: ReferenceEquals(enc, strict) ? f : Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(f)),
            Kind: Classify(Path.Combine(customScenery, f)))).ToList();
        var result = Update(existing, packs, f =>
        {
            // The reverse mapping recovers the on-disk name from a line read as Latin-1. Folders
            // that no longer exist classify as null and so never count as mesh.
            var folder = ReferenceEquals(enc, strict) ? f : Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(f));
            var dir = Path.Combine(customScenery, folder);
            return Directory.Exists(dir) ? Classify(dir) : null;
        }, notes);
        // Unchanged text means no backup, no temporary file and no write at all.
        if (existing == result) return notes;
        // Резервная копия прежнего файла.
        if (old is not null) File.Copy(path, Path.Combine(customScenery, BackupName), overwrite: true);
        // The result goes to a sibling temporary file first. File.Replace then swaps it over the
        // existing file, while a new file is simply moved into place.
        var tmp = path + ".cybedex.tmp";
        File.WriteAllBytes(tmp, enc.GetBytes(result));
        if (old is not null)
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
        return notes;
    }
}

/*
 * Unpacks a scenery zip under fixed limits and turns every breach into a bad_archive error. The
 * first pass reads only the archive's directory: entry count, each declared size, the declared
 * total and the ratio to compressed size are all checked before anything is written. The second
 * pass writes the entries, counting bytes actually read against the declared length and the total
 * limit, and keeps every target path under the root. Unreadable zip data raises
 * InvalidDataException, which is wrapped into the same error code.
 */
using System.IO.Compression;

namespace ValdaTec.Scenery;

/// <summary>Пределы распаковки архива сценария: число записей, объём всего и одного файла,
/// степень сжатия всего архива. Нарушение — bad_archive.</summary>
public sealed record ExtractLimits(int MaxEntries, long MaxTotalBytes, long MaxFileBytes, double MaxRatio)
{
    /// <summary>
    /// 100L &lt;&lt; 30 is 100 GiB in total and 20L &lt;&lt; 30 is 20 GiB per file; the ratio 200
    /// lets a 1 MiB archive declare at most 200 MiB.
    /// </summary>
    public static readonly ExtractLimits Default = new(200_000, 100L << 30, 20L << 30, 200);

    /// <summary>Распаковывает zip в <paramref name="dir"/>. Заявленные размеры сверяются до записи,
    /// записанные — по ходу (заявленному не верим); путь записи не выходит из <paramref name="dir"/>.</summary>
    public void Extract(string zip, string dir, CancellationToken ct)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            var entries = archive.Entries;
            if (entries.Count > MaxEntries) throw Bad($"записей {entries.Count}, предел {MaxEntries}");
            long declared = 0, packed = 0;
            foreach (var e in entries)
            {
                if (e.Length > MaxFileBytes) throw Bad($"{e.FullName}: {e.Length} байт, предел файла {MaxFileBytes}");
                declared += e.Length;
                packed += e.CompressedLength;
            }
            if (declared > MaxTotalBytes) throw Bad($"{declared} байт, предел {MaxTotalBytes}");
            // Math.Max keeps the bound above zero: with packed 0, anything declaring over 200
            // bytes is rejected.
            if (declared > MaxRatio * Math.Max(packed, 1)) throw Bad($"сжатие {declared}/{packed} выше {MaxRatio}");

            // The trailing separator stops a sibling such as "out2" from passing the prefix check
            // for "out".
            var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var buf = new byte[81920];
            long total = 0;
            foreach (var e in entries)
            {
                ct.ThrowIfCancellationRequested();
                var name = e.FullName.Replace('\\', '/');
                var path = Path.GetFullPath(Path.Combine(root, name));
                // The second test admits an entry that resolves to the root folder itself.
                if (!path.StartsWith(root, StringComparison.Ordinal) && path + Path.DirectorySeparatorChar != root)
                    throw Bad($"{e.FullName}: путь вне папки распаковки");
                // A name ending in '/' is a folder entry and has no data to copy.
                if (name.EndsWith('/')) { Directory.CreateDirectory(path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var src = e.Open();
                using var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                long file = 0;
                int n;
                while ((n = src.Read(buf)) > 0)
                {
                    file += n;
                    total += n;
                    // Checked before writing, so the chunk that exceeds the declared length or the
                    // total never reaches disk.
                    if (file > e.Length || total > MaxTotalBytes) throw Bad($"{e.FullName}: данных больше заявленного");
                    dst.Write(buf, 0, n);
                }
            }
        }
        catch (InvalidDataException x) { throw new SceneryInstallException(SceneryError.BadArchive, "архив не читается: " + x.Message, x); }
    }

    private static SceneryInstallException Bad(string why) => new(SceneryError.BadArchive, "архив отвергнут: " + why);
}

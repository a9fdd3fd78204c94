using System.IO;

namespace ValdaTec.Scenery;

/// <summary>
/// Размещает пакеты в Community одним проходом.
///
/// <para>Сначала старое целиком — в staging, затем новое на его место. Если запись
/// сорвалась, идём назад: новое убираем, старое возвращаем, а исключение идёт дальше.</para>
/// </summary>
public sealed class SceneryPlacer
{
    private readonly Io _io;

    /// <summary>Тесты заменяют ввод-вывод.</summary>
    public sealed class Io
    {
        public static readonly Io Real = new();

        /// <summary>Перенести папку в пределах тома.</summary>
        public Action<string, string> MoveDirectory { get; init; } = Directory.Move;

        /// <summary>Скопировать дерево между томами.</summary>
        public Action<string, string> CopyDirectory { get; init; } = SceneryPlacer.CopyTree;

        public Action<string> DeleteDirectory { get; init; } = d => Directory.Delete(d, true);

        public Func<string, bool> Exists { get; init; } = Directory.Exists;
    }

    public SceneryPlacer(Io? io = null) => _io = io ?? Io.Real;

    /// <summary>
    /// Заносит по одному: старое в staging, готовое в Community.
    /// Сбой на любом шаге возвращает уже занесённое к начальному состоянию.
    /// </summary>
    public IReadOnlyList<string> PlaceAll(IReadOnlyList<SceneryPackage> packages, string targetDir,
        string stagingDir, Action<int, int>? progress = null)
    {
        // Что уже занесено и куда ушло старое — для отката.
        var placed = new List<Placed>();
        // На одном томе переносим, иначе копируем.
        var sameVol = SameVolume(stagingDir, targetDir);
        try
        {
            for (var i = 0; i < packages.Count; i++)
            {
                var p = packages[i];
                var dest = Path.Combine(targetDir, p.Name);
                string? old = null;

                if (_io.Exists(dest))
                {
                    old = Path.Combine(stagingDir, $"old-{i}-{p.Name}");
                    if (sameVol) _io.MoveDirectory(dest, old);
                    else
                    {
                        _io.CopyDirectory(dest, old);
                        _io.DeleteDirectory(dest);
                    }
                }

                try
                {
                    if (sameVol) _io.MoveDirectory(p.Source, dest);
                    else _io.CopyDirectory(p.Source, dest);
                }
                catch
                {
                    Restore(new Placed(dest, old));
                    throw;
                }

                placed.Add(new Placed(dest, old));
                progress?.Invoke(i + 1, packages.Count);
            }
        }
        catch
        {
            // Откат в обратном порядке; сбой отката одного пакета не мешает другим.
            for (var i = placed.Count - 1; i >= 0; i--)
                Restore(placed[i]);
            throw;
        }

        // Старое больше не нужно.
        foreach (var pl in placed)
        {
            if (pl.Old is null) continue;
            try { _io.DeleteDirectory(pl.Old); }
            catch { /* осталось в staging */ }
        }

        return placed.Select(pl => pl.Dest).ToList();
    }

    /// <summary>Возврат одного уже занесённого пакета к исходному состоянию.</summary>
    private void Restore(Placed p)
    {
        try { if (_io.Exists(p.Dest)) _io.DeleteDirectory(p.Dest); }
        catch { }
        if (p.Old is not null && !_io.Exists(p.Dest))
        {
            try
            {
                if (SameVolume(p.Old, p.Dest)) _io.MoveDirectory(p.Old, p.Dest);
                else _io.CopyDirectory(p.Old, p.Dest);
            }
            catch { }
        }
    }

    internal static bool SameVolume(string a, string b)
    {
        try
        {
            var ra = Path.GetPathRoot(Path.GetFullPath(a));
            var rb = Path.GetPathRoot(Path.GetFullPath(b));
            return string.Equals(ra, rb, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Дерево целиком — когда staging и Community на разных томах.</summary>
    internal static void CopyTree(string from, string to)
    {
        var opts = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.EnumerateDirectories(from, "*", opts))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var file in Directory.EnumerateFiles(from, "*", opts))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: true);
    }

    private sealed record Placed(string Dest, string? Old);
}

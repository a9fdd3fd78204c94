using System;
using System.IO;
using System.Text;

namespace ValdaTec.Overlay.InSim;

/// <summary>
/// Пишет состояние плашки и PNG карточки в каталоги плагина X-Plane; плагин читает
/// их оттуда
/// </summary>
public sealed class XPlanePlateChannel
{
    public const string StateDir = "state";
    public const string StateFile = "plate.json";
    public const string CardFile = "plate.png";

    /// <summary>Heartbeat-файл плагина</summary>
    public const string AliveFile = "alive.json";

    private readonly Func<System.Collections.Generic.IReadOnlyList<string>> _pluginDirs;

    // Публикация может прийти из разных нитей: без замка две записи
    // в один и тот же .new столкнулись бы
    private readonly object _write = new();
    private int _writtenImg = -1;

    public XPlanePlateChannel(Func<System.Collections.Generic.IReadOnlyList<string>> pluginDirs)
        => _pluginDirs = pluginDirs;

    /// <summary>PNG перезаписывается только при смене <c>Img</c>; ошибка в одном каталоге
    /// не прерывает запись в остальные</summary>
    public void Publish(PlateState s)
    {
        lock (_write)
        {
            // The PNG is written only when Img differs from the last one written, so state-only
            // changes such as Hide do not rewrite the image.
            bool newImg = s.Image != null && s.Img != _writtenImg;
            foreach (var dir in _pluginDirs())
            {
                try
                {
                    var stateDir = Path.Combine(dir, StateDir);
                    Directory.CreateDirectory(stateDir);

                    // The card is written before the state, so a plugin that sees a new img in
                    // plate.json can already find the new PNG.
                    if (newImg) Replace(Path.Combine(stateDir, CardFile), s.Image!.Png);
                    Replace(Path.Combine(stateDir, StateFile),
                        Encoding.UTF8.GetBytes(SimPlate.Json(s)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    CrashLog.Note($"Плашка в X-Plane: не записал состояние в {dir} — {ex.Message}");
                }
            }
            // Img is recorded as written even if some folders failed; those folders get the PNG
            // only after the next new image.
            if (newImg) _writtenImg = s.Img;
        }
    }

    /// <summary>Самое позднее время записи heartbeat-файла среди каталогов плагина</summary>
    public DateTime? LastAlive()
    {
        DateTime? latest = null;
        foreach (var dir in _pluginDirs())
        {
            try
            {
                var f = new FileInfo(Path.Combine(dir, StateDir, AliveFile));
                if (!f.Exists) continue;
                // LastWriteTimeUtc is used so the result compares directly with UTC clocks.
                DateTime t = f.LastWriteTimeUtc;
                if (latest is null || t > latest) latest = t;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return latest;
    }

    /// <summary>Запись через временный .new с последующей заменой, чтобы плагин
    /// не прочёл файл частично</summary>
    private static void Replace(string path, byte[] bytes)
    {
        var tmp = path + ".new";
        File.WriteAllBytes(tmp, bytes);
        // Move with overwrite swaps the whole file in one step, so readers see the old or the new
        // file, never half of one.
        File.Move(tmp, path, overwrite: true);
    }
}

/*
 * Installs the plate add-ons bundled beside the app into a sim: the MSFS package into Community
 * and the X-Plane plugin into Resources/plugins. EnsureMsfs and EnsureXPlane check the target
 * folder and the bundled source, then pass a relative file list and a marker file to Sync. Sync
 * copies only files whose content differs and reports the outcome. The MSFS list is read from the
 * package's layout.json; the X-Plane list is fixed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValdaTec.Overlay.InSim;

/// <summary>
/// Установка дополнений плашки: пакет панели MSFS в Community и плагин X-Plane.
/// Синхронизация идемпотентна и пишет только то, чего нет или что изменилось.
/// </summary>
public static class PlateAddons
{
    /// <summary>Папка пакета MSFS в Community.</summary>
    public const string MsfsFolder = "cybedex-plate";

    /// <summary>Папка плагина в каталоге плагинов X-Plane.</summary>
    public const string XPlaneFolder = "CybeDexPlate";

    /// <summary>
    /// Both source paths are relative to AppContext.BaseDirectory, so the bundled files must sit
    /// under wasm/ and xplane/ beside the app.
    /// </summary>
    public static string MsfsSource => Path.Combine(AppContext.BaseDirectory, "wasm", MsfsFolder);
    public static string XPlaneSource => Path.Combine(AppContext.BaseDirectory, "xplane", XPlaneFolder);

    /// <summary>Папка плагина внутри установки X-Plane.</summary>
    public static string XPlanePluginDir(string xplaneRoot) => Path.Combine(xplaneRoot, "Resources", "plugins", XPlaneFolder);

    /// <summary>Файлы MSFS-пакета по его layout.json; пути вне пакета отвергаются.</summary>
    public static IReadOnlyList<string> MsfsFiles(string sourceDir)
    {
        // A missing layout.json, bad JSON or an entry without "path" throws here; callers catch
        // it.
        var files = new List<string>();
        using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(sourceDir, "layout.json"))))
            foreach (var file in doc.RootElement.GetProperty("content").EnumerateArray())
                files.Add(file.GetProperty("path").GetString() ?? string.Empty);
        // The two package json files are appended so they are copied and compared like every
        // listed file.
        files.Add("layout.json");
        files.Add("manifest.json");
        // Empty, rooted or "..”-containing paths such as "../x" or "a\..\b" throw, so Path.Combine
        // cannot reach outside the package folder.
        foreach (var f in files)
            if (f.Length == 0 || Path.IsPathRooted(f) || f.Split('/', '\\').Contains(".."))
                throw new InvalidDataException($"layout.json: путь вне пакета — {f}");
        return files;
    }

    public static bool MsfsBundled(string? sourceDir = null)
    {
        sourceDir ??= MsfsSource;
        // Any exception, including a rejected path, counts as not bundled.
        try { return MsfsFiles(sourceDir).All(f => File.Exists(Path.Combine(sourceDir, Rel(f)))); }
        catch { return false; }
    }

    /// <summary>Файлы плагина X-Plane; первый служит признаком установки.</summary>
    public static readonly string[] XPlaneFiles = ["win_x64/CybeDexPlate.xpl", "LICENSE.txt"];

    public static bool XPlaneBundled(string? sourceDir = null)
    {
        sourceDir ??= XPlaneSource;
        return XPlaneFiles.All(f => File.Exists(Path.Combine(sourceDir, Rel(f))));
    }

    public static Result EnsureMsfs(string communityPath, string? sourceDir = null)
    {
        sourceDir ??= MsfsSource;
        if (!Directory.Exists(communityPath)) return new(Outcome.Failed, $"нет папки {communityPath}");
        IReadOnlyList<string> files;
        try { files = MsfsFiles(sourceDir); }
        catch (Exception ex) { return new(Outcome.Failed, $"пакет панели в сборке трекера битый: {ex.Message}"); }
        // Whether manifest.json already exists decides Installed versus Updated.
        return Sync(sourceDir, Path.Combine(communityPath, MsfsFolder), files, marker: "manifest.json");
    }

    /// <summary>xplaneRoot — корень установки X-Plane; плагин ложится в Resources/plugins.</summary>
    public static Result EnsureXPlane(string xplaneRoot, string? sourceDir = null)
    {
        sourceDir ??= XPlaneSource;
        if (!XPlaneBundled(sourceDir)) return new(Outcome.Failed, "плагина плашки нет в сборке трекера");
        var plugins = Path.Combine(xplaneRoot, "Resources", "plugins");
        if (!Directory.Exists(plugins)) return new(Outcome.Failed, $"нет папки {plugins}");
        return Sync(sourceDir, XPlanePluginDir(xplaneRoot), XPlaneFiles, marker: XPlaneFiles[0]);
    }

    /// <summary>Несуществующая папка — тоже успех: повторное нажатие не должно ругаться.</summary>
    public static bool UninstallMsfs(string communityPath)
    {
        var target = Path.Combine(communityPath, MsfsFolder);
        try
        {
            // Recursive delete; a missing folder falls through to true.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            return true;
        }
        catch { return false; }
    }

    private static Result Sync(string sourceDir, string target, IEnumerable<string> files, string marker)
    {
        try
        {
            // Checked before copying, because once the loop has run the marker exists either way.
            var existing = File.Exists(Path.Combine(target, Rel(marker)));
            var changed = false;
            foreach (var f in files)
            {
                var src = Path.Combine(sourceDir, Rel(f));
                var dst = Path.Combine(target, Rel(f));
                // Identical files are skipped, so a repeated sync writes nothing.
                if (Same(src, dst)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                // Копия в соседний временный и перестановка: игра не должна застать файл до середины записи или уже без него.
                var temp = dst + ".new";
                // If the copy or move fails, finally removes the leftover .new file; after a
                // successful move there is none to delete.
                try { File.Copy(src, temp, overwrite: true); File.Move(temp, dst, overwrite: true); }
                finally { try { File.Delete(temp); } catch { } }
                changed = true;
            }
            // Example: nothing copied gives UpToDate; a copy with the marker present beforehand
            // gives Updated; a copy without it gives Installed.
            return new(!changed ? Outcome.UpToDate : existing ? Outcome.Updated : Outcome.Installed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new(Outcome.Failed, ex.Message); }
    }

    /// <summary>
    /// List entries use '/' as in layout.json and are converted for the local file system.
    /// </summary>
    private static string Rel(string f) => f.Replace('/', Path.DirectorySeparatorChar);

    private static bool Same(string a, string b)
    {
        if (!File.Exists(b)) return false;
        var fa = new FileInfo(a);
        var fb = new FileInfo(b);
        // Differing lengths return early; only files of equal size are hashed and compared by
        // SHA-256.
        if (fa.Length != fb.Length) return false;
        using var sa = fa.OpenRead();
        using var sb = fb.OpenRead();
        return SHA256.HashData(sa).AsSpan().SequenceEqual(SHA256.HashData(sb));
    }

    public enum Outcome { UpToDate, Installed, Updated, Failed }

    public readonly record struct Result(Outcome Outcome, string? Error = null);
}

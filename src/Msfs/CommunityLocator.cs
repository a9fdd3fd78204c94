using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace ValdaTec.Msfs;

/// <summary>Папка Community установленного MSFS с подписью для списка</summary>
/// <param name="Label">Подпись в списке</param>
/// <param name="CommunityPath">Путь к папке Community</param>
/// <param name="PackagesPath">Значение InstalledPackagesPath из <c>UserCfg.opt</c></param>
public sealed record MsfsInstall(string Label, string CommunityPath, string PackagesPath);

/// <summary>
/// Поиск папки Community MSFS по строке InstalledPackagesPath из <c>UserCfg.opt</c>
/// Store- и Steam-версий MSFS 2020 и 2024.
/// </summary>
public static class CommunityLocator
{
    /// <summary>Подписи и каталоги, где ищется <c>UserCfg.opt</c></summary>
    internal static IEnumerable<(string Label, string UserCfg)> Candidates()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrEmpty(local))
        {
            yield return ("MSFS 2020 (Store)", Path.Combine(local,
                "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache"));
            yield return ("MSFS 2024 (Store)", Path.Combine(local,
                "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache"));
        }
        if (!string.IsNullOrEmpty(roaming))
        {
            yield return ("MSFS 2020 (Steam)", Path.Combine(roaming,
                "Microsoft Flight Simulator"));
            yield return ("MSFS 2024 (Steam)", Path.Combine(roaming,
                "Microsoft Flight Simulator 2024"));
        }
    }

    /// <summary>Значение InstalledPackagesPath из содержимого <c>UserCfg.opt</c>,
    /// null если строки нет или значение пустое</summary>
    public static string? ParseInstalledPackagesPath(string? userCfgContent)
    {
        if (string.IsNullOrEmpty(userCfgContent)) return null;
        // Multiline anchors ^ to each line; the value is taken from the first quoted
        // InstalledPackagesPath, with case ignored.
        var m = Regex.Match(userCfgContent,
            @"^\s*InstalledPackagesPath\s+""([^""]+)""",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (!m.Success) return null;
        var p = m.Groups[1].Value.Trim();
        return p.Length == 0 ? null : p;
    }

    /// <summary>Установки, для которых найден <c>UserCfg.opt</c> с InstalledPackagesPath;
    /// повторяющиеся папки Community отбрасываются</summary>
    public static IReadOnlyList<MsfsInstall> Detect()
    {
        var found = new List<MsfsInstall>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (label, userCfg) in Candidates())
        {
            try
            {
                var cfgPath = Path.Combine(userCfg, "UserCfg.opt");
                if (!File.Exists(cfgPath)) continue;
                var pkgPath = ParseInstalledPackagesPath(File.ReadAllText(cfgPath));
                // Cannot normally be blank because the parser returns null for an empty value, but
                // this check also covers whitespace.
                if (string.IsNullOrWhiteSpace(pkgPath)) continue;
                var community = Path.Combine(pkgPath, "Community");
                // Folders are compared ignoring case, so a Store and a Steam config pointing at
                // the same folder yield one entry, the first label found.
                if (seen.Add(community)) found.Add(new MsfsInstall(label, community, pkgPath));
            }
            catch
            {
                // Недоступный или нечитаемый кандидат пропускается
            }
        }
        return found;
    }

    /// <summary>Приводит выбранный вручную путь к папке Community: если путь уже на неё
    /// указывает или внутри нет Community — сам путь, иначе вложенная Community;
    /// несуществующий путь — null</summary>
    public static string? NormalizeManualPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Trailing separators are removed so GetFileName returns the last folder name and not an
        // empty string.
        path = path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(path)) return null;
        if (string.Equals(Path.GetFileName(path), "Community", StringComparison.OrdinalIgnoreCase))
            return path;
        var sub = Path.Combine(path, "Community");
        // A folder without a Community subfolder is returned as is and treated as the Community
        // folder itself.
        return Directory.Exists(sub) ? sub : path;
    }
}

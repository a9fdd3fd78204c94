using System.Text.RegularExpressions;

namespace ValdaTec.Sim;

/// <summary>
/// What the sim says the flown aircraft is — five string variables, cleaned for display:
/// whitespace collapsed, control characters gone, clipped to the limit of 250 keeping the front.
/// </summary>
public sealed record SimAircraftIdent(
    string? Path = null,
    string? AtcType = null,
    string? UiName = null,
    string? Author = null,
    string? Descrip = null)
{
    public const int MaxLen = 250;

    /// <summary>
    /// Clip turns blank text into null, so a field holding only whitespace counts as absent.
    /// </summary>
    public bool IsEmpty => Path == null && AtcType == null && UiName == null
        && Author == null && Descrip == null;

    static readonly Regex AtcNameRe = new(
        @"ATCCOM\.ATC[_ ]+NAME[_ ]+(.+?)\.0\.(?:text|txt)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Folder path down to the aircraft folder: a path through SimObjects is kept from the folder
    /// just above SimObjects; otherwise from its Aircraft folder; otherwise, when rooted, only its
    /// last component. A relative path without either folder is kept whole. A leading drive is
    /// dropped.
    /// </summary>
    public static string? CleanPath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var parts = raw.Trim().Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        // Rooted means a drive prefix or a leading slash or backslash.
        bool rooted = parts[0].EndsWith(':') || raw.TrimStart().StartsWith('/') || raw.TrimStart().StartsWith('\\');
        int from;
        var sim = Array.FindLastIndex(parts, p => p.Equals("SimObjects", StringComparison.OrdinalIgnoreCase));
        var ac = Array.FindLastIndex(parts, p => p.Equals("Aircraft", StringComparison.OrdinalIgnoreCase));
        // The last SimObjects wins. For example, "C:\X\pkg\SimObjects\Airplanes\A" gives
        // "pkg/SimObjects/Airplanes/A".
        if (sim >= 0) from = Math.Max(0, sim - 1);
        else if (ac >= 0) from = ac;
        else from = rooted ? parts.Length - 1 : 0;
        // "C:\SimObjects\A" keeps from index 0, so the drive is skipped here, giving
        // "SimObjects/A".
        if (from == 0 && parts[0].EndsWith(':')) from = 1;
        // A bare "C:" has nothing left after its drive, so it gives null.
        if (from >= parts.Length) return null;
        return Clip(string.Join('/', parts, from, parts.Length - from));
    }

    /// <summary>
    /// "TT:ATCCOM.ATC_NAME DHC6.0.text" → "DHC6": the SDK's prefix and the file's noise
    /// are removed, in the SDK's own spelling apart from the underscores a file name
    /// cannot carry as spaces. Anything that is not that format passes through trimmed.
    /// </summary>
    public static string? CleanAtcType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var v = raw.Trim();
        // The prefix is removed even when the rest does not match, so "TT:Twin" gives "Twin".
        if (v.StartsWith("TT:", StringComparison.OrdinalIgnoreCase)
            || v.StartsWith("$$:", StringComparison.OrdinalIgnoreCase))
            v = v[3..];
        var m = AtcNameRe.Match(v);
        // "TT:ATCCOM.ATC_NAME TWIN_OTTER.0.text" gives "TWIN OTTER".
        if (m.Success) v = m.Groups[1].Value.Replace('_', ' ');
        return Clip(v);
    }

    public static string? Clip(string? raw)
    {
        if (raw == null) return null;
        // Control characters become spaces so neighbouring words stay apart.
        var s = Regex.Replace(raw, @"[\p{C}]", " ");
        s = Regex.Replace(s, @"\s+", " ").Trim();
        if (s.Length == 0) return null;
        // The front 250 chars are kept, even if that cuts through a word.
        return s.Length <= MaxLen ? s : s[..MaxLen];
    }
}

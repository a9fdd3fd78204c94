using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValdaTec.Sim.Pmdg;


/// <summary>
/// Maps an aircraft title to a model. Titles with no match and blank titles give None.
/// </summary>
public static class PmdgAircraft
{

    // 737‑600/700/800/900, optional `er` suffix, followed by the config words.
    static readonly Regex Ng3Preset = new(
        @"^737-[6-9]00(?:er)?(?<rest>.*)$",
        RegexOptions.CultureInvariant);

    // Title variant words PMDG ships; the title passes when any of them
    // appears after the model id.
    static readonly HashSet<string> Ng3ConfigWords = new(StringComparer.Ordinal)
    {
        "pax", "bcf", "bdsf", "bbj", "bbj2", "bbj3", "bb2", "bw", "ssw", "sc", "tc", "hd",
    };

    // 777‑200ER/200LR/300ER/F; the boundary check rejects superset ids
    // (`-200ER` must not match `-200ERSF`).
    static readonly Regex B777Preset = new(
        @"^777(?:-(?:200er|200lr|300er)|f)(?![a-z0-9])",
        RegexOptions.CultureInvariant);

    public static PmdgModel Detect(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return PmdgModel.None;
        // The regexes and word set are lowercase and case-sensitive, so the title is lowercased
        // and trimmed before matching.
        var t = title.Trim().ToLowerInvariant();

        // A title naming the maker needs only the model number. 737 is tested first, so a title
        // holding both numbers reports Ng3.
        if (t.Contains("pmdg"))
        {
            if (t.Contains("737")) return PmdgModel.Ng3;
            if (t.Contains("777")) return PmdgModel.B777;
        }

        var m = Ng3Preset.Match(t);
        if (m.Success)
        {
            // Splitting on runs of other characters turns "737-800 bw pax" into words. Empty
            // pieces from a leading separator never match a config word.
            var words = Regex.Split(m.Groups["rest"].Value, "[^a-z0-9]+");
            if (words.Any(Ng3ConfigWords.Contains)) return PmdgModel.Ng3;
        }

        return B777Preset.IsMatch(t) ? PmdgModel.B777 : PmdgModel.None;
    }
}

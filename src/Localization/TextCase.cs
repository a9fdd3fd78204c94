namespace ValdaTec.Localization;

internal static class TextCase
{
    /// <summary>The text with its first letter upper-cased in the interface's culture.</summary>
    internal static string Cap(this string s) =>
        s.Length == 0 ? s : char.ToUpper(s[0], Loc.Culture) + s[1..];
}

using Avalonia;
using Avalonia.Styling;

namespace ValdaTec.Config;

/// <summary>
/// The theme setting: the ids kept in config.json ("system", "light", "dark") in the order of the
/// Settings picker (settings.themeSystem, settings.themeLight, settings.themeDark).
/// </summary>
public static class ThemeChoice
{
    private static readonly string[] Ids = ["system", "light", "dark"];

    /// <summary>A known id in lower case; anything else (empty, hand-edited) follows the system.</summary>
    public static string Normalize(string? id) =>
        id?.Trim().ToLowerInvariant() is { } v && Array.IndexOf(Ids, v) >= 0 ? v : Ids[0];

    public static int ToIndex(string? id) => Array.IndexOf(Ids, Normalize(id));

    public static string FromIndex(int index) => index >= 0 && index < Ids.Length ? Ids[index] : Ids[0];

    /// <summary>Sets the running application's theme variant; "system" lets the OS decide.</summary>
    public static void Apply(string? id)
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = Normalize(id) switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }
}

using System.Runtime.InteropServices;

namespace ValdaTec.Theme;

/// <summary>The system's reduced-motion setting: cards then fade instead of sliding and sweeping.</summary>
public static partial class Motion
{
    private const uint SpiGetClientAreaAnimation = 0x1042;

    /// <summary>
    /// True when Windows has "Show animations" turned off; false where the setting can't be read.
    /// Read on each use, so a change in the system settings takes effect with the next card.
    /// </summary>
    public static bool Reduced =>
        OperatingSystem.IsWindows()
        && SystemParametersInfo(SpiGetClientAreaAnimation, 0, out var animate, 0)
        && !animate;

    [LibraryImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SystemParametersInfo(uint action, uint param,
        [MarshalAs(UnmanagedType.Bool)] out bool value, uint winIni);
}

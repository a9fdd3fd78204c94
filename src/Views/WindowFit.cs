using System;
using Avalonia;

namespace ValdaTec.Views;

/// <summary>Clamps a window's desired size to its usable work area.</summary>
public static class WindowFit
{
    /// <summary>Client-height threshold for cozy density.</summary>
    public const double LowHeight = 760;

    /// <summary>
    /// A 759.5 client height is low; exactly 760 is not.
    /// </summary>
    public static bool IsLow(double clientHeight) => clientHeight < LowHeight;

    public static Size Fit(Size desired, Size min, Size workArea) =>
        new(Clamp(desired.Width, min.Width, workArea.Width),
            Clamp(desired.Height, min.Height, workArea.Height));

    /// <summary>
    /// The minimum wins over the area, so a 700 min in a 650.7 area gives 700; desired 900 in that
    /// area gives 650.
    /// </summary>
    private static double Clamp(double desired, double min, double area) =>
        Math.Max(min, Math.Min(desired, Math.Floor(area)));
}

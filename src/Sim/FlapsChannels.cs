using System;

namespace ValdaTec.Sim;

/// <summary>Unit fixes for flaps percent + handle index.</summary>
public static class FlapsChannels
{
    // ReSharper disable InconsistentNaming
    public const double FullAngleDeg = 40d;
    public const double MaxHandleIndex = 10d;
    // ReSharper restore InconsistentNaming

    public const double MaxAngleDeg = 60d;

    /// <param name="leftPercent">Reported flaps percent (0-100).</param>
    /// <param name="leftAngleDeg">Trailing edge angle in degrees.</param>
    /// <param name="handleIndex">Handle detent 0-10.</param>
    /// <param name="handlePositions">Number of handle positions; pass NaN if unknown.</param>
    public static double Percent(double leftPercent, double handleIndex, double leftAngleDeg, double handlePositions = double.NaN)
    {
        var lp = double.IsFinite(leftPercent) ? Math.Clamp(leftPercent, 0d, 100d) : 0d;
        // The sign is dropped. 20° gives 50%, 40–60° clamps to 100%, and beyond 60° gives 0.
        var absAngle = Math.Abs(leftAngleDeg);
        // Angle-derived fallback: only angles up to MaxAngleDeg are converted, relative to FullAngleDeg.
        var angleOnly = double.IsFinite(absAngle) && absAngle <= MaxAngleDeg
            ? Math.Clamp(absAngle / FullAngleDeg * 100d, 0d, 100d)
            : 0d;

        // A whole detent from 1 to 10 overrides percent and angle; detent 0 or a fractional value
        // falls through to them.
        if (IsStep(handleIndex) && handleIndex > 0)
        {
            // Example: detent 2 of 4 positions gives 50%. NaN or fewer positions than the detent
            // gives 100%.
            if (IsStep(handlePositions) && handlePositions >= handleIndex)
                return (handleIndex / handlePositions) * 100d;
            return 100d;
        }

        // No handle: the larger of reported percent and angle-derived fallback
        return Math.Max(lp, angleOnly);
    }

    private static bool IsStep(double v) =>
        double.IsFinite(v) && v is >= 0 and <= MaxHandleIndex && Math.Abs(v - Math.Round(v)) < 0.01;
}

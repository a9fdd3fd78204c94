namespace ValdaTec.Flight;

/// <summary>Auto PIREP submit configuration. Only a shutdown with a completed flight
/// auto-submits; the skip options stop the countdown when their condition holds.</summary>
public sealed record AutoSubmitSettings(
    bool Enabled,
    int DelaySeconds,
    bool SkipIfMoved,
    bool SkipIfDiverted,
    bool SkipIfRemarks,
    bool SkipIfFree)
{
    /// <summary>The countdown choices, ascending. Zero submits immediately.</summary>
    public static readonly int[] Delays = [0, 5, 10, 15, 20, 30];

    /// <summary>
    /// Must be one of Delays, since IndexOf falls back to this value's index and would return -1
    /// otherwise.
    /// </summary>
    public const int DefaultDelay = 30;

    /// <summary>The combo index for a stored delay; unknown values land on the default rather
    /// than index zero, which is a different choice.</summary>
    public static int IndexOf(int seconds)
    {
        var i = Array.IndexOf(Delays, seconds);
        return i < 0 ? Array.IndexOf(Delays, DefaultDelay) : i;
    }

    /// <summary>
    /// Out-of-range indexes clamp to the ends, so -1 gives 0 seconds and 99 gives 30.
    /// </summary>
    public static int SecondsAt(int index) => Delays[Math.Clamp(index, 0, Delays.Length - 1)];
}

namespace ValdaTec.Sim.Traffic;

/// <summary>Настройки трафика — радиус видимости и число бортов; рисуются
/// чипами в окне, пользователь сам выбирает, что потянуть.</summary>
/// <remarks>Один источник значений радиуса и числа бортов — и для цикла
/// трекера, и для опроса карты.</remarks>
public static class TrafficSettings
{
    public const int DefaultRadiusNm = 40;
    public const int DefaultMaxAircraft = 20;

    public static readonly int[] RadiusNm = [20, 40, 80];
    public static readonly int[] MaxAircraft = [10, 20, 40];

    /// <summary>
    /// Out-of-range indexes clamp to the ends, so -1 gives 20 nm and 7 gives 80 nm; a stale saved
    /// index never throws.
    /// </summary>
    public static int RadiusAt(int index) => RadiusNm[Math.Clamp(index, 0, RadiusNm.Length - 1)];
    public static int MaxAt(int index) => MaxAircraft[Math.Clamp(index, 0, MaxAircraft.Length - 1)];

    public static int RadiusIndexOf(int nm) => Nearest(RadiusNm, nm);
    public static int MaxIndexOf(int n) => Nearest(MaxAircraft, n);

    /// <summary>
    /// Returns the option closest to value; on a tie the earlier (smaller) option wins because the
    /// comparison is strict, e.g. 30 between 20 and 40 gives index 0.
    /// </summary>
    private static int Nearest(int[] options, int value)
    {
        var best = 0;
        for (var i = 1; i < options.Length; i++)
            if (Math.Abs(options[i] - value) < Math.Abs(options[best] - value)) best = i;
        return best;
    }
}

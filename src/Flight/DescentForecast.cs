using System;

namespace ValdaTec.Flight;

/// <summary>
/// Договорный прогноз снижения: мили на снижение до высоты поля назначения и доля крейсерского пути
/// в оставшемся расстоянии.
/// </summary>
public static class DescentForecast
{
    /// <summary>Договорный градиент снижения: 300 ft на морскую милю.</summary>
    public const double FtPerNm = 300.0;

    /// <summary>Доля КРЕЙСЕРСКОГО пути (0–1) в оставшихся милях: остальное — снижение до высоты поля назначения.</summary>
    public static double CruiseShare(double remainingNm, double altFt, double destElevFt)
    {
        if (!double.IsFinite(remainingNm) || !double.IsFinite(altFt) || !double.IsFinite(destElevFt)) return 0;
        // Example: 100 nm left at FL350 to a 500 ft field gives 115 nm of descent, so the share
        // clamps to 0, meaning already in descent.
        return remainingNm <= 0 ? 0 : Math.Clamp((remainingNm - DescentNm(altFt, destElevFt)) / remainingNm, 0, 1);
    }

    /// <summary>Договорное снижение в милях: (высота − высота поля) / <b>300.0 (ft)</b>, не меньше нуля.</summary>
    public static double DescentNm(double altFt, double destElevFt) =>
        Math.Max(0, altFt - destElevFt) / FtPerNm;
}

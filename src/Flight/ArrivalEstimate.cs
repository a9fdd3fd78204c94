using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>Оценка времени до прилёта: остаток пути по ортодромии (<see cref="Geo"/>) в морских милях,
/// длина пути <c>×1.03</c>, пересчёт по наземной скорости плюс добавка на заход.</summary>
public static class ArrivalEstimate
{
	/// <summary>Морских миль в километре (1 / 1.852).</summary>
	public const double NmPerKm = 0.539957;

	/// <summary>Ниже этой наземной скорости оценка не даётся.</summary>
	public const double MinGroundSpeedKt = 60;

	/// <summary>Поправка длины фактического пути к ортодромии.</summary>
	public const double PathStretch = 1.03;

	/// <summary>Добавка на заход: не более <see cref="TailMaxMinutes"/>, растёт с остатком пути
	/// по шкале <see cref="TailScaleNm"/>.</summary>
	public const double TailMaxMinutes = 12;
	public const double TailScaleNm = 25;

	/// <summary>Доля добавки пропорциональна наземной скорости относительно <see cref="TailRefSpeedKt"/>,
	/// но не меньше <see cref="TailMinShare"/> и не больше 1.</summary>
	public const double TailRefSpeedKt = 450;
	public const double TailMinShare = 0.3;

	/// <summary>
	/// Distance in kilometres is converted to nautical miles.
	/// </summary>
	public static double RemainingNm(double lat, double lon, double arrLat, double arrLon) =>
		Geo.DistanceKm(lat, lon, arrLat, arrLon) * NmPerKm;

	public static double? MinutesToArrival(double remainingNm, double groundSpeedKt, double referenceGsKt = 0)
	{
		if (double.IsNaN(remainingNm) || double.IsNaN(groundSpeedKt)) return null;
		if (groundSpeedKt < MinGroundSpeedKt) return null;
		// A negative remaining distance counts as arrived, so the tail is 0 and the result is 0.
		double nm = Math.Max(0, remainingNm);
		// The larger of the reference and current speed sets the share, so slowing on approach
		// does not shrink the tail.
		double share = Math.Clamp(Math.Max(referenceGsKt, groundSpeedKt) / TailRefSpeedKt, TailMinShare, 1);
		// Example at 450 kt and 100 nm: share 1, tail = 12·(1−e^−4) ≈ 11.8 min. Travel is
		// 100·1.03/450·60 ≈ 13.7 min, about 25.5 min in total.
		double tail = TailMaxMinutes * share * (1 - Math.Exp(-nm / TailScaleNm));
		return nm * PathStretch / groundSpeedKt * 60 + tail;
	}
}

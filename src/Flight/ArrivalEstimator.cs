namespace ValdaTec.Flight;

/// Экспоненциальное сглаживание наземной скорости перед пересчётом остатка во время прилёта
/// и гистерезис 45 с, чтобы показанное время не прыгало.
/// Выделяется из карты ради теста гистерезиса на реальном коде, без Avalonia-хоста.
public sealed class ArrivalEstimator
{
	public const double SmoothingSeconds = 120;
	public const double HysteresisSeconds = 45;

	double? _gs;
	DateTime _lastUtc;
	double _refGs;
	DateTime? _shown;

	public DateTime? Shown => _shown;

	public void Reset()
	{
		_gs = null;
		_refGs = 0;
		_shown = null;
	}

	/// <summary>
	/// On pause the shown time stays frozen. On the ground the speed and time are cleared, but
	/// _refGs is kept until Reset.
	/// </summary>
	public DateTime? Update(DateTime nowUtc, double remainingNm, double groundSpeedKt, bool onGround, bool paused = false)
	{
		if (paused) return _shown; // на паузе остаётся последнее показанное время
		if (onGround) { _gs = null; _shown = null; return null; }
		if (_gs is not double gs) _gs = groundSpeedKt;
		else
		{
			// A clock that steps backwards gives dt 0, which leaves the smoothed speed unchanged.
			double dt = Math.Max(0, (nowUtc - _lastUtc).TotalSeconds);
			// With dt = 10 s, alpha = 1−e^(−1/12) ≈ 0.08, so each sample moves the speed about 8 %
			// toward the new value.
			double alpha = 1 - Math.Exp(-dt / SmoothingSeconds);
			_gs = gs + alpha * (groundSpeedKt - gs);
		}
		_lastUtc = nowUtc;
		double smoothed = _gs.Value;
		// _refGs is the peak smoothed speed since Reset and feeds the tail share.
		if (smoothed > _refGs) _refGs = smoothed;
		if (ArrivalEstimate.MinutesToArrival(remainingNm, smoothed, _refGs) is not double eta)
			{ _shown = null; return null; }
		var candidate = nowUtc.AddMinutes(eta);
		// The raw candidate is compared against the rounded shown time. The shown time changes
		// only when the estimate moves by 45 s or more.
		if (_shown is DateTime shown && Math.Abs((candidate - shown).TotalSeconds) < ArrivalEstimator.HysteresisSeconds)
			return shown;
		_shown = RoundToMinute(candidate);
		return _shown;
	}

	// Округление до ближайшей минуты.
	static DateTime RoundToMinute(DateTime t)
	{
		var floor = new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute, t.Kind);
		// Half a minute rounds up: 12:34:30 becomes 12:35, 12:34:29 becomes 12:34.
		return t - floor >= TimeSpan.FromSeconds(30) ? floor.AddMinutes(1) : floor;
	}
}

namespace ValdaTec.Flight;

// Профиль высоты за полёт: не более MaxPoints точек, высота точки = средняя
// арифметическая всех записей, попавших в её шаг. Длина полёта заранее неизвестна,
// поэтому шаг стартует с 5 секунд и удваивается на переполнении — соседние точки сливаются.
public sealed class AltitudeProfile
{
	public const int MaxPoints = 240;
	private const double FirstStepSec = 5;

	private double _step = FirstStepSec;
	private List<(long Id, double Sum, int N)> _buckets = new();

	public double StepSec => _step;
	public int Count => _buckets.Count;

	/// <summary>
	/// Samples whose bucket is older than the last one are dropped. Samples in the last bucket are
	/// summed into it.
	/// </summary>
	public void Add(double tSec, double altFt)
	{
		if (!double.IsFinite(tSec) || !double.IsFinite(altFt)) return;
		// With a 5 s step, t = 12 gives bucket 2. A negative t floors to a negative id.
		long id = (long)Math.Floor(tSec / _step);
		if (_buckets.Count > 0)
		{
			var last = _buckets[^1];
			if (id < last.Id) return;
			if (id == last.Id) { _buckets[^1] = (id, last.Sum + altFt, last.N + 1); return; }
		}
		// Each added bucket can exceed MaxPoints by at most one, and one Coarsen roughly halves
		// the count.
		_buckets.Add((id, altFt, 1));
		while (_buckets.Count > MaxPoints) Coarsen();
	}

	// Восстановление после перезапуска. Пары { секунда от вылета, высота }.
	public void Seed(IReadOnlyList<double[]>? pairs)
	{
		_buckets.Clear();
		_step = FirstStepSec;
		if (pairs == null || pairs.Count == 0) return;
		double first = double.NaN, last = double.NaN;
		foreach (var p in pairs)
			if (p is { Length: >= 2 } && double.IsFinite(p[0]))
			{
				if (double.IsNaN(first)) first = p[0];
				last = p[0];
			}
		if (double.IsNaN(first)) return;
		while ((last - first) / _step > MaxPoints / 2) _step *= 2; // иначе Coarsen в цикле Add
		foreach (var p in pairs)
			if (p is { Length: >= 2 }) Add(p[0], p[1]);
	}

	public double[] Values
	{
		get
		{
			var v = new double[_buckets.Count];
			// N is at least 1 in every bucket, so the division is defined.
			for (int i = 0; i < v.Length; i++) v[i] = _buckets[i].Sum / _buckets[i].N;
			return v;
		}
	}

	// Новый id старого сдвигается вдвое — соседние бакеты схлопываются, средние не пересчитываются.
	private void Coarsen()
	{
		_step *= 2;
		var merged = new List<(long, double, int)>(_buckets.Count / 2 + 1);
		foreach (var (id, sum, n) in _buckets)
		{
			// Floor rather than truncation keeps negative ids paired correctly: -1 and -2 both map
			// to -1. Sums and counts are merged, so averages stay exact.
			long nid = (long)Math.Floor(id / 2.0);
			if (merged.Count > 0 && merged[^1].Item1 == nid)
				merged[^1] = (nid, merged[^1].Item2 + sum, merged[^1].Item3 + n);
			else
				merged.Add((nid, sum, n));
		}
		_buckets = merged;
	}
}

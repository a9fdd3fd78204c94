using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ValdaTec.Flight;

/// <summary>Watches which contact points reach the ground after SIM ON GROUND rises. For each point
/// it records the onset in seconds from the rise until <see cref="Expired"/>.
/// <see cref="Describe"/> returns the summary for the log.</summary>
sealed class ContactPointWatch
{
	/// <summary>Length of the watch window, in seconds.</summary>
	internal const double WatchSec = 10d;
	private readonly double _riseTm;      // tm of rise sample (sim)
	private readonly double _riseT;       // same — poll time
	private readonly int _alwaysMask;     // points on the ground through the whole airborne part
	private int _seenMask;                // points with onset already established (or always)
	/// <summary>
	/// Only contact points 0 to 19 are tracked; the masks use the same bit positions.
	/// </summary>
	private readonly double?[] _onset = new double?[20]; // seconds since rise, null = not established

	private ContactPointWatch(double riseTm, double riseT, int alwaysMask)
	{
		_riseTm = riseTm;
		_riseT = riseT;
		_alwaysMask = alwaysMask;
		_seenMask = alwaysMask;
	}

	/// <summary>Opens watch on rise ring.</summary>
	/// <param name="ring">buffer (sim-tm order), contains 'rise'.</param>
	/// <param name="rise">sample where SIM ON GROUND rises.</param>
	/// <param name="airborneSinceTm">Start of the airborne phase in sim time; ring samples
	/// before it are ignored.</param>
	/// <remarks>Points that stay on the ground through the whole airborne part before the rise
	/// are counted as "always" and get no onset. Returns null if the rise sample has no contact data.</remarks>
	public static ContactPointWatch? Open(IReadOnlyList<BurstSample> ring, BurstSample rise,
		double airborneSinceTm)
	{
		if (rise.Contacts == null) return null;
		var prevOn = new double?[20]; // sim tm of the last rise of each point, null = unknown
		int prevMask = -1;
		int always = 0;
		foreach (var s in ring)
		{
			if (ReferenceEquals(s, rise)) break; // only points before rise
			if (s.Tm < airborneSinceTm || s.Contacts == null) continue; // before the airborne phase / no contact data
			int mask = s.Contacts.OnGroundMask;
			// The first airborne sample only seeds the masks; there is no earlier state to
			// compare, so no rise is marked here.
			if (prevMask < 0) always = mask; // first sample of the airborne part
			else if (mask != prevMask) Mark(prevOn, mask, prevMask, s.Tm, ref always);
			prevMask = mask;
		}
		int riseMask = rise.Contacts.OnGroundMask;
		// no airborne sample with contact data before the rise → no "always" points
		if (prevMask < 0) always = 0;
		else Mark(prevOn, riseMask, prevMask, rise.Tm, ref always);

		// A point counts as "always" only if it never left the ground in the airborne part and is
		// still down at the rise; a point that fell and touched again gets an onset instead.
		var watch = new ContactPointWatch(rise.Tm, rise.T, always & riseMask);
		// points already on the ground at the rise get their onset relative to the rise
		for (int i = 0; i < 20; i++)
			if ((watch._alwaysMask >> i & 1) == 0 && (riseMask >> i & 1) != 0)
			{
				// For a point first touching at the rise sample, prevOn holds rise.Tm, so the
				// onset is 0. An earlier touch still held at the rise gives a negative value, e.g.
				// touch at tm 12.30 with rise at 12.45 gives -0.150.
				watch._onset[i] = (prevOn[i] ?? rise.Tm) - rise.Tm;
				watch._seenMask |= 1 << i;
			}

		return watch;
	}

	/// <summary>One step from prev to mask: a rise sets the onset, a fall clears it and
	/// removes the point from the "always on ground" mask.</summary>
	private static void Mark(double?[] onset, int mask, int prev, double tm, ref int always)
	{
		for (int i = 0; i < 20; i++)
		{
			int bit = 1 << i;
			if ((mask & bit) != 0 && (prev & bit) == 0) onset[i] = tm;
			else if ((mask & bit) == 0 && (prev & bit) != 0)
			{
				onset[i] = null;
				always &= ~bit;
			}
		}
	}

	/// <summary>Observed sample: the first touch of a specific point sets its onset.</summary>
	public void Observe(BurstSample s)
	{
		var c = s.Contacts;
		if (c == null) return;
		// Points already seen, including "always" ones, are skipped, so only the first touch of
		// each point after the rise is recorded and a bounce does not move it.
		int fresh = c.OnGroundMask & ~_seenMask;
		if (fresh == 0) return; // nothing new
		for (int i = 0; i < 20; i++)
			if ((fresh >> i & 1) != 0) _onset[i] = s.Tm - _riseTm;
		_seenMask |= fresh;
	}

	/// <summary>Window (sim or poll tm) over.</summary>
	public bool Expired(BurstSample s) =>
		s.Tm - _riseTm > WatchSec || s.T - _riseT > WatchSec;

	/// <summary>Summary line for the log: onset of each contact point in seconds from the rise,
	/// plus the points that were on the ground through the whole airborne part.</summary>
	public string Describe()
	{
		var line = new StringBuilder("контактные точки касания (с от подъёма SIM ON GROUND): ");
		var touched = Enumerable.Range(0, 20)
			.Where(i => _onset[i] != null)
			.OrderBy(i => _onset[i]!.Value)
			.ThenBy(i => i)
			.ToList();
		if (touched.Count == 0)
			line.Append($"ни одна не перешла на землю за {WatchSec:0} с");
		else
			line.Append(string.Join(" ", touched.Select(i =>
				$"{i}:{_onset[i]!.Value.ToString("+0.000;-0.000;+0.000", CultureInfo.InvariantCulture)}")));
		if (_alwaysMask != 0)
			line.Append("; на земле весь воздушный участок: ").Append(string.Join(",",
				Enumerable.Range(0, 20).Where(i => (_alwaysMask >> i & 1) != 0)));
		return line.ToString();
	}
}

using System;
using System.Collections.Generic;
using ValdaTec.Localization;

namespace ValdaTec.Overlay;

// Derivation and phrase lookup for the card — the touchdown verdict phrase
// and the timing scale. The phrase key comes from fpm, G and bounce excess;
// the scale is the same two numbers against three boundaries each.
//
// Phrase keys: "overlay.verdict.f{row}g{col}".
public static class LandingVerdict
{
	// fpm: 1 ≤200 · 2 ≤400 · 3 ≤600 · 4 ≤1000 · 5 beyond.
	public static int RowOf(int fpm)
	{
		// Sign is dropped; climbs and descents of the same size share a row.
		var f = Math.Abs(fpm);
		return f <= 200 ? 1 : f <= 400 ? 2 : f <= 600 ? 3 : f <= ExtremeFpm ? 4 : 5;
	}

	// G: 1 ≤1.12 · 2 ≤1.33 · 3 beyond.
	public static int? ColOf(double? g) => g switch
	{
		null       => null,
		<= 1.12    => 1,
		<= 1.33    => 2,
		_          => 3,
	};

	// Beyond this rate the landing is extreme.
	public const int ExtremeFpm = 1000;

	// Highest G that still counts as butter.
	public const double ButterG = 1.06;

	// Highest fpm that still counts as butter.
	public const int ButterFpm = 60;

	// Bounce excess above which a landing in rows 1–3 is called a bounce.
	public const int BounceExcessFpm = 100;

	public static string PhraseKey(int fpm, double? g, int bounceExcessFpm)
	{
		fpm = Math.Abs(fpm);
		// Extreme wins over every other rule, including bounce.
		if (fpm > ExtremeFpm || g is > ExtremeG) return "overlay.verdict.extreme";
		var f = RowOf(fpm);
		// Bounces only matter up to 600 fpm; rows 4 and 5 keep their own phrase.
		if (bounceExcessFpm > BounceExcessFpm && f < 4) return "overlay.verdict.bounce";
		// Butter needs both: a kind descent rate and a low G.
		if (fpm <= ButterFpm && g is <= ButterG) return "overlay.verdict.butter";
		// Missing G counts as column 1 only in the gentlest row, otherwise column 2; e.g. 350 fpm,
		// no G gives f2g2.
		var c = ColOf(g) ?? (f == 1 ? 1 : 2);
		return $"overlay.verdict.f{f}g{c}";
	}

	public static VerdictTone FpmTone(int fpm)
	{
		var f = Math.Abs(fpm);
		return f <= 200 ? VerdictTone.Success : f <= 600 ? VerdictTone.Neutral
		     : f <= ExtremeFpm ? VerdictTone.Warning : VerdictTone.Danger;
	}

	public static VerdictTone GTone(double g)
		=> g <= 1.12 ? VerdictTone.Success : g <= 1.33 ? VerdictTone.Neutral
		 : g <= ExtremeG ? VerdictTone.Warning : VerdictTone.Danger;

	// fpm reaches 1.0 at 1200 fpm.
	public static double FpmPos(int fpm) => Math.Clamp(Math.Abs(fpm) / 1200.0, 0, 1);

	// Beyond this G the landing is extreme.
	public const double ExtremeG = 1.55;

	// A smooth landing is G near 1.0, so the range starts there and reaches 1.0 at 1.6 G.
	public static double GPos(double g) => Math.Clamp((g - 1.0) / 0.6, 0, 1);

	// Cut positions along each axis, one per tone boundary below extreme.
	public static readonly double[] FpmBounds = [200 / 1200.0, 600 / 1200.0, ExtremeFpm / 1200.0];
	/// <summary>
	/// Same cuts as GTone over the 0.6 G range: 1.12 lands at 0.2 of the track.
	/// </summary>
	public static readonly double[] GBounds   = [0.12 / 0.6, 0.33 / 0.6, 0.55 / 0.6];

	/// (x, w) per segment along the track: one segment more than there are
	/// bounds, each followed by a gap. Whole pixels throughout.
	public static (double X, double W)[] Segments(double[] bounds)
	{
		// Edges 0 and ScaleWidth bracket the rounded cuts; three bounds make four segments.
		var cuts = new double[bounds.Length + 2];
		cuts[0] = 0;
		for (int i = 0; i < bounds.Length; i++)
			cuts[i + 1] = Math.Round(bounds[i] * ScaleWidth);
		cuts[^1] = ScaleWidth;
		var seg = new (double X, double W)[bounds.Length + 1];
		for (int i = 0; i < seg.Length; i++)
			seg[i] = (cuts[i], cuts[i + 1] - cuts[i] - ScaleGap);
		return seg;
	}

	public const double ScaleWidth = 140, ScaleGap = 2, MarkerWidth = 2;

	/// Marker left edge: centred on the position, kept inside the track.
	public static double MarkerX(double pos)
		=> Math.Clamp(Math.Round(pos * ScaleWidth - MarkerWidth / 2,
		                         MidpointRounding.AwayFromZero), 0, ScaleWidth - MarkerWidth);

	public static int Segment(VerdictTone tone) => (int)tone;

	// ---- phrase lookup with back-to-back dedupe -------------------------

	static readonly Random Rng = new();

	// Last variant drawn per key, so the same phrase never shows twice in a row.
	static readonly Dictionary<string, int> LastPick = [];

	public static string Phrase(string key)
	{
		var variants = Loc.Variants(key);
		// With no variants the key itself is shown.
		if (variants.Count == 0) return key;
		// Rng and LastPick are shared statics, so the lock covers both.
		lock (LastPick)
		{
			var n = Rng.Next(variants.Count);
			if (variants.Count > 1 && LastPick.TryGetValue(key, out var last) && n == last)
				n = (n + 1) % variants.Count;
			LastPick[key] = n;
			return variants[n];
		}
	}
}

/// Where the verdict lands. Ordered so its int value is the segment index.
public enum VerdictTone { Success, Neutral, Warning, Danger }

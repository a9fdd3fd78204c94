/*
 * Picks an aircraft profile from a simulator title or ICAO type and works out which raw variables
 * feed each cockpit feature and which limits apply. Features and thresholds are looked up along a
 * chain: the profile's own map, then its category, then the defaults, with the first map holding
 * the key winning. Resolve also swaps a feature that needs only L: variables for the default
 * source while the L: bridge is not ready. ReadVar then turns a variable name into a number from a
 * SimFrame, which the chosen source's Normalize turns into a yes/no.
 */
using ValdaTec.Sim;
using ValdaTec.Sim.Pmdg;

namespace ValdaTec.Flight;

public static class AircraftProfiles
{
	/// <summary>
	/// Wraps a single variable name and its normalizer into a FeatureSource, so Normalize receives
	/// a one-element array.
	/// </summary>
	private static FeatureSource Std(string var, Func<double[], bool?> norm) =>
		new() { Vars = new[] { var }, Normalize = norm };

	/// <summary>
	/// The 0.5 cut lets values read as doubles count as on from 1 and off from 0, even with small
	/// noise.
	/// </summary>
	private static bool On(double v) => v > 0.5;

	private static bool? CodeSet(double[] v)
	{
		// Math.Round uses banker's rounding, so 7000.4 gives 7000 and counts as set, while 1199.6
		// gives 1200 and does not.
		var code = (int)Math.Round(v[0]);
		return code != 0 && code != 1200;
	}

	/// <summary>
	/// The default profile matches any title and is the last link of every feature chain, so its
	/// entries also serve as the fallback used by Resolve.
	/// </summary>
	public static readonly AircraftProfile Default = new()
	{
		Id = "default",
		Category = AircraftCategories.Unknown,
		Match = _ => true,
		Features = new Dictionary<Feature, FeatureSource?>
		{
			[Feature.XpdrModeOn] = new() { Vars = new[] { "A:XPDR ON", "A:XPDR STATE" }, Normalize = v => On(v[0]) },
			[Feature.XpdrCode] = Std("A:XPDR CODE", CodeSet),
			[Feature.SpoilersArmed] = Std("A:SPOILERS ARMED", v => On(v[0])),
			[Feature.LandingLight] = Std("A:LIGHT LANDING", v => On(v[0])),
			[Feature.TaxiLight] = Std("A:LIGHT TAXI", v => On(v[0])),
			[Feature.StrobeLight] = Std("A:LIGHT STROBE", v => On(v[0])),
			[Feature.BeaconLight] = Std("A:LIGHT BEACON", v => On(v[0])),
			[Feature.NavLight] = Std("A:LIGHT NAV", v => On(v[0])),
		},
	};

	/// <summary>
	/// ResolveThresholds throws if any Threshold value is missing from this table, so a new enum
	/// member must get an entry here.
	/// </summary>
	public static readonly IReadOnlyDictionary<Threshold, double> DefaultThresholds =
		new Dictionary<Threshold, double>
		{
			[Threshold.PitchMaxDeg] = 25,
			[Threshold.PitchMinDeg] = -20,
			[Threshold.BankMaxDeg] = 35,
			[Threshold.GForceMax] = 2.5,
			[Threshold.GForceFlapsMax] = 2,
			[Threshold.TakeoffPitchMaxDeg] = 25,
			[Threshold.GearUpAgl] = 500,
			[Threshold.FlapsUpAgl] = 10000,
			[Threshold.TaxiSpeedMaxKt] = 30,
			[Threshold.AppSpeedGateFt] = 1000,
			[Threshold.AppSpeedMaxKt] = 180,
			[Threshold.AppConfigGateFt] = 1000,
			[Threshold.AppPitchMinDeg] = -15,
			[Threshold.AppPitchMaxDeg] = 25,
		};

	/// <summary>
	/// Select returns the first profile whose Match accepts the title, so list order decides ties
	/// between overlapping substrings.
	/// </summary>
	private static readonly AircraftProfile[] Profiles =
	{
		new()
		{
			// Match lambdas always receive the title already lowercased by Select, so they compare
			// lowercase text.
			Id = "fenix-a320",
			Category = AircraftCategories.Airliner,
			Match = t => t.Contains("fenix"),
			Features = new Dictionary<Feature, FeatureSource?>
			{
				[Feature.XpdrModeOn] = Std("L:S_XPDR_OPERATION", v => v[0] >= 0.5),
				[Feature.XpdrCode] = Std("L:N_FREQ_XPDR_SELECTED", CodeSet),
				[Feature.SpoilersArmed] = Std("L:A_FC_SPEEDBRAKE", v => v[0] < 0.5),
			},
		},
		new()
		{
			Id = "pmdg-737",
			Category = AircraftCategories.Airliner,
			Match = t => PmdgAircraft.Detect(t) == PmdgModel.Ng3,
		},
		new()
		{
			Id = "pmdg-777",
			Category = AircraftCategories.Airliner,
			Match = t => PmdgAircraft.Detect(t) == PmdgModel.B777,
		},
		new()
		{
			Id = "ini-a300",
			Category = AircraftCategories.Airliner,
			Match = t => t.Contains("a300"),
			Features = new Dictionary<Feature, FeatureSource?>
			{
				[Feature.XpdrModeOn] = Std("L:INI_tcas_mode_pedestal", v => v[0] >= 0.5),
				[Feature.SpoilersArmed] = new()
				{
					Vars = new[] { "A:SPOILERS ARMED", "L:INI_SPOILERS_ARMED" },
					Normalize = v => v.Any(On),
				},
			},
		},
		new()
		{
			Id = "ini-a350",
			Category = AircraftCategories.Airliner,
			Match = t => t.Contains("a350"),
			Features = new Dictionary<Feature, FeatureSource?>
			{
				[Feature.XpdrModeOn] = null,
				[Feature.SpoilersArmed] = new()
				{
					Vars = new[] { "A:SPOILERS ARMED", "L:INI_SPOILERS_ARMED" },
					Normalize = v => v.Any(On),
				},
			},
			DiagnosticLvars = new[] { "L:INI_tcas_mode_pedestal" },
		},
		new()
		{
			Id = "tfdi-md11",
			Category = AircraftCategories.Airliner,
			Match = t => t.Contains("md-11") || t.Contains("md11"),
			Features = new Dictionary<Feature, FeatureSource?>
			{
				[Feature.XpdrModeOn] = Std("L:md11_ped_xpndr_mode_kb", v => v[0] >= 0.5),
				[Feature.SpoilersArmed] = new()
				{
					Vars = new[] { "L:MD11_SPDBRK_HANDLE", "L:MD11_SPDBRK_RNG" },
					Normalize = v => Math.Abs(v[0] - 1) < 0.5 && v[1] < 1,
				},
			},
			DiagnosticLvars = new[] { "L:MD11_SPDBRK_LATCH", "L:MD11_FLAP_RNG" },
		},
		new()
		{
			Id = "ifly-737max",
			Category = AircraftCategories.Airliner,
			Match = t => t.Contains("ifly") || (t.StartsWith("boeing 737") && t.Contains("max")),
			Features = new Dictionary<Feature, FeatureSource?>
			{
				[Feature.SpoilersArmed] = null,
			},
		},
		new()
		{
			Id = "ms-atr",
			Category = AircraftCategories.Turboprop,
			Match = t => t.Contains("atr"),
			Features = new Dictionary<Feature, FeatureSource?>
			{
				[Feature.XpdrModeOn] = null,
			},
		},
		new()
		{
			Id = "skyward-c680",
			Category = AircraftCategories.BizJet,
			Match = t => t.Contains("c680") || t.Contains("sovereign"),
			Features = new Dictionary<Feature, FeatureSource?>
			{
				[Feature.LandingLight] = new()
				{
					Vars = new[] { "L:SW_SOV_LIGHTS_LANDING_1", "L:SW_SOV_LIGHTS_LANDING_2" },
					Normalize = v => v.Any(On),
				},
			},
			DiagnosticLvars = new[] { "L:SW_SOV_LIGHTS_TAXI", "L:SW_SOV_LIGHTS_STROBE" },
		},
		new()
		{
			Id = "maddog-x",
			Category = AircraftCategories.Airliner,
			Match = t => t.Contains("maddog"),
			Features = new Dictionary<Feature, FeatureSource?>
			{
				[Feature.XpdrModeOn] = null,
				[Feature.XpdrCode] = null,
				[Feature.SpoilersArmed] = null,
			},
		},
		new()
		{
			Id = "da42",
			Category = AircraftCategories.Ga,
			Match = t => t.Contains("da42"),
			Features = new Dictionary<Feature, FeatureSource?>
			{
				[Feature.BeaconLight] = null,
			},
		},
		new()
		{
			Id = "tbm850",
			Category = AircraftCategories.Turboprop,
			Match = t => t.Contains("tbm 850") || t.Contains("tbm850") || t.Contains("tbm-850"),
			Features = new Dictionary<Feature, FeatureSource?>
			{
				[Feature.BeaconLight] = null,
				[Feature.SpoilersArmed] = null,
			},
		},
	};

	public static AircraftProfile Match(string? title, string? icaoType = null)
		=> Select(Profiles, title, icaoType) ?? Default;

	// Сначала совпадение по названию, затем по ICAO-типу.
	internal static AircraftProfile? Select(IEnumerable<AircraftProfile> profiles, string? title, string? icaoType)
	{
		// Casting an existing collection avoids copying it, and the list lets the title and ICAO
		// passes each enumerate it without re-running the source.
		var all = profiles as IReadOnlyCollection<AircraftProfile> ?? profiles.ToList();
		if (!string.IsNullOrWhiteSpace(title))
		{
			string t = title.ToLowerInvariant();
			// For example, "Fenix A320 CFM" becomes "fenix a320 cfm" and matches the fenix-a320
			// profile.
			var byTitle = all.FirstOrDefault(p => p.Match(t));
			if (byTitle != null) return byTitle;
		}
		// The ICAO pass runs only when no title matched, including when the title is empty. For
		// example, " A-320 " normalizes to "a320".
		string code = NormalizeIcao(icaoType);
		// A profile with no MatchIcao gives null here, which is not true, so it is skipped.
		return code.Length == 0 ? null : all.FirstOrDefault(p => p.MatchIcao?.Invoke(code) == true);
	}

	internal static string NormalizeIcao(string? code)
		=> string.IsNullOrWhiteSpace(code)
			? ""
			: new string(code.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

	/// <summary>
	/// Lazy order matters: Resolve stops at the first map containing the key, so a profile entry
	/// hides the category and default entries.
	/// </summary>
	public static IEnumerable<IReadOnlyDictionary<Feature, FeatureSource?>> FeatureChain(AircraftProfile profile)
	{
		yield return profile.Features;
		yield return profile.Category.Features;
		yield return Default.Features;
	}

	public static IEnumerable<IReadOnlyDictionary<Threshold, double>> ThresholdChain(
		AircraftProfile profile, AircraftCategory? category = null)
	{
		yield return profile.Thresholds;
		// An explicit category replaces the profile's own category for this lookup, while the
		// profile's overrides still come first.
		yield return (category ?? profile.Category).Thresholds;
		yield return DefaultThresholds;
	}

	// Порог, не найденный ни по одной ступени цепочки, — ошибка: дефолт обязан закрывать все ключи.
	public static IReadOnlyDictionary<Threshold, double> ResolveThresholds(
		AircraftProfile profile, AircraftCategory? category = null)
	{
		var result = new Dictionary<Threshold, double>();
		// Every enum value is resolved, so the result always has one entry per Threshold. For
		// example, BankMaxDeg falls through to 35 unless the profile or category sets it.
		foreach (var key in Enum.GetValues<Threshold>())
		{
			bool found = false;
			foreach (var dict in ThresholdChain(profile, category))
				if (dict.TryGetValue(key, out double v)) { result[key] = v; found = true; break; }
			if (!found)
				throw new InvalidOperationException(
					$"порог {key} не объявлен ни у профиля {profile.Id}, ни у категории {(category ?? profile.Category).Id}, ни в дефолте — дефолт обязан быть полным");
		}
		return result;
	}

	// Правила резолва:
	//  1) свой Features трогает только свои ключи (по одному), остальное — по цепочке;
	//  2) дефолт = публичный фолбэк только для A:-переменных и только без моста.
	public static FeatureSource? Resolve(AircraftProfile profile, Feature ft, bool lvarBridgeReady)
	{
		FeatureSource? src = null;
		bool found = false;
		// TryGetValue also succeeds for a key explicitly set to null, and that stops the chain
		// there.
		foreach (var dict in FeatureChain(profile))
			if (dict.TryGetValue(ft, out src)) { found = true; break; }
		if (!found) return null;
		// For example, maddog-x maps XpdrModeOn to null, so the default A:XPDR ON source is never
		// used for it.
		if (src == null) return null;                                    // сознательный пробел
		if (lvarBridgeReady) return src;
		// A source with even one non-L: variable is kept, because ReadVar can still supply that
		// variable from the frame.
		if (!src.Vars.All(v => v.StartsWith("L:", StringComparison.Ordinal))) return src; // A: работают без моста
		// Without a default entry, the L: source is returned anyway, and its L: names read as null
		// until the bridge supplies them.
		if (!Default.Features.TryGetValue(ft, out var agnostic)) return src;
		// For example, fenix-a320's XpdrCode, read from an L: variable, is replaced by A:XPDR CODE
		// until the bridge is ready.
		return agnostic;
	}

	// Все L:-переменные профиля, включая диагностические.
	public static IReadOnlyList<string> LvarNames(AircraftProfile profile) =>
		profile.Features.Values.Where(s => s != null).SelectMany(s => s!.Vars)
			.Concat(profile.DiagnosticLvars)
			.Where(v => v.StartsWith("L:", StringComparison.Ordinal))
			.Distinct().ToList();

	// Чтение сырой переменной из SimFrame: A:-имена — штатные поля кадра, L:* — Lvars-словарь
	public static double? ReadVar(string name, SimFrame f) => name switch
	{
		"A:XPDR ON" => f.TransponderOn ? 1 : 0,
		"A:XPDR STATE" => f.XpdrState,
		"A:XPDR CODE" => f.XpdrCode,
		"A:SPOILERS ARMED" => f.SpoilersArmed ? 1 : 0,
		"A:LIGHT LANDING" => f.LandingLight ? 1 : 0,
		"A:LIGHT TAXI" => f.TaxiLight ? 1 : 0,
		"A:LIGHT STROBE" => f.StrobeLight ? 1 : 0,
		"A:LIGHT BEACON" => f.BeaconLight ? 1 : 0,
		"A:LIGHT NAV" => f.NavLight ? 1 : 0,
		_ => name.StartsWith("L:", StringComparison.Ordinal)
			? (f.Lvars != null && f.Lvars.TryGetValue(name, out var lv) ? lv : null)
			: null,
	};
}

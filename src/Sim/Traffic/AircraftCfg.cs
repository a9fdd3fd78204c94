using System.Text.RegularExpressions;

namespace ValdaTec.Sim.Traffic;

/// <summary>What an aircraft.cfg declares: its ICAO type, base container, liveries and category.</summary>
public sealed record AircraftCfgInfo(string? Type, string? BaseContainer, IReadOnlyList<CfgLivery> Liveries, string? Category = null);

/// <summary>One FLTSIM livery: its sim title, operator and own ICAO type, each null when unknown.</summary>
public sealed record CfgLivery(string Title, string? Airline, string? Model);

/// <summary>Reads the type, base container, category and liveries out of an aircraft.cfg.</summary>
public static class AircraftCfg
{
	static readonly Regex Section    = new(@"^\s*\[(?<n>[^\]]+)\]", RegexOptions.Compiled);
	static readonly Regex Pair       = new(@"^\s*(?<k>[A-Za-z0-9_.]+)\s*=\s*(?<v>.*)$", RegexOptions.Compiled);
	static readonly Regex IcaoType   = new(@"^[A-Z][A-Z0-9]{1,3}$", RegexOptions.Compiled);
	static readonly Regex IcaoAirline = new(@"^[A-Z]{3}[A-Z]?$", RegexOptions.Compiled);
	// A made-to-line code is three letters and at most two digits.
	static readonly Regex MtlCode    = new(@"^(?<c>[A-Z]{3})[0-9]{0,2}$", RegexOptions.Compiled);
	static readonly string[] AirlineKeys = ["icao_airline", "atc_parking_codes", "atc_airline_icao"];

	/// <summary>Section names are matched uppercased and keys lowercased; quoted values lose their quotes and any trailing comment.</summary>
	public static AircraftCfgInfo Parse(string text)
	{
		string? section = null, baseContainer = null, type = null, category = null;
		// Sorted by index, so liveries come out in FLTSIM.0, FLTSIM.1 order, not file order; a
		// repeated index merges into one entry, later keys winning.
		var fltsims = new SortedDictionary<int, Dictionary<string, string>>();
		foreach (var raw in text.Split('\n'))
		{
			string line = raw.TrimEnd('\r');
			var s = Section.Match(line);
			if (s.Success) { section = s.Groups["n"].Value.Trim().ToUpperInvariant(); continue; }
			var m = Pair.Match(line);
			// Pairs before the first section header are ignored.
			if (!m.Success || section is null) continue;
			string key = m.Groups["k"].Value.Trim().ToLowerInvariant(), value = Value(m.Groups["v"].Value);
			// Empty values are dropped, so a later empty key never clears an earlier one.
			if (value.Length == 0) continue;
			if (section == "GENERAL")
			{
				if (key == "icao_type_designator") type = value;
				else if (key == "category") category = value;
			}
			else if (section == "VARIATION" && key == "base_container") baseContainer = value;
			else if (section.StartsWith("FLTSIM.", StringComparison.Ordinal)
				&& int.TryParse(section.AsSpan(7), out int index))
			{
				if (!fltsims.TryGetValue(index, out var d)) fltsims[index] = d = new();
				d[key] = value;
			}
		}

		var liveries = new List<CfgLivery>();
		foreach (var d in fltsims.Values)
		{
			string title = d.GetValueOrDefault("title", "");
			// Untitled or stub entries are skipped entirely, so they never count as liveries.
			if (title.Length == 0 || title.Contains("STUB", StringComparison.OrdinalIgnoreCase)) continue;
			// A livery with no valid type of its own leaves its model null, but the cfg's general
			// type still guides the title lookup.
			string? model = CleanType(d.GetValueOrDefault("icao_type_designator"));
			// Once any airline key is present, only those keys are used, even if none holds a
			// valid code; the title is never consulted then.
			string? airline = AirlineKeys.Any(d.ContainsKey) ? Airline(d) : MtlAirline(d, title, model ?? CleanType(type));
			liveries.Add(new CfgLivery(title, airline, model));
		}
		return new AircraftCfgInfo(CleanType(type), baseContainer, liveries, category);
	}

	/// <summary>
	/// The airline from the first entry, taken key by key in order, that is a valid ICAO
	/// airline other than a ZZZ placeholder.
	/// </summary>
	static string? Airline(Dictionary<string, string> d)
	{
		foreach (var key in AirlineKeys)
		{
		if (!d.TryGetValue(key, out string? v)) continue;
		foreach (var tok in v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			string a = tok.Trim('"').ToUpperInvariant();
			// Four-letter entries keep only their first three letters, so "DALX" gives DAL.
			if (IcaoAirline.IsMatch(a) && !a.StartsWith("ZZZ", StringComparison.Ordinal)) return a[..3];
		}
	    }
		return null;
	}

	/// <summary>
	/// Without airline keys, the airline comes from the made-to-line code that follows the
	/// cfg's own type at the head of the title; failing that, from the code that ui_variation
	/// and texture both start with.
	/// </summary>
	static string? MtlAirline(Dictionary<string, string> d, string title, string? type)
	{
		// The letter check after the type keeps a title like "A320 Air" from reading "AIR" as a
		// code, while "A320DAL" gives DAL.
		if (type is not null && title.Length > type.Length
			&& title.StartsWith(type, StringComparison.OrdinalIgnoreCase) && char.IsLetter(title[type.Length])
			&& MtlPart(title[type.Length..]) is { } fromTitle)
			return fromTitle;
		// Both fields must yield the same code, so a ui_variation code that the texture name does
		// not repeat gives no airline.
		return MtlPart(d.GetValueOrDefault("ui_variation")) is { } v && v == MtlPart(d.GetValueOrDefault("texture")) ? v : null;
	}

	/// <summary>An ICAO airline from the head of a made-to-line code, when it is one.</summary>
	static string? MtlPart(string? v)
	{
		if (v is null) return null;
		var m = MtlCode.Match(v.Trim().ToUpperInvariant());
		return m.Success && m.Groups["c"].Value != "ZZZ" ? m.Groups["c"].Value : null;
	}

	internal static string? CleanType(string? v)
	{
		if (v is null) return null;
		// Values arrive unquoted through Value, so this trim matters only for direct callers.
		string t = v.Trim().Trim('"').ToUpperInvariant();
		return IcaoType.IsMatch(t) ? t : null;
	}

	/// <summary>The text of a value, stopping at any quotes, comment, or semicolon.</summary>
	internal static string Value(string v)
	{
		v = v.Trim();
		if (v.StartsWith('"'))
		{
			int close = v.IndexOf('"', 1);
			// An unclosed quote keeps the rest of the value.
			return close > 0 ? v[1..close].Trim() : v.Trim('"').Trim();
		}
		int end = v.Length;
		// The earlier of the two markers ends the value, e.g. "B738 ; x // y" gives "B738".
		foreach (string c in (string[])[";", "//"])
		{
			int i = v.IndexOf(c, StringComparison.Ordinal);
			if (i >= 0) end = Math.Min(end, i);
		}
		return v[..end].Trim();
	}
}

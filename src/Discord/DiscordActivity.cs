using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ValdaTec.Flight;
using ValdaTec.Localization;

namespace ValdaTec.Discord;

/// <summary>
/// What Discord should show.
/// The same snapshot must always produce the same activity (otherwise we
/// simply overwork the network for nothing).
/// </summary>
internal sealed record PresenceSnapshot(
    PresenceStage Stage,
    Phase Phase = Phase.Preflight,
    string? Departure = null,
    string? Arrival = null,
    string? Aircraft = null,
    double? AltitudeFt = null,
    DateTime? StartedUtc = null,
    DateTime? EtaUtc = null);

/// <summary>
/// A <see cref="PresenceSnapshot"/> -> the JSON body of the IPC <c>SET_ACTIVITY</c> command.
/// Some flavour text with humor, each pool <c>discord.say.*</c> picked
/// deterministically by the flight.
/// </summary>
internal static class DiscordActivity
{
    internal const string SiteUrl = "https://airvirtua.example/";

    /// <summary>null = no activity (withdraw); otherwise the ready JSON.</summary>
    public static string? Build(PresenceSnapshot s, bool hideRoute)
    {
        // Returning null tells the caller to withdraw any activity instead of sending an empty
        // one.
        if (s.Stage == PresenceStage.Hidden) return null;

        // With hideRoute set, both codes are dropped. The seed below still reads the real codes,
        // so hiding the route does not change which snippet is picked.
        string? dep = hideRoute ? null : Icao(s.Departure);
        string? arr = hideRoute ? null : Icao(s.Arrival);
        string? ac = Clean(s.Aircraft);
        // With only one valid code it is shown alone. With none, the route is empty and the switch
        // below falls back to aircraft or generic text.
        string route = dep is not null && arr is not null ? $"{dep} → {arr}"
                     : dep ?? arr ?? "";

        string details = route switch
        {
            { Length: > 0 } when ac != null => $"{route} · {ac}",
            { Length: > 0 } => route,
            _ when ac != null => ac,
            _ => Loc.T("discord.inFlight"),
        };

        // Flavour text stays fixed within a flight: the seed depends on the flight,
        // so repeated SET_ACTIVITY calls keep the same text.
        string seed = s.StartedUtc is { } st ? st.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                             : $"{Icao(s.Departure)}|{Icao(s.Arrival)}|{ac}";
        // Preparing and Arrived override the phase. Only the other stages read Phase and altitude.
        string state = s.Stage switch
        {
            PresenceStage.Preparing => Joke("prep", seed),
            PresenceStage.Arrived => ArrivedState(arr, seed),
            _ => PhaseState(s.Phase, s.AltitudeFt, arr, seed),
        };

        var (smallImage, smallText) = s.Stage switch
        {
            PresenceStage.Preparing => ("ground", Loc.T("discord.preparing")),
            PresenceStage.Arrived => ("ground", Loc.T("discord.arrived")),
            _ => (PhaseIcon(s.Phase), PhaseNames.Title(s.Phase)),
        };

        // Remaining-time counter only in climb and cruise: descent, approach,
        // roll-out etc. are short and a countdown there is noise.
        DateTime? eta = s.Stage == PresenceStage.InFlight
            && s.Phase is Phase.Climb or Phase.Cruise
            && s.EtaUtc is { } e && e > (s.StartedUtc ?? DateTime.MinValue)
            ? e : null;

        // Encoding: UTF-8 without BOM.
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("type", 0);                       // "Playing the game"
            w.WriteString("details", Fit(details));
            w.WriteString("state", Fit(state));
            // No timers are sent while preparing, so the elapsed clock starts with the flight.
            if (s.Stage != PresenceStage.Preparing && s.StartedUtc is { } start)
            {
                w.WriteStartObject("timestamps");
                w.WriteNumber("start", UnixMs(start));
                if (eta is { } end) w.WriteNumber("end", UnixMs(end));
                w.WriteEndObject();
            }
            w.WriteStartObject("assets");
            w.WriteString("large_image", "logo");           // key from rich presence assets
            w.WriteString("large_text", "Air Garrano");
            w.WriteString("small_image", smallImage);
            w.WriteString("small_text", Fit(smallText));
            w.WriteEndObject();
            w.WriteStartArray("buttons");
            w.WriteStartObject();
            w.WriteString("label", Loc.T("discord.button"));
            w.WriteString("url", SiteUrl);
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteEndObject();
        }
        // The writer is disposed before the buffer is read, which flushes its pending output.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Second line: current phase. Done shows the arrival text; other phases
    /// except cruise use their own pool. Cruise shows the phase title, the
    /// flight level when at least 1000 ft, and a cruise snippet.
    /// </summary>
    internal static string PhaseState(Phase p, double? altFt, string? arr, string seed)
    {
        if (p == Phase.Done) return ArrivedState(arr, seed);
        if (p != Phase.Cruise) return Joke(PhasePool(p), seed);

        string title = PhaseNames.Title(p);
        string say = Joke("cruise", seed);
        if (altFt is not { } alt || alt < 1000) return $"{title} · {say}";
        // Altitude is rounded to the nearest thousand feet, then shown as a flight level. For
        // example, 34,600 ft gives 35 × 10 = FL350, and 9,400 ft gives FL090 through the 000
        // format.
        int fl = (int)Math.Round(alt / 1000.0, MidpointRounding.AwayFromZero) * 10;
        return $"{title} FL{fl:000} · {say}";
    }

    /// <summary>Text for landing: pool "arrived" with the arrival code when known, otherwise "landed".</summary>
    private static string ArrivedState(string? arr, string seed) =>
        arr is null
            ? Joke("landed", seed)
            : Joke("arrived", seed, ("icao", (object)arr));

    /// <summary>Internal Phase → 'discord.say.*' key. Humorous text lives there, not here.</summary>
    internal static string PhasePool(Phase p) => p switch
    {
        Phase.TaxiOut => "taxiOut",
        Phase.Takeoff => "takeoff",
        Phase.InitialClimb or Phase.Climb => "climb",
        Phase.Cruise => "cruise",
        Phase.InitialApproach => "descent",
        Phase.Approach => "approach",
        Phase.Rollout => "rollout",
        Phase.GoAround => "goAround",
        Phase.TaxiIn => "taxiIn",
        Phase.Done => "arrived",
        _ => "prep",
    };

    /// <summary>
    /// Humorous text by <paramref name="pool"/> with optional variables.
    /// Selection by <paramref name="seed"/> (flight/moment): the snippet does not jump between refreshes.
    /// No text → key of the pool itself (string not empty).
    /// </summary>
    internal static string Joke(string pool, string seed,
                                params (string Key, object? Arg)[] vars)
    {
        string prefix = "discord.say." + pool;
        // When a pool has no variants, the key prefix itself is returned, so the text is never
        // empty and nothing divides by zero.
        int count = Loc.Variants(prefix).Count;
        if (count == 0) return prefix;
        // Mixing the pool name into the seed lets different pools pick independent variants for
        // the same flight. Variants are numbered from 1.
        int pick = (int)(StableHash(seed + "|" + pool) % (uint)count);
        return Loc.T($"{prefix}.{pick + 1}", vars);
    }

    /// <summary>FNV-1a + avalanche: short similar strings give close values without it.</summary>
    internal static uint StableHash(string s)
    {
        uint h = 2166136261;
        foreach (char c in s) { h ^= c; h *= 16777619; }
        // The shift-and-multiply finalizer spreads small input differences across all bits before
        // the modulo.
        h ^= h >> 16; h *= 0x85EBCA6B;
        h ^= h >> 13; h *= 0xC2B2AE35;
        h ^= h >> 16;
        return h;
    }

    /// <summary>Small image from uploaded assets.</summary>
    internal static string PhaseIcon(Phase p) => p switch
    {
        Phase.TaxiOut or Phase.TaxiIn => "taxi",
        Phase.Takeoff => "takeoff",
        Phase.InitialClimb or Phase.Climb or Phase.GoAround => "climb",
        Phase.Cruise => "cruise",
        Phase.InitialApproach => "descent",
        Phase.Approach or Phase.Rollout => "landing",
        _ => "ground",
    };

    private static long UnixMs(DateTime utc) =>
        new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    private static string? Icao(string? code)
    {
        string? c = code?.Trim().ToUpperInvariant();
        // Only 3–4 ASCII letters or digits are accepted. Anything else becomes null and is left
        // out of the route.
        return c is { Length: >= 3 and <= 4 } && c.All(char.IsAsciiLetterOrDigit) ? c : null;
    }

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Limits: Discord field 128 characters, at least 2.</summary>
    internal static string Fit(string s)
    {
        s = s.Trim();
        // 127 characters plus an ellipsis keeps the result at exactly 128.
        if (s.Length > 128) s = s[..127] + "…";
        // Texts shorter than 2 characters are padded with spaces; an empty string becomes two
        // spaces.
        return s.Length < 2 ? s.PadRight(2) : s;
    }
}

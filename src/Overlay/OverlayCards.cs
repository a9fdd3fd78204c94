using ValdaTec.Api;
using ValdaTec.Flight;
using ValdaTec.Localization;

namespace ValdaTec.Overlay;

/// <summary>
/// Builds the overlay's tile content from the results the tracker already computes
/// (<see cref="LandingVerdict"/>, <see cref="GateCall"/>, the score preview), then lays it out
/// as a readable headline, one tokenised stat row, an explanation and a plain-words verdict.
///
/// A pure view-model layer: nothing here touches the network or the sim, so it is
/// testable. No styling either; colours are the card's tone, laid out in the XAML.
/// </summary>
public static class OverlayCards
{
    /// <summary>
    /// U+2212 minus sign, not an ASCII hyphen; the card text uses it wherever a descent is shown.
    /// </summary>
    private const string Minus = "−";

    public static TouchdownCard Touchdown(LandingGroup g, Func<string, string>? phrase = null)
    {
        // The sign of Fpm is dropped here and re-added as a real minus, so a touchdown always
        // reads as a descent whichever sign the group carries.
        var fpm = Math.Abs(g.Fpm);
        // The phrase key weighs rate, load and bounce together; a null load factor is passed
        // through, not treated as zero.
        var key = LandingVerdict.PhraseKey(fpm, g.LoadFactor, g.BounceExcessFpm);

        // Load, its tone and its marker all fall back together when LoadFactor is null: no text,
        // Neutral tone, marker at 0.
        return new TouchdownCard(
            FpmText: Minus + fpm.ToString(System.Globalization.CultureInfo.InvariantCulture),
            FpmTone: LandingVerdict.FpmTone(fpm),
            FpmMarkerX: LandingVerdict.MarkerX(LandingVerdict.FpmPos(fpm)),
            GText: g.LoadFactor?.ToString("0.00", Loc.Numbers),
            GTone: g.LoadFactor is { } gv ? LandingVerdict.GTone(gv) : VerdictTone.Neutral,
            GMarkerX: g.LoadFactor is { } lf ? LandingVerdict.MarkerX(LandingVerdict.GPos(lf)) : 0,
            PhraseKey: key,
            Phrase: (phrase ?? LandingVerdict.Phrase)(key),
            Details: Details(g),
            TouchdownsText: g.Bounced ? Loc.T("overlay.touchdowns", ("count", g.Touchdowns)) : null,
            LandingT: g.T);
    }

    /// <summary>Airspeed, pitch and bank at touchdown, middot-separated.</summary>
    private static string Details(LandingGroup g)
    {
        // Each reading is optional; a missing one is left out, so the result can be empty when
        // none are known.
        var bits = new List<string>(3);
        if (g.IasKt is { } ias)
            bits.Add(Loc.T("overlay.ias", ("ias", ias.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        if (g.PitchDeg is { } pitch)
            bits.Add(Loc.T("overlay.pitch", ("pitch", Signed1(pitch))));
        if (g.BankDeg is { } bank)
            bits.Add(Loc.T("overlay.bank", ("bank", Math.Abs(bank).ToString("0.0", Loc.Numbers))));
        // Example: IAS 132, pitch 4.8 and bank 0.4 give three bits joined by a middot.
        return string.Join(" · ", bits);
    }

    /// <summary>One decimal with a real minus sign, not a hyphen.</summary>
    private static string Signed1(double v)
    {
        // Formatting the magnitude first lets a value like -0.04 that rounds to 0.0 be caught
        // before a sign is added.
        var mag = Math.Abs(v).ToString("0.0", Loc.Numbers);
        // Comparing against zero formatted the same way avoids a "−0.0"; 0.0 is formatted through
        // Loc.Numbers so the decimal separator matches.
        return v < 0 && mag != 0.0.ToString("0.0", Loc.Numbers) ? Minus + mag : mag;
    }

    /// <summary>
    /// Three outcomes: stabilised reads as Success, unstable on the final call as Warning, unstable
    /// before it as Danger, and that last one lists fixes instead of readings.
    /// </summary>
    public static GateCard Gate(GateCall c)
    {
        // The readings belong to the same call as the misses, so every miss can quote its own
        // figure.
        var r = c.Readings;
        // Shared gate-height argument for every string in this card, formatted invariantly like
        // the other figures.
        var gateFt = ("ft", c.GateFt.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // Below the gate and still shaky is the loud case: the fixes, as one card.
        if (!c.Stabilized && !c.Final)
        {
            // One fix per line, in the order the misses were reported; with no misses the action
            // is empty.
            return new GateCard(
                Tone: VerdictTone.Danger,
                Stabilized: false,
                Title: Loc.T("overlay.gate.unstable"),
                Decision: string.Join("\n", c.Misses.Select(m => Fix(m, r))),
                Details: Loc.T("overlay.gate.fixBy", gateFt, ("vmc", StabilizedGate.VmcGateFt.ToString(System.Globalization.CultureInfo.InvariantCulture))),
                Seq: c.Seq);
        }

        // Stabilized, or final approach. The action is the number that matters.
        var action = c.Stabilized
            ? Loc.T("overlay.gate.continue", gateFt)
            : Loc.T("overlay.gate.goAround", gateFt);

        // Stabilised shows up to three items (sink, bank, configuration); unstable shows one per
        // miss.
        var bits = new List<string>(5);
        if (c.Stabilized)
        {
            if (r.SinkFpm is { } fpm) bits.Add(Loc.T("overlay.gate.fpm", ("fpm", Fpm(fpm))));
            if (r.BankDeg is { } bank) bits.Add(Loc.T("overlay.bank", ("bank", Math.Round(bank).ToString(System.Globalization.CultureInfo.InvariantCulture))));
            // A fixed-gear aircraft has no gear to lower, so it takes a wording without the gear.
            var cfg = Loc.T(r.GearFixed ? "overlay.gate.configFixed" : "overlay.gate.config",
                ("flaps", Math.Round(r.FlapsPercent).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Only a definite true adds the spoilers note; false and unknown both leave it out.
            if (r.SpoilersArmed == true) cfg += ", " + Loc.T("overlay.gate.spoilers");
            bits.Add(cfg);
        }
        else
        {
            // Any miss not matched below is shown as bank, so a new GateMiss kind would silently
            // read as a bank figure.
            foreach (var m in c.Misses)
                bits.Add(m switch
                {
                    GateMiss.SinkRate => Loc.T("overlay.gate.sink", ("fpm", Fpm(r.SinkFpm ?? 0))),
                    GateMiss.Gear => Loc.T("overlay.gate.gearUp"),
                    GateMiss.Flaps => Loc.T("overlay.gate.flapsUp"),
                    GateMiss.Spoilers => Loc.T("overlay.gate.spoilersOff"),
                    _ => Loc.T("overlay.bank", ("bank", Math.Round(r.BankDeg ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture))),
                });
        }

        return new GateCard(
            Tone: c.Stabilized ? VerdictTone.Success : c.Final ? VerdictTone.Warning : VerdictTone.Danger,
            Stabilized: c.Stabilized,
            Title: Loc.T(c.Stabilized ? "overlay.gate.stable" : "overlay.gate.unstable"),
            Decision: action,
            Details: string.Join(" · ", bits),
            Seq: c.Seq);
    }

    /// <summary>One miss shown as its fix, not the analyser's reading.</summary>
    private static string Fix(GateMiss m, GateReadings r) => m switch
    {
        GateMiss.Gear => Loc.T("overlay.gate.fix.gear"),
        GateMiss.Flaps => Loc.T("overlay.gate.fix.flaps"),
        GateMiss.Spoilers => Loc.T("overlay.gate.fix.spoilers"),
        GateMiss.SinkRate => Loc.T("overlay.gate.fix.sink",
            ("fpm", Fpm(r.SinkFpm ?? 0)),
            ("limit", Fpm(-(r.SinkLimitFpm ?? StabilizedGate.SinkMaxFpm)))),
        _ => Loc.T("overlay.gate.fix.bank",
            ("bank", Math.Round(r.BankDeg ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("max", StabilizedGate.BankMaxDeg.ToString(System.Globalization.CultureInfo.InvariantCulture))),
    };

    /// <summary>A vertical speed as a whole figure, with a real minus sign for a descent.</summary>
    private static string Fpm(double vs)
    {
        // Nearest 10: nobody holds a vertical speed to the foot.
        var mag = (int)(Math.Round(Math.Abs(vs) / 10) * 10);
        // Example: -1416 becomes −1420, and -4 rounds to 0 and shows without a sign.
        return (vs < 0 && mag != 0 ? Minus : "") + mag.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The tone for a PIREP grade letter; anything unrecognised is neutral.</summary>
    public static VerdictTone GradeTone(string? grade) => grade?.Trim().ToUpperInvariant() switch
    {
        "A" or "B" => VerdictTone.Success,
        "C" or "D" => VerdictTone.Warning,
        "F" => VerdictTone.Danger,
        _ => VerdictTone.Neutral,
    };

    /// <summary>
    /// The score preview becomes a grade, a score and a middot-separated fact line.
    /// </summary>
    public static SummaryCard Summary(PreviewDto p)
    {
        var facts = new List<string>(3)
        {
            Loc.T("overlay.summary.xp", ("xp", p.XpAwarded)),
            p.ViolationsCount > 0
                ? Loc.T("overlay.summary.violations", ("count", p.ViolationsCount))
                : Loc.T("overlay.summary.noViolations"),
        };
        // A landing rate of zero is read as no landing recorded, so that fact is left out;
        // otherwise it is shown as a descent whatever its sign.
        if (p.LandingRateFpm != 0) facts.Add(Loc.T("overlay.summary.landing", ("fpm", Minus + Math.Abs(p.LandingRateFpm).ToString(System.Globalization.CultureInfo.InvariantCulture))));

        // A blank grade shows a dash but still gets GradeTone's Neutral.
        return new SummaryCard(
            Grade: string.IsNullOrWhiteSpace(p.Grade) ? "—" : p.Grade!.Trim().ToUpperInvariant(),
            GradeTone: GradeTone(p.Grade),
            Score: p.ScoreTotal.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Details: string.Join(" · ", facts));
    }

    /// <summary>
    /// Shared by both sample pickers; Random is not thread-safe, so these are meant for calls from
    /// one thread.
    /// </summary>
    private static readonly Random Rng = new();
    private static int _lastSample = -1;

    /// <summary>Next scenario for Preview, never the same twice in a row.</summary>
    public static LandingGroup NextSample()
    {
        var i = Rng.Next(Samples.Count);
        // Stepping to the next index keeps the pick in range and different from the last one
        // whenever there are at least two samples.
        if (i == _lastSample) i = (i + 1) % Samples.Count;   // the same card twice reads as a bug
        _lastSample = i;
        return Samples[i];
    }
    /// <summary>
    /// Tracked apart from the touchdown samples, so each kind avoids its own last pick.
    /// </summary>
    private static int _lastGate = -1;

    /// <summary>Next gate scenario for Preview. <see cref="NextSample"/>, but for gate calls.</summary>
    public static GateCall NextGateSample()
    {
        var i = Rng.Next(GateSamples.Count);
        if (i == _lastGate) i = (i + 1) % GateSamples.Count;   // the same call twice reads as a stuck recorder
        _lastGate = i;
        return GateSamples[i];
    }

    /// <summary>
    /// The gate calls an approach can produce, at the 1000 ft and 500 ft gates, for Preview.
    /// </summary>
    public static readonly IReadOnlyList<GateCall> GateSamples =
    [
        // Stabilized: "safe to go below" is green, and it has to be.
        new(Seq: 0, GateFt: 1000, Misses: [],
            new GateReadings(SinkFpm: -740, BankDeg: 1.2, GearDown: true, GearFixed: false,
                FlapsPercent: 60, SpoilersArmed: true, SinkLimitFpm: null)),

        // Unstable below the gate: the one state that must never read as OK.
        new(Seq: 0, GateFt: 1000, Misses: [GateMiss.Gear, GateMiss.SinkRate],
            new GateReadings(SinkFpm: -1420, BankDeg: 2, GearDown: false, GearFixed: false,
                FlapsPercent: 40, SpoilersArmed: true, SinkLimitFpm: 1000)),

        // At the lower gate and not fixed yet.
        new(Seq: 0, GateFt: 500, Misses: [GateMiss.SinkRate],
            new GateReadings(SinkFpm: -1380, BankDeg: 1.5, GearDown: true, GearFixed: false,
                FlapsPercent: 100, SpoilersArmed: true, SinkLimitFpm: 1000)),

        // At the lower gate and stable: green.
        new(Seq: 0, GateFt: 500, Misses: [],
            new GateReadings(SinkFpm: -780, BankDeg: 2.2, GearDown: true, GearFixed: false,
                FlapsPercent: 100, SpoilersArmed: true, SinkLimitFpm: null)),
    ];

    /// <summary>Plausible touchdown samples, gentle and firm, for Preview.</summary>
    public static readonly IReadOnlyList<LandingGroup> Samples =
    [
        new(1, 48, 1.03, 1, IasKt: 132, PitchDeg: 4.8, BankDeg: 0.4),
        new(1, 176, 1.09, 1, IasKt: 141, PitchDeg: 3.6, BankDeg: 1.2),
        new(1, 142, 1.41, 1, IasKt: 138, PitchDeg: 2.1, BankDeg: 0.9),
        new(1, 312, 1.18, 1, IasKt: 139, PitchDeg: 3.2, BankDeg: 0.7),
        new(1, 520, 1.10, 1, IasKt: 146, PitchDeg: 2.4, BankDeg: 2.1),
        new(1, 560, 1.42, 1, IasKt: 149, PitchDeg: 1.9, BankDeg: 2.6),
        new(1, 690, 1.29, 1, IasKt: 151, PitchDeg: 1.8, BankDeg: 3.4),
        new(1, 1340, 1.81, 1, IasKt: 168, PitchDeg: -1.2, BankDeg: 7.5),
        new(1, 236, 1.11, 2, IasKt: 135, PitchDeg: 5.9, BankDeg: 0.8, BounceExcessFpm: 180),
        new(1, 164, null, 1, IasKt: 140, PitchDeg: 3.3, BankDeg: 1.0),
    ];
}

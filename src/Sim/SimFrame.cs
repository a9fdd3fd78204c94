using System.Collections.Generic;

namespace ValdaTec.Sim;

/// <summary>One sample read from a simulator.</summary>
public sealed class SimFrame
{
    /// <summary>True when every core number of the sample is finite.</summary>
    public bool HasFiniteCore() =>
        double.IsFinite(Lat) && double.IsFinite(Lon) && double.IsFinite(AltitudeMslFt) && double.IsFinite(AltitudeAglFt)
        && double.IsFinite(GroundSpeedKt) && double.IsFinite(IasKt) && double.IsFinite(VerticalSpeedFpm)
        && double.IsFinite(HeadingDeg) && double.IsFinite(PitchDeg) && double.IsFinite(BankDeg)
        && double.IsFinite(GForce) && double.IsFinite(FuelKg);

    /// <summary>The recorder's note on sim frames dropped for non-finite core numbers.</summary>
    internal static string? NonFiniteNote(long dropped) => dropped == 0 ? null :
        $"кадров сима с NaN или бесконечностью в основных числах отброшено: {dropped} — их не было ни в треке, ни в правилах";

    public SopSignals SopSignals { get; init; }
    public int SopLightMaskKnownBits { get; init; }

    public double Lat { get; init; }
    public double Lon { get; init; }
    public double AltitudeMslFt { get; init; }
    public double AltitudeAglFt { get; init; }
    public bool OnGround { get; init; }

    public double? WindFromDeg { get; init; }
    public double? WindSpeedKt { get; init; }
    public double? WindAgeSec { get; init; }

    public double? AltitudeIndicatedFt { get; init; }
    public double? AltimeterSettingInHg { get; init; }

    // The indicated altitude when the sim publishes one, else the MSL altitude.
    public double AltitudeBaroFt => AltitudeIndicatedFt ?? AltitudeMslFt;

    public double FuelKg { get; init; }

    /// <summary>Aircraft total weight and empty weight, kg like FuelKg. Null = not published.</summary>
    public double? TotalWeightKg { get; init; }
    public double? EmptyWeightKg { get; init; }

    public double? PayloadKg { get; init; }

    /// <summary>Pounds to kg; null for non-finite, non-positive or implausibly large values.</summary>
    public static double? WeightKgFromLbs(double lbs) =>
        double.IsFinite(lbs) && lbs > 0 && lbs < 2e6
            ? lbs * 0.45359237 : null;
    public double IasKt { get; init; }
    public double? Mach { get; init; }
    public double GroundSpeedKt { get; init; }
    /// <summary>
    /// Negative while descending, as in the demo's approach at -700.
    /// </summary>
    public double VerticalSpeedFpm { get; init; }
    public double HeadingDeg { get; init; }
    public double PitchDeg { get; init; }
    public double BankDeg { get; init; }

    public double? BankSignedDeg { get; init; }

    public double? HeadingTrueDeg { get; init; }
    public double GForce { get; init; }
    public bool GearDown { get; init; }

    public double FlapsPercent { get; init; }
    public bool SpoilersArmed { get; init; }

    /// <summary>Spoilers extension 0..100.</summary>
    public double SpoilersPercent { get; init; }

    // ── light switch bits ────────────────────────
    public bool NavLight { get; init; }       // positions
    public bool BeaconLight { get; init; }
    public bool TaxiLight { get; init; }
    public bool LandingLight { get; init; }
    public bool StrobeLight { get; init; }    // anticollision/strobe

    // ── transponder ────────
    public bool TransponderOn { get; init; }
    /// <summary>The sim's own transponder power state.</summary>
    public int XpdrState { get; init; }

    public XpdrModeKind? XpdrMode { get; init; }
    public int XpdrCode { get; init; }   // squawk

    public int LightMask { get; init; }

    public bool ApMaster { get; init; }
    public bool ParkingBrake { get; init; }
    public bool Overspeed { get; init; }
    public bool Stall { get; init; }
    public bool EngineRunning { get; init; }

    /// <summary>
    /// These are plain fields rather than init-only properties, so Held can change them on a clone
    /// after construction.
    /// </summary>
    private bool _paused;
    private bool _slew;
    /// <summary>The sim timeflow is stopped.</summary>
    public bool Paused { get => _paused; init => _paused = value; }

    /// <summary>The aircraft is being moved in slew mode.</summary>
    public bool Slew { get => _slew; init => _slew = value; }

    /// <summary>A copy of this frame marked as paused, with the given slew state.</summary>
    public SimFrame Held(bool slew)
    {
        // MemberwiseClone is shallow, so Lvars and AircraftIdent are shared with the original
        // frame.
        var held = (SimFrame)MemberwiseClone();
        held._paused = true;
        held._slew = slew;
        return held;
    }

    /// <summary>Cockpit variables keyed by their bare name.</summary>
    public IReadOnlyDictionary<string, double>? Lvars { get; init; }

    public bool? LvarBridgeReady { get; init; }

    /// <summary>
    /// A null code or a null rotor reading never matches. Any one positive rotor reading, engine
    /// type 3, or skids is enough.
    /// </summary>
    public bool IsRotorcraft => EngineTypeCode is 3 || RotorRpmPct > 0 || RotorRpm > 0 || IsGearSkids == true;
    public int? SimVersionBuild { get; init; }

    public bool? ExperimentalFlightModel { get; init; }
    /// <summary>Vertical speed (ft/min) at the moment touchdown is detected.</summary>
    public double TouchdownFpm { get; init; }
    /// <summary>Attitude at that same instant.</summary>
    public double TouchdownPitchDeg { get; init; }
    public double TouchdownBankDeg { get; init; }

    /// <summary>
    /// Only indices 1 to 4 map to an engine. Any other index gives false, whatever EngineCount
    /// says.
    /// </summary>
    public bool EngineAt(int i) => i switch { 1 => Engine1Running, 2 => Engine2Running, 3 => Engine3Running, 4 => Engine4Running, _ => false };
    public int EngineCount { get; init; }

    public bool Engine1Running { get; init; }
    public bool Engine2Running { get; init; }
    public bool Engine3Running { get; init; }
    public bool Engine4Running { get; init; }
    public int? EngineTypeCode { get; init; }             // the reader's engine type value — null unknown
    public bool? IsGearSkids { get; init; }
    public bool? GearRetractable { get; init; }
    public double? RotorRpmPct { get; init; }             // main rotor RPM %
    public double? RotorRpm { get; init; }                // main rotor RPM
    public double? RotorTorquePct { get; init; }          // main-rotor torque %
    public double? CollectivePct { get; init; }           // main-rotor collective %
    public double? RotorBrakePct { get; init; }           // main-rotor brake %

    // ── aircraft ──────────────────────────────────────────────────────
    public string AircraftTitle { get; init; }
    public string AircraftIcaoType { get; init; }
    public SimAircraftIdent? AircraftIdent { get; init; }
    public double? SimFps { get; init; }
    /// <summary>
    /// Defaults to 1 when the reader sets no rate.
    /// </summary>
    public double SimRate { get; init; } = 1;
}

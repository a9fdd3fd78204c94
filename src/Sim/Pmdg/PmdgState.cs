/*
 * Maps PMDG SDK data blocks for two airframes into one shared cockpit-state record. IsWritten
 * tells a filled block from a zero-filled one, and FromNg3 and FromB777 turn switch and
 * annunciator fields into nullable flags.
 */
using System.Linq;
using PmdgNg3 = ValdaTec.Sim.Pmdg.PMDG_NG3_Data;
using PmdgB777 = ValdaTec.Sim.Pmdg.PMDG_777X_Data;

namespace ValdaTec.Sim.Pmdg;





/// <summary>
/// Null marks a state the source airframe does not report, such as NavLight from FromB777.
/// </summary>
public readonly record struct PmdgState(
    bool? XpdrOn,
    bool? SpoilersArmed,
    bool? LandingLight,
    bool? TaxiLight,
    bool? StrobeLight,
    bool? BeaconLight,
    bool? NavLight,
    bool? ApMaster);

public static class PmdgFeatures
{
    /// <summary>
    /// The 777 speedbrake lever value read as armed; any other value maps SpoilersArmed to false.
    /// </summary>
    const int B777SpeedbrakeArmed = 25;

    /// <summary>
    /// A null array or an index past its end yields false instead of throwing.
    /// </summary>
    static bool At(bool[]? a, int i) => a is not null && i < a.Length && a[i];
    static bool Any(bool[]? a) => a is not null && a.Any(x => x);

    // The SDK zero-fills the struct until the flight loop writes it, so every
    // field reads false. Logging that as 'all lights off' would be a lie.
    public static bool IsWritten(in PmdgNg3 d) =>
        d.AircraftModel != 0 || d.MCP_Altitude != 0 || d.MCP_Heading != 0 || d.MCP_IASMach != 0f;

    public static bool IsWritten(in PmdgB777 d) =>
        d.AircraftModel != 0 || d.MCP_Altitude != 0 || d.MCP_Heading != 0 || d.MCP_IASMach != 0f;

    /// <summary>
    /// Position switch 2 sets both strobe and nav; 0 gives nav on and strobe off; 1 clears both.
    /// </summary>
    public static PmdgState FromNg3(in PmdgNg3 d) => new(
        XpdrOn:        d.XPDR_ModeSel >= 2,
        SpoilersArmed: d.MAIN_annunSPEEDBRAKE_ARMED,
        LandingLight:  HasLanding(d.LTS_LandingLtRetractableSw, d.LTS_LandingLtFixedSw),
        TaxiLight:     d.LTS_TaxiSw || Any(d.LTS_RunwayTurnoffSw),
        StrobeLight:   d.LTS_PositionSw == 2,
        BeaconLight:   d.LTS_AntiCollisionSw,
        NavLight:      d.LTS_PositionSw != 1,
        ApMaster:      d.MCP_annunCMD_A || d.MCP_annunCMD_B);

    public static PmdgState FromB777(in PmdgB777 d) => new(
        XpdrOn:        d.XPDR_ModeSel >= 2,
        SpoilersArmed: d.FCTL_Speedbrake_Lever == B777SpeedbrakeArmed,
        LandingLight:  Any(d.LTS_LandingLights_Sw_ON),
        TaxiLight:     d.LTS_Taxi_Sw_ON,
        StrobeLight:   d.LTS_Strobe_Sw_ON,
        BeaconLight:   d.LTS_Beacon_Sw_ON,
        NavLight:      null,   // folded into the position lights on this airframe
        ApMaster:      At(d.MCP_annunAP, 0) || At(d.MCP_annunAP, 1));

    /// <summary>
    /// For example, retractable {1, 2} gives true because one switch reads 2.
    /// </summary>
    static bool HasLanding(byte[]? retractable, bool[]? fixedLts) =>
        (retractable is not null && retractable.Any(v => v == 2)) || Any(fixedLts);
}

namespace ValdaTec.Sim.Traffic;

/// <summary>停机位种类。</summary>
public enum ParkingKind
{
    /// <summary>客机登机桥位。</summary>
    Gate,
    /// <summary>露天停机位。</summary>
    Ramp,
    /// <summary>货运站坪(CARGO)。</summary>
    Cargo,
    /// <summary>通航停机位(GA RAMP)。</summary>
    GaRamp,
}

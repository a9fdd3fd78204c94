using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>
/// One tracked sample of the in-progress landing: the flight data
/// captured at a single instant.
/// </summary>
public sealed record BurstSample {
    /// <summary>Local wall time the sample was taken, in seconds.</summary>
    public double T { get; init; }

    /// <summary>Monotonic timestamp of the sample, in seconds.</summary>
    public double Tm { get; init; }

    /// <summary>Epoch of the session this sample was recorded in.</summary>
    public int Epoch { get; init; }

    /// <summary>Altitude above ground level in feet.</summary>
    public double AglFt { get; init; }

    /// <summary>Vertical speed in feet per minute.</summary>
    public double VsFpm { get; init; }

    /// <summary>World-frame vertical speed in feet per minute; null when unknown.</summary>
    public double? VsWorldFpm { get; init; }

    /// <summary>Wind direction in degrees, the bearing the wind comes from; null when unknown.</summary>
    public double? WindFromDeg { get; init; }

    /// <summary>Wind speed in knots; null when unknown.</summary>
    public double? WindSpeedKt { get; init; }

    /// <summary>Ground contact points.</summary>
    public ContactPoints Contacts { get; init; }

    /// <summary>Normal load factor in g.</summary>
    public double G { get; init; }

    /// <summary>Pitch in degrees.</summary>
    public double PitchDeg { get; init; }

    /// <summary>Bank in degrees.</summary>
    public double BankDeg { get; init; }

    /// <summary>Indicated airspeed in knots.</summary>
    public double IasKt { get; init; }

    /// <summary>On the ground per the simulator's own flag.</summary>
    public bool OnGround { get; init; }

    /// <summary>Latitude of the aircraft in degrees.</summary>
    public double Lat { get; init; }

    /// <summary>Longitude of the aircraft in degrees.</summary>
    public double Lon { get; init; }

    /// <summary>Ground speed in knots.</summary>
    public double GsKt { get; init; }

    /// <summary>Touchdown-rate score term for this sample.</summary>
    public double TdFpmAuth { get; init; }

    /// <summary>Touchdown pitch score term for this sample.</summary>
    public double TdPitchAuth { get; init; }

    /// <summary>Touchdown bank score term for this sample.</summary>
    public double TdBankAuth { get; init; }

    /// <summary>Simulation time in seconds.</summary>
    public double SimT { get; init; }

    /// <summary>The simulator was paused or the sample reads as frozen.</summary>
    public bool Suspended { get; init; }

    /// <summary>The pause state was reported explicitly rather than inferred.</summary>
    public bool ExternalPose { get; init; }

    /// <summary>The raw pause state value; null when not recorded.</summary>
    public uint? PauseFlags { get; init; }

    /// <summary>The position was relocated by slewing.</summary>
    public bool Slew { get; init; }

    /// <summary>The segment this sample was recorded in.</summary>
    public int Segment { get; init; }

    /// <summary>Why a new segment began; null when none did.</summary>
    public string? SegmentReason { get; init; }

    /// <summary>The segment began with the aircraft being moved.</summary>
    public bool SegmentMoved { get; init; }

    /// <summary>The segment began with the aircraft being relocated.</summary>
    public bool SegmentRelocated { get; init; }

    /// <summary>Bit mask of frozen values; null when not recorded.</summary>
    public int? FreezeMask { get; init; }

    /// <summary>Frame latitude in degrees; null when not recorded.</summary>
    public double? FrameLat { get; init; }

    /// <summary>Frame longitude in degrees; null when not recorded.</summary>
    public double? FrameLon { get; init; }

    /// <summary>True heading in degrees; null when not recorded.</summary>
    public double? HdgTrueDeg { get; init; }

    /// <summary>Signed bank angle in degrees; null when not recorded.</summary>
    public double? BankSignedDeg { get; init; }

    /// <summary>Control inputs at this instant; null when not recorded.</summary>
    public ControlInputs? Controls { get; init; }
}

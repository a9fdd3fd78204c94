namespace ValdaTec.Sim;

/// <summary>
/// One high-rate sample around the touchdown, sent by a connector beside its regular frames.
/// Plain init properties so the recovery journal can store and replay it as JSON.
/// </summary>
public sealed record BurstFrame
{
    public double AltitudeAglFt { get; init; }
    public double VerticalSpeedFpm { get; init; }
    public double GForce { get; init; }
    public double PitchDeg { get; init; }
    public double BankDeg { get; init; }
    public double IasKt { get; init; }
    public double SimTimeSec { get; init; }
    public bool OnGround { get; init; }
    /// <summary>World-frame vertical speed; null when the sim does not send it.</summary>
    public double? VsWorldFpm { get; init; }
    public double? WindFromDeg { get; init; }
    public double? WindSpeedKt { get; init; }
    public double? LatDeg { get; init; }
    public double? LonDeg { get; init; }
    public double? HeadingTrueDeg { get; init; }
    public double? BankSignedDeg { get; init; }
    public ContactPoints? Contacts { get; init; }
    public ControlInputs? Controls { get; init; }
    /// <summary>Paused or otherwise not running at this sample.</summary>
    public bool Suspended { get; init; }
    /// <summary>The pose was set from outside the flight model (slew, replay, external feed).</summary>
    public bool ExternalPose { get; init; }
    /// <summary>Raw pause state; null when not reported.</summary>
    public uint? PauseFlags { get; init; }
    /// <summary>Connector segment counter: it steps when the stream is broken (reload, move).</summary>
    public int Segment { get; init; }
    public string? SegmentReason { get; init; }
    public bool SegmentMoved { get; init; }
    public bool SegmentRelocated { get; init; }
    /// <summary>Bit mask of frozen values; null when not reported.</summary>
    public int? FreezeMask { get; init; }
}

/// <summary>Engine type of the aircraft a run frame was read from.</summary>
public enum RunEngineKind { Jet, Turboprop, Piston, Helicopter }

/// <summary>How a connector writes an L:var into the cache: on every tick, or only when it
/// changes (such entries are kept fresh by the source's liveness stamp).</summary>
public enum LvarWrite { EveryTick, OnChange }

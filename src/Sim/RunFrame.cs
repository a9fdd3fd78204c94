namespace ValdaTec.Sim;

/// <summary>
/// What is observed about one frame of a run: time, ground state, engine figures and the
/// optional brake, spoiler and acceleration readings. Persistence, averaging and peaks belong
/// to the sampler.
/// </summary>
public sealed class RunFrame
{
    /// <summary>
    /// The per-engine arrays default to this many slots, so an engine beyond the fourth has no
    /// place.
    /// </summary>
    public const int MaxEngines = 4;

    /// <summary>SIM TIME in seconds.</summary>
    public double SimTimeSec { get; init; }

    /// <summary>Ground speed in knots; null when the sim did not publish a finite value.</summary>
    public double? GroundSpeedKt { get; init; }

    /// <summary>Height above ground in feet; null when the sim did not publish a finite value.</summary>
    public double? AglFt { get; init; }

    /// <summary>GROUND CONTACT.</summary>
    public bool? OnGround { get; init; }

    /// <summary>Pause or dialog.</summary>
    public bool Suspended { get; init; }

    public int EngineCount { get; init; }

    /// <summary>
    /// By default this holds MaxEngines slots, all null. A null slot means no reading for that
    /// engine.
    /// </summary>
    public double?[] Throttle { get; init; } = new double?[MaxEngines];
    /// <summary>The engine type of the aircraft.</summary>
    public RunEngineKind? EngineKind { get; init; }

    /// <summary>ENGINE N1 PERCENT per engine.</summary>
    public double?[] N1 { get; init; } = new double?[MaxEngines];

    /// <summary>Reverse thrust per engine.</summary>
    public double?[] Reverse { get; init; } = new double?[MaxEngines];

    /// <summary>Left wheel brake.</summary>
    public double? BrakeLeft { get; init; }

    public double? BrakeRight { get; init; }

    /// <summary>SPOILER HANDLE POSITION.</summary>
    public double? Spoilers { get; init; }

    /// <summary>Whether the aircraft has spoilers.</summary>
    public bool? SpoilersAvailable { get; init; }

    /// <summary>Longitudinal deceleration in g.</summary>
    public double? DecelG { get; init; }

    public double? LateralG { get; init; }
}

namespace ValdaTec.Flight;

/// <summary>Where a <see cref="Feature"/> is read: the simulator variables (A: names are frame
/// fields, L: names cockpit variables) and how their values turn into on/off, null = unknown.</summary>
public sealed class FeatureSource
{
    public string[] Vars { get; init; } = [];
    public Func<double[], bool?> Normalize { get; init; } = _ => null;
}

/// <summary>One aircraft model's own readings and limits, matched by lowercased title or by
/// normalised ICAO type. Whatever it leaves out resolves through its category, then the default.</summary>
public sealed class AircraftProfile
{
    public string Id { get; init; } = "";
    public AircraftCategory Category { get; init; } = AircraftCategories.Unknown;
    public Func<string, bool> Match { get; init; } = _ => false;
    public Func<string, bool>? MatchIcao { get; init; }
    public IReadOnlyDictionary<Feature, FeatureSource?> Features { get; init; } = new Dictionary<Feature, FeatureSource?>();
    public IReadOnlyList<string> DiagnosticLvars { get; init; } = [];
    public IReadOnlyDictionary<Threshold, double> Thresholds { get; init; } = new Dictionary<Threshold, double>();
}

/// <summary>A class of aircraft with its own judging corridor.</summary>
public sealed class AircraftCategory
{
    public string Id { get; init; } = "";
    public IReadOnlyDictionary<Feature, FeatureSource?> Features { get; init; } = new Dictionary<Feature, FeatureSource?>();
    public IReadOnlyDictionary<Threshold, double> Thresholds { get; init; } = new Dictionary<Threshold, double>();
    /// <summary>Take-off flaps are the pilot's choice: flaps_set is not judged, app_config asks
    /// only for the gear.</summary>
    public bool FlapsAsDesired { get; init; }
}

/// <summary>The categories the server names (AircraftCategoryDto.Category). Airliners are judged
/// by the defaults; the others widen or narrow the limits their flying calls for.</summary>
public static class AircraftCategories
{
    public static readonly AircraftCategory Unknown = new() { Id = "unknown" };

    public static readonly AircraftCategory Airliner = new() { Id = "airliner" };

    public static readonly AircraftCategory Turboprop = new()
    {
        Id = "turboprop",
        Thresholds = new Dictionary<Threshold, double>
        {
            [Threshold.TaxiSpeedMaxKt] = 25,
            [Threshold.AppSpeedMaxKt] = 160,
        },
    };

    public static readonly AircraftCategory BizJet = new()
    {
        Id = "bizjet",
        Thresholds = new Dictionary<Threshold, double>
        {
            [Threshold.PitchMaxDeg] = 30,
            [Threshold.TakeoffPitchMaxDeg] = 30,
        },
    };

    /// <summary>Light aircraft: no spoilers, flaps at the pilot's choice, steeper banks and a
    /// slower taxi and approach.</summary>
    public static readonly AircraftCategory Ga = new()
    {
        Id = "ga",
        FlapsAsDesired = true,
        Features = new Dictionary<Feature, FeatureSource?> { [Feature.SpoilersArmed] = null },
        Thresholds = new Dictionary<Threshold, double>
        {
            [Threshold.BankMaxDeg] = 45,
            [Threshold.GForceMax] = 3.8,
            [Threshold.TaxiSpeedMaxKt] = 20,
            [Threshold.AppSpeedMaxKt] = 120,
            [Threshold.FlapsUpAgl] = 3000,
        },
    };

    public static readonly AircraftCategory Helicopter = new()
    {
        Id = "helicopter",
        FlapsAsDesired = true,
        Features = new Dictionary<Feature, FeatureSource?> { [Feature.SpoilersArmed] = null },
        Thresholds = new Dictionary<Threshold, double>
        {
            [Threshold.PitchMaxDeg] = 30,
            [Threshold.PitchMinDeg] = -30,
            [Threshold.TakeoffPitchMaxDeg] = 30,
            [Threshold.BankMaxDeg] = 45,
            [Threshold.TaxiSpeedMaxKt] = 20,
            [Threshold.AppPitchMinDeg] = -30,
            [Threshold.AppPitchMaxDeg] = 30,
        },
    };

    private static readonly AircraftCategory[] All = [Unknown, Airliner, Turboprop, BizJet, Ga, Helicopter];

    /// <summary>The category the server names, case-insensitively; Unknown for null or an
    /// unknown name.</summary>
    public static AircraftCategory ById(string? id) =>
        All.FirstOrDefault(c => string.Equals(c.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Unknown;
}

/*
 * Defines the JSON shapes for operating-procedure policies, snapshots and telemetry, with each
 * property bound to a fixed camelCase JSON name. A snapshot carries one policy, whose rules hold
 * bounds and filters, plus a list of replacements that refer to rules by id. Freeze builds a
 * snapshot whose rule lists and replacement list are new read-only copies, so later changes to the
 * source collections do not reach it. Telemetry is a separate mutable class holding raw sample
 * rows.
 */
using System.Text.Json.Serialization;

namespace ValdaTec.Api;

public sealed record SopRuleDto
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("kind")] public string Kind { get; init; } = "";
    [JsonPropertyName("aircraftTypes")] public IReadOnlyList<string> AircraftTypes { get; init; } = Array.Empty<string>();
    [JsonPropertyName("phases")] public IReadOnlyList<string> Phases { get; init; } = Array.Empty<string>();
    [JsonPropertyName("heightReference")] public string? HeightReference { get; init; }
    /// <summary>
    /// These bounds are nullable, so a bound left out of the JSON stays null rather than reading as
    /// zero.
    /// </summary>
    [JsonPropertyName("minHeightFt")] public double? MinHeightFt { get; init; }
    [JsonPropertyName("maxHeightFt")] public double? MaxHeightFt { get; init; }
    [JsonPropertyName("min")] public double? Min { get; init; }
    [JsonPropertyName("max")] public double? Max { get; init; }
    [JsonPropertyName("expected")] public bool? Expected { get; init; }
    /// <summary>
    /// Unlike the bounds above, HoldSec and Weight are not nullable, so a missing value
    /// deserializes as 0.
    /// </summary>
    [JsonPropertyName("holdSec")] public double HoldSec { get; init; }
    [JsonPropertyName("weight")] public double Weight { get; init; }
    /// <summary>
    /// When the JSON has no mode, the deserializer leaves this initializer value in place.
    /// </summary>
    [JsonPropertyName("mode")] public string Mode { get; init; } = "observe";
    [JsonPropertyName("sourceId")] public string? SourceId { get; init; }
}

public sealed record SopPolicyDto
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("enabled")] public bool Enabled { get; init; }
    [JsonPropertyName("rules")] public IReadOnlyList<SopRuleDto> Rules { get; init; } = Array.Empty<SopRuleDto>();
}

public sealed record SopReplacementDto
{
    [JsonPropertyName("key")] public string Key { get; init; } = "";
    [JsonPropertyName("kind")] public string Kind { get; init; } = "";
    [JsonPropertyName("ruleIds")] public IReadOnlyList<string> RuleIds { get; init; } = Array.Empty<string>();
}

public sealed record SopSnapshotDto
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("airlineId")] public string AirlineId { get; init; } = "";
    [JsonPropertyName("revision")] public int Revision { get; init; }
    [JsonPropertyName("capturedAt")] public string CapturedAt { get; init; } = "";
    [JsonPropertyName("aircraftTypeIcao")] public string? AircraftTypeIcao { get; init; }
    [JsonPropertyName("policy")] public SopPolicyDto Policy { get; init; } = new();
    [JsonPropertyName("replaces")] public IReadOnlyList<SopReplacementDto> Replaces { get; init; } = Array.Empty<SopReplacementDto>();

    public SopSnapshotDto Freeze()
    {
        // Each rule is copied with both string lists wrapped over fresh arrays, while the copy
        // made by with shares every other property.
        var rules = Array.AsReadOnly(Policy.Rules.Select(r => r with
        {
            AircraftTypes = Array.AsReadOnly(r.AircraftTypes.ToArray()),
            Phases = Array.AsReadOnly(r.Phases.ToArray()),
        }).ToArray());
        return this with
        {
            Policy = Policy with { Rules = rules },
            Replaces = Array.AsReadOnly(Replaces.ToArray()),
        };
    }
}

public sealed class SopTelemetryDto
{
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    /// <summary>
    /// Entries within a row may be null, and the setters leave this class mutable, unlike the
    /// records above.
    /// </summary>
    [JsonPropertyName("samples")] public List<double?[]> Samples { get; set; } = [];
}

/*
 * Defines the JSON shapes, read and written with System.Text.Json, for a free session, a track
 * snapshot, and the flare and recovery-gap sections of a session summary. Each type is a mutable
 * property bag mapped to camelCase JSON names. String and list properties start as empty values,
 * so a missing field gives "" or an empty list instead of null. RouteText is the only computed
 * member.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ValdaTec.Localization;

namespace ValdaTec.Api;

/// <summary>DTO für freie Sessions.</summary>
public sealed class FreeSessionDto
{
    [JsonPropertyName("created")]
    public bool Created { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("startedAt")]
    public DateTime? StartedAt { get; set; }

    [JsonPropertyName("freeDepartureIcao")]
    public string? DepartureIcao { get; set; }

    [JsonPropertyName("freeArrivalIcao")]
    public string? ArrivalIcao { get; set; }

    [JsonPropertyName("freeAircraftIcao")]
    public string? AircraftIcao { get; set; }

    [JsonPropertyName("freeFlightNumber")]
    public string? FlightNumber { get; set; }

    [JsonPropertyName("freeRouteSource")]
    public string? RouteSource { get; set; }

    /// <summary>
    /// Joins both airports when both are known, e.g. "EDDF" and "LOWW" give "EDDF → LOWW". With
    /// only one code, that code is shown alone. With neither, the localized text for
    /// flight.routeUnknown is shown.
    /// </summary>
    public string RouteText =>
        DepartureIcao is not null && ArrivalIcao is not null
            ? $"{DepartureIcao} → {ArrivalIcao}"
        : DepartureIcao ?? ArrivalIcao ?? Loc.T("flight.routeUnknown");

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";
}

/// <summary>Skip-Catcher DTO.</summary>
public sealed class TrackSkipSnapshot
{
    /// <summary>
    /// Each point is a bare number array, and its elements cannot be JSON null.
    /// </summary>
    [JsonPropertyName("points")]
    public List<double[]> Points { get; set; } = new();

    /// <summary>Events als strukturierte Objekte.</summary>
    [JsonPropertyName("events")]
    public List<TrackEventDto> Events { get; set; } = new();

    /// <summary>
    /// Unlike Points, the elements of each array may be JSON null.
    /// </summary>
    [JsonPropertyName("sop")]
    public List<double?[]> Sop { get; set; } = new();

    [JsonPropertyName("snapshotHash")]
    public string SnapshotHash { get; set; } = "";
}

/// <summary>DTO für die <c>flare</c>-Sektion des Session-Summaries.</summary>
public sealed class FlareDto
{
    [JsonPropertyName("vsAt50ft")]
    public int VsAt50ft { get; set; }

    [JsonPropertyName("vsTouchdown")]
    public int VsTouchdown { get; set; }

    [JsonPropertyName("reductionPct")]
    public int ReductionPct { get; set; }

    /// <summary>
    /// Left out of the output when null. The int fields above are always written and default to 0.
    /// </summary>
    [JsonPropertyName("pitchDeltaDeg")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? PitchDeltaDeg { get; set; }
}

/// <summary>DTO für die <c>recoveryGap</c>-Sektion.</summary>
public sealed class RecoveryGapSummaryDto
{
    /// <summary>
    /// Is 1 when the payload has no "v"; a value present in the JSON replaces it.
    /// </summary>
    [JsonPropertyName("v")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("hasGaps")]
    public bool HasGaps { get; set; }

    [JsonPropertyName("intervals")]
    public List<RecoveryGapIntervalDto> Intervals { get; set; } = new();
}

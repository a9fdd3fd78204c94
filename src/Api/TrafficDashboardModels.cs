/*
 * Defines the JSON payload sent to the server for an AI traffic report, with each property tied to
 * a fixed key through System.Text.Json attributes. Nullable members marked WhenWritingNull drop
 * out of the JSON entirely when null. The plain counters and the three lists carry no such
 * attribute, so they appear in every payload.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValdaTec.Api;

/// <summary>
/// サーバーへ渡す 1 本のランウェイ帯（両起終端の地理座標と幅）。
/// </summary>
public sealed record TrafficRunwayStrip(
    [property: JsonPropertyName("lat")] double Lat,
    [property: JsonPropertyName("lon")] double Lon,
    [property: JsonPropertyName("endLat")] double EndLat,
    [property: JsonPropertyName("endLon")] double EndLon,
    // 滑走路の幅（m）。取得できない場合は null。
    [property: JsonPropertyName("widthM")] double? WidthM = null);

/// <summary>
/// AI 交通レポートの送信リクエスト。
/// </summary>
public sealed class TrafficReportReq {
    /// <summary>
    /// System.Text.Json writes this as ISO 8601, and the DateTime Kind sets the suffix: Utc adds
    /// "Z", Local adds the machine's offset, and Unspecified adds none.
    /// </summary>
    [JsonPropertyName("startedAt")]
    public DateTime StartedAt { get; set; }

    /// <summary>
    /// When Sim is null, the "sim" key is left out rather than written as null.
    /// </summary>
    [JsonPropertyName("sim")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sim { get; set; }

    /// <summary>
    /// This and the following int counters are always written, so a count of zero still appears as
    /// 0.
    /// </summary>
    [JsonPropertyName("attempts")]
    public int Attempts { get; set; }

    [JsonPropertyName("failed")]
    public int Failed { get; set; }

    [JsonPropertyName("noModel")]
    public int NoModel { get; set; }

    [JsonPropertyName("dropped")]
    public int Dropped { get; set; }

    [JsonPropertyName("shownMax")]
    public int ShownMax { get; set; }

    [JsonPropertyName("shown")]
    public int Shown { get; set; }

    [JsonPropertyName("fetchFailed")]
    public int FetchFailed { get; set; }

    [JsonPropertyName("taxiRoutes")]
    public int TaxiRoutes { get; set; }

    [JsonPropertyName("taxiFallbacks")]
    public int TaxiFallbacks { get; set; }

    [JsonPropertyName("taxiNoGraph")]
    public int TaxiNoGraph { get; set; }

    [JsonPropertyName("enginesOff")]
    public int EnginesOff { get; set; }

    [JsonPropertyName("enginesNotOff")]
    public int EnginesNotOff { get; set; }

    [JsonPropertyName("playerGoArounds")]
    public int PlayerGoArounds { get; set; }

    [JsonPropertyName("playerStandSwaps")]
    public int PlayerStandSwaps { get; set; }

    [JsonPropertyName("configConfirmed")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<TrafficKeyCountReq>? ConfigConfirmed { get; set; }

    [JsonPropertyName("configGaveUp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<TrafficKeyCountReq>? ConfigGaveUp { get; set; }

    /// <summary>
    /// Being int? with WhenWritingNull, null omits the key while 0 is written as 0, so the receiver
    /// can tell an absent value from a zero count.
    /// </summary>
    [JsonPropertyName("fleetTechStops")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FleetTechStops { get; set; }

    [JsonPropertyName("fleetGroundHolds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FleetGroundHolds { get; set; }

    [JsonPropertyName("fleetMissedApproaches")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FleetMissedApproaches { get; set; }

    [JsonPropertyName("liveries")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrafficLiveriesReq? Liveries { get; set; }

    /// <summary>
    /// This starts as an empty list so a fresh request writes [] here. Assigning null would write
    /// null, since no ignore condition applies.
    /// </summary>
    [JsonPropertyName("failedModels")]
    public List<TrafficFailedModelReq> FailedModels { get; set; } = new();

    [JsonPropertyName("problems")]
    public List<TrafficProblemReq> Problems { get; set; } = new();

    [JsonPropertyName("fps")]
    public List<TrafficFpsReq> Fps { get; set; } = new();
}

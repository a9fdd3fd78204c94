using System.Text.Json.Serialization;
using ValdaTec.Sim;

namespace ValdaTec.Api;

// Request and answer types of the tracker API that ApiClient and its callers exchange with the
// backend. JSON names are camelCase, as in the DTOs beside them (ApiClient.JsonOpts has no naming
// policy).

/// <summary>State of the last API call's connection (ApiClient.Link).</summary>
public enum ApiLink { Unknown, Healthy, Unavailable }

public sealed class RankDto
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("minXp")] public int MinXp { get; set; }
}

public sealed class AirlineBriefDto
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("icao")] public string? Icao { get; set; }
}

public sealed class RecentScoreDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("at")] public DateTime At { get; set; }
    [JsonPropertyName("score")] public int Score { get; set; }
    [JsonPropertyName("grade")] public string? Grade { get; set; }
}

public sealed class UpdateEventReq
{
    /// <summary>"DOWNLOADED" or "FAILED".</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("fromVersion")] public string? FromVersion { get; set; }
    [JsonPropertyName("toVersion")] public string? ToVersion { get; set; }
    [JsonPropertyName("detail")] public string? Detail { get; set; }
}

public sealed class StartBookedReq
{
    [JsonPropertyName("bookingId")] public string BookingId { get; set; } = "";
    [JsonPropertyName("clientVersion")] public string? ClientVersion { get; set; }
    [JsonPropertyName("resume")] public bool Resume { get; set; }
    [JsonPropertyName("onGround")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? OnGround { get; set; }
    [JsonPropertyName("lat")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Lat { get; set; }
    [JsonPropertyName("lon")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Lon { get; set; }
    [JsonPropertyName("recoverySessionId")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? RecoverySessionId { get; set; }
    [JsonPropertyName("recoveryStartedAt")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTime? RecoveryStartedAt { get; set; }
}

public sealed class StartFreeReq
{
    [JsonPropertyName("clientVersion")] public string? ClientVersion { get; set; }
    [JsonPropertyName("onGround")] public bool OnGround { get; set; }
    [JsonPropertyName("lat")] public double Lat { get; set; }
    [JsonPropertyName("lon")] public double Lon { get; set; }
    [JsonPropertyName("aircraftIcao")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? AircraftIcao { get; set; }
    [JsonPropertyName("aircraftTitle")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? AircraftTitle { get; set; }
}

/// <summary>One telemetry send; fields not set are left out of the JSON.</summary>
public sealed class TelemetryDto
{
    const JsonIgnoreCondition Skip = JsonIgnoreCondition.WhenWritingNull;
    [JsonPropertyName("recoveryStartedAt")] [JsonIgnore(Condition = Skip)] public DateTime? RecoveryStartedAt { get; set; }
    [JsonPropertyName("fuelKg")] [JsonIgnore(Condition = Skip)] public double? FuelKg { get; set; }
    [JsonPropertyName("lat")] [JsonIgnore(Condition = Skip)] public double? Lat { get; set; }
    [JsonPropertyName("lon")] [JsonIgnore(Condition = Skip)] public double? Lon { get; set; }
    [JsonPropertyName("altFt")] [JsonIgnore(Condition = Skip)] public double? AltFt { get; set; }
    [JsonPropertyName("gsKt")] [JsonIgnore(Condition = Skip)] public double? GsKt { get; set; }
    [JsonPropertyName("vsFpm")] [JsonIgnore(Condition = Skip)] public double? VsFpm { get; set; }
    [JsonPropertyName("heading")] [JsonIgnore(Condition = Skip)] public double? Heading { get; set; }
    [JsonPropertyName("violation")] [JsonIgnore(Condition = Skip)] public string? Violation { get; set; }
    [JsonPropertyName("iasKt")] [JsonIgnore(Condition = Skip)] public double? IasKt { get; set; }
    [JsonPropertyName("mach")] [JsonIgnore(Condition = Skip)] public double? Mach { get; set; }
    [JsonPropertyName("baroAltFt")] [JsonIgnore(Condition = Skip)] public double? BaroAltFt { get; set; }
    [JsonPropertyName("altimeterInHg")] [JsonIgnore(Condition = Skip)] public double? AltimeterInHg { get; set; }
    [JsonPropertyName("pose")] [JsonIgnore(Condition = Skip)] public LivePoseDto? Pose { get; set; }
    [JsonPropertyName("simAircraftTitle")] [JsonIgnore(Condition = Skip)] public string? SimAircraftTitle { get; set; }
    [JsonPropertyName("simAircraftIcao")] [JsonIgnore(Condition = Skip)] public string? SimAircraftIcao { get; set; }
    [JsonPropertyName("simAircraftPath")] [JsonIgnore(Condition = Skip)] public string? SimAircraftPath { get; set; }
    [JsonPropertyName("simAircraftAtcType")] [JsonIgnore(Condition = Skip)] public string? SimAircraftAtcType { get; set; }
    [JsonPropertyName("simAircraftUiName")] [JsonIgnore(Condition = Skip)] public string? SimAircraftUiName { get; set; }
    [JsonPropertyName("simAircraftAuthor")] [JsonIgnore(Condition = Skip)] public string? SimAircraftAuthor { get; set; }
    [JsonPropertyName("simAircraftDescrip")] [JsonIgnore(Condition = Skip)] public string? SimAircraftDescrip { get; set; }
    [JsonPropertyName("simulator")] [JsonIgnore(Condition = Skip)] public string? Simulator { get; set; }
    [JsonPropertyName("simVersion")] [JsonIgnore(Condition = Skip)] public int? SimVersion { get; set; }
    [JsonPropertyName("simExperimentalFm")] [JsonIgnore(Condition = Skip)] public bool? SimExperimentalFm { get; set; }
    [JsonPropertyName("weightStage")] [JsonIgnore(Condition = Skip)] public string? WeightStage { get; set; }
    [JsonPropertyName("weightTotalKg")] [JsonIgnore(Condition = Skip)] public double? WeightTotalKg { get; set; }
    [JsonPropertyName("weightEmptyKg")] [JsonIgnore(Condition = Skip)] public double? WeightEmptyKg { get; set; }
    [JsonPropertyName("weightFuelKg")] [JsonIgnore(Condition = Skip)] public double? WeightFuelKg { get; set; }
    [JsonPropertyName("weightPayloadKg")] [JsonIgnore(Condition = Skip)] public double? WeightPayloadKg { get; set; }
    [JsonPropertyName("touchdownFpm")] [JsonIgnore(Condition = Skip)] public int? TouchdownFpm { get; set; }
    [JsonPropertyName("touchdownGforce")] [JsonIgnore(Condition = Skip)] public double? TouchdownGforce { get; set; }
    [JsonPropertyName("touchdownLoadFactor")] [JsonIgnore(Condition = Skip)] public double? TouchdownLoadFactor { get; set; }
}

/// <summary>The aircraft's live pose that other pilots' traffic shows (LivePoseBuilder).</summary>
public sealed class LivePoseDto
{
    [JsonPropertyName("hdgTrue")] public double? HdgTrue { get; set; }
    [JsonPropertyName("bank")] public double? Bank { get; set; }
    [JsonPropertyName("pitch")] public double? Pitch { get; set; }
    [JsonPropertyName("aglFt")] public double? AglFt { get; set; }
    [JsonPropertyName("flaps")] public double? Flaps { get; set; }
    [JsonPropertyName("spoilers")] public double? Spoilers { get; set; }
    [JsonPropertyName("onGround")] public bool OnGround { get; set; }
    [JsonPropertyName("engines")] public bool? Engines { get; set; }
    [JsonPropertyName("gear")] public double? Gear { get; set; }
    [JsonPropertyName("lights")] public int? Lights { get; set; }
}

/// <summary>One track upload batch; <see cref="Seq"/> orders the batches of a session.</summary>
public sealed class TrackBatchDto
{
    const JsonIgnoreCondition Skip = JsonIgnoreCondition.WhenWritingNull;
    [JsonPropertyName("seq")] public int Seq { get; set; }
    [JsonPropertyName("points")] public List<double[]> Points { get; set; } = new();
    [JsonPropertyName("events")] public List<TrackEventDto> Events { get; set; } = new();
    [JsonPropertyName("sop")] [JsonIgnore(Condition = Skip)] public SopTelemetryDto? Sop { get; set; }
    [JsonPropertyName("recoveryGap")] [JsonIgnore(Condition = Skip)] public RecoveryGapSummaryDto? RecoveryGapSummary { get; set; }
    [JsonPropertyName("recoveryStartedAt")] [JsonIgnore(Condition = Skip)] public DateTime? RecoveryStartedAt { get; set; }
    [JsonPropertyName("exactBatch")] [JsonIgnore(Condition = Skip)] public bool? ExactBatch { get; set; }
}

/// <summary>One flight event on the track (phase change, go-around, crash, recovery gap …).</summary>
public sealed class TrackEventDto
{
    const JsonIgnoreCondition Skip = JsonIgnoreCondition.WhenWritingNull;
    /// <summary>Seconds since the start of the recording.</summary>
    [JsonPropertyName("t")] public double T { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    /// <summary>Phase entered (PHASE) or flown (FUEL_RISE_AIR).</summary>
    [JsonPropertyName("phase")] [JsonIgnore(Condition = Skip)] public string? Phase { get; set; }
    /// <summary>Length of a position jump (TELEPORT).</summary>
    [JsonPropertyName("km")] [JsonIgnore(Condition = Skip)] public double? Km { get; set; }
    /// <summary>Fuel before and after a rise in the air (FUEL_RISE_AIR).</summary>
    [JsonPropertyName("fromKg")] [JsonIgnore(Condition = Skip)] public double? FromKg { get; set; }
    [JsonPropertyName("toKg")] [JsonIgnore(Condition = Skip)] public double? ToKg { get; set; }
    /// <summary>Recovery fallback: the place, its reason code, the tracker version and a sanitized detail.</summary>
    [JsonPropertyName("where")] [JsonIgnore(Condition = Skip)] public string? Where { get; set; }
    [JsonPropertyName("reason")] [JsonIgnore(Condition = Skip)] public string? Reason { get; set; }
    [JsonPropertyName("version")] [JsonIgnore(Condition = Skip)] public string? Version { get; set; }
    [JsonPropertyName("detail")] [JsonIgnore(Condition = Skip)] public string? Detail { get; set; }
}

public sealed class TrackAckDto
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("exactAccepted")] public bool? ExactAccepted { get; set; }
    [JsonPropertyName("dropped")] public TrackDroppedDto? Dropped { get; set; }
}

/// <summary>What the server cut from a batch it accepted.</summary>
public sealed class TrackDroppedDto
{
    [JsonPropertyName("points")] public int Points { get; set; }
    [JsonPropertyName("events")] public int Events { get; set; }
    [JsonPropertyName("sop")] public int Sop { get; set; }
}

public sealed class TrackSkipAck
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("seq")] public int Seq { get; set; }
    [JsonPropertyName("snapshotHash")] public string SnapshotHash { get; set; } = "";
}

public sealed class RecoveryGapIntervalDto
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    [JsonPropertyName("fromSec")] public double? FromSec { get; set; }
    [JsonPropertyName("toSec")] public double? ToSec { get; set; }
    [JsonPropertyName("observedAtSec")] public double? ObservedAtSec { get; set; }
}

/// <summary>One measured touchdown: rate (fpm), g and load factor.</summary>
public sealed class TouchdownDto
{
    [JsonPropertyName("fpm")] public int Fpm { get; set; }
    [JsonPropertyName("g")] public double? G { get; set; }
    [JsonPropertyName("n")] public double? N { get; set; }
}

public sealed class PreviewRequestDto
{
    const JsonIgnoreCondition Skip = JsonIgnoreCondition.WhenWritingNull;
    [JsonPropertyName("landingLoadFactor")] [JsonIgnore(Condition = Skip)] public double? LandingLoadFactor { get; set; }
    [JsonPropertyName("simulator")] [JsonIgnore(Condition = Skip)] public string? Simulator { get; set; }
    [JsonPropertyName("notApplicable")] [JsonIgnore(Condition = Skip)] public List<string>? NotApplicable { get; set; }
    [JsonPropertyName("violations")] [JsonIgnore(Condition = Skip)] public List<string>? Violations { get; set; }
    [JsonPropertyName("touchdowns")] [JsonIgnore(Condition = Skip)] public List<TouchdownDto>? Touchdowns { get; set; }
    [JsonPropertyName("burst")] [JsonIgnore(Condition = Skip)] [JsonConverter(typeof(BurstRowsJsonConverter))] public List<double[]>? Burst { get; set; }
}

/// <summary>The filing of a flight (PIREP), booked or free.</summary>
public sealed class CompleteDto
{
    const JsonIgnoreCondition Skip = JsonIgnoreCondition.WhenWritingNull;
    [JsonPropertyName("flightTimeMin")] public int FlightTimeMin { get; set; }
    [JsonPropertyName("landingRateFpm")] [JsonIgnore(Condition = Skip)] public int? LandingRateFpm { get; set; }
    [JsonPropertyName("landingGforce")] [JsonIgnore(Condition = Skip)] public double? LandingGforce { get; set; }
    [JsonPropertyName("landingLoadFactor")] [JsonIgnore(Condition = Skip)] public double? LandingLoadFactor { get; set; }
    [JsonPropertyName("simulator")] [JsonIgnore(Condition = Skip)] public string? Simulator { get; set; }
    [JsonPropertyName("aircraftProfile")] [JsonIgnore(Condition = Skip)] public string? AircraftProfile { get; set; }
    [JsonPropertyName("violations")] [JsonIgnore(Condition = Skip)] public List<string>? Violations { get; set; }
    [JsonPropertyName("notApplicable")] [JsonIgnore(Condition = Skip)] public List<string>? NotApplicable { get; set; }
    [JsonPropertyName("touchdowns")] [JsonIgnore(Condition = Skip)] public List<TouchdownDto>? Touchdowns { get; set; }
    [JsonPropertyName("flare")] [JsonIgnore(Condition = Skip)] public FlareDto? Flare { get; set; }
    [JsonPropertyName("crashed")] [JsonIgnore(Condition = Skip)] public bool? Crashed { get; set; }
    [JsonPropertyName("goArounds")] [JsonIgnore(Condition = Skip)] public int? GoArounds { get; set; }
    [JsonPropertyName("trace")] [JsonIgnore(Condition = Skip)] public List<string>? Trace { get; set; }
    [JsonPropertyName("burst")] [JsonIgnore(Condition = Skip)] [JsonConverter(typeof(BurstRowsJsonConverter))] public List<double[]>? Burst { get; set; }
    [JsonPropertyName("simRunways")] [JsonIgnore(Condition = Skip)] public SimRunwaysDto? SimRunways { get; set; }
    [JsonPropertyName("rollout")] [JsonIgnore(Condition = Skip)] public RolloutDto? Rollout { get; set; }
    [JsonPropertyName("recoveryGap")] [JsonIgnore(Condition = Skip)] public RecoveryGapSummaryDto? RecoveryGapSummary { get; set; }
    [JsonPropertyName("recoveryStartedAt")] [JsonIgnore(Condition = Skip)] public DateTime? RecoveryStartedAt { get; set; }
    [JsonPropertyName("recoveryNextSeq")] [JsonIgnore(Condition = Skip)] public int? RecoveryNextSeq { get; set; }
}

public sealed class TrafficKeyCountReq
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("count")] public int Count { get; set; }
}

public sealed class TrafficLiveriesReq
{
    [JsonPropertyName("total")] public int Total { get; set; }
    [JsonPropertyName("notOwnLivery")] public int NotOwnLivery { get; set; }
    [JsonPropertyName("notOwnType")] public int NotOwnType { get; set; }
    [JsonPropertyName("stock")] public int Stock { get; set; }
    [JsonPropertyName("airlines")] public List<TrafficKeyCountReq> Airlines { get; set; } = new();
    [JsonPropertyName("types")] public List<TrafficKeyCountReq> Types { get; set; } = new();
}

public sealed class TrafficFailedModelReq
{
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("count")] public int Count { get; set; }
}

public sealed class TrafficProblemReq
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("count")] public int Count { get; set; }
}

public sealed class TrafficFpsReq
{
    [JsonPropertyName("traffic")] public int Traffic { get; set; }
    [JsonPropertyName("boards")] public int Boards { get; set; }
    [JsonPropertyName("minutes")] public double Minutes { get; set; }
    [JsonPropertyName("avg")] public double Avg { get; set; }
    [JsonPropertyName("min")] public double Min { get; set; }
}

/// <summary>A scenery package the backend queued for this tracker.</summary>
public sealed class SceneryJobDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("icao")] public string Icao { get; set; } = "";
    /// <summary>The simulator family the package is for ("MSFS" or "XPLANE").</summary>
    [JsonPropertyName("sim")] public string Sim { get; set; } = "";
    [JsonPropertyName("dev")] public string? Dev { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("packageId")] public string? PackageId { get; set; }
    [JsonPropertyName("fileName")] public string? FileName { get; set; }
    /// <summary>Where the package archive is downloaded from.</summary>
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sizeBytes")] public long? SizeBytes { get; set; }
}

public sealed class SceneryJobReportReq
{
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("progress")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Progress { get; set; }
    [JsonPropertyName("error")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Error { get; set; }
}

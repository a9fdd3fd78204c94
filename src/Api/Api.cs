/*
 * Plain classes that System.Text.Json maps to and from camelCase JSON fields for a flight tracking
 * backend, covering rollout data, score previews, device linking, the pilot profile, filed report
 * results, diagnostics receipts, unfiled flights, scenery jobs and inventory, photo session status
 * and SOP policy previews. Most are property bags with no logic. UnfiledFlightDto also builds
 * localized display text from its deserialized fields through Loc and raises change notifications
 * for its busy and error state. After a language switch, RefreshLanguage has to be called so that
 * the Loc-built text is read again.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using ValdaTec.Controls;
using ValdaTec.Localization;

namespace ValdaTec.Api;

public sealed class RolloutDto
{
	/// <summary>
	/// When these three values are null they are left out of written JSON, so a serialized object
	/// carries only the flags that were set.
	/// </summary>
	[JsonPropertyName("eng")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Eng { get; set; }
	[JsonPropertyName("spoilers")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Spoilers { get; set; }
	[JsonPropertyName("splArmed")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? SplArmed { get; set; }

	[JsonPropertyName("cols")] public List<string> Cols { get; set; } = new();

	/// <summary>
	/// Each element is a nullable double, so a JSON null inside a row deserializes as null instead
	/// of failing the read.
	/// </summary>
	[JsonPropertyName("rows")] public List<double?[]> Rows { get; set; } = new();
}

public sealed class PreviewDto
{
	/// <summary>
	/// These have no initializer, so they stay null when the response lacks the field.
	/// </summary>
	[JsonPropertyName("sopAssessment")] public SopAssessmentDto SopAssessment { get; set; }
	[JsonPropertyName("scoreTotal")] public int ScoreTotal { get; set; }

	[JsonPropertyName("grade")] public string Grade { get; set; }

	[JsonPropertyName("xpAwarded")] public int XpAwarded { get; set; }
	[JsonPropertyName("landingRateFpm")] public int LandingRateFpm { get; set; }
	/// <summary>
	/// The nullable numbers come out null when the field is missing or null. LandingRateFpm and
	/// DistanceKm come out 0 in that case.
	/// </summary>
	[JsonPropertyName("landingGforce")] public double? LandingGforce { get; set; }
	[JsonPropertyName("landingLoadFactor")] public double? LandingLoadFactor { get; set; }
	[JsonPropertyName("flightTimeMin")] public int? FlightTimeMin { get; set; }
	[JsonPropertyName("fuelUsedKg")] public int? FuelUsedKg { get; set; }
	[JsonPropertyName("fuelBurnedKg")] public int? FuelBurnedKg { get; set; }
	[JsonPropertyName("costFuel")] public double? CostFuel { get; set; }
	[JsonPropertyName("fuelPricePerKg")] public double? FuelPricePerKg { get; set; }
	[JsonPropertyName("distanceKm")] public int DistanceKm { get; set; }
	[JsonPropertyName("violationsCount")] public int ViolationsCount { get; set; }
	[JsonPropertyName("diversion")] public PreviewDiversionDto? Diversion { get; set; }
}

public sealed class PreviewDiversionDto
{
	[JsonPropertyName("plannedIcao")] public string? PlannedIcao { get; set; }
	[JsonPropertyName("actualIcao")] public string? ActualIcao { get; set; }
}

public sealed class LinkStartDto
{
	[JsonPropertyName("code")] public string Code { get; set; } = "";
	[JsonPropertyName("pollToken")] public string PollToken { get; set; } = "";
	[JsonPropertyName("verifyUrl")] public string VerifyUrl { get; set; } = "";
	/// <summary>
	/// When the response omits intervalSec the value stays 3, and a value sent by the server
	/// replaces it.
	/// </summary>
	[JsonPropertyName("intervalSec")] public int IntervalSec { get; set; } = 3;
	[JsonPropertyName("expiresInSec")] public int ExpiresInSec { get; set; }
}

public sealed class LinkPollDto
{
	[JsonPropertyName("status")] public string Status { get; set; } = "";
	/// <summary>
	/// Status falls back to an empty string when absent, while these optional fields stay null.
	/// </summary>
	[JsonPropertyName("apiKey")] public string? ApiKey { get; set; }
	[JsonPropertyName("pilotName")] public string? PilotName { get; set; }
	[JsonPropertyName("callsign")] public string? Callsign { get; set; }
}

public sealed class TrackerMeDto
{
	[JsonPropertyName("userId")] public string? UserId { get; set; }
	[JsonPropertyName("pilotName")] public string PilotName { get; set; } = "";
	[JsonPropertyName("callsign")] public string? Callsign { get; set; }
	[JsonPropertyName("rank")] public RankDto? Rank { get; set; }
	[JsonPropertyName("nextRank")] public NextRankDto? NextRank { get; set; }
	[JsonPropertyName("rankProgress")] public double RankProgress { get; set; }
	[JsonPropertyName("totalXp")] public int TotalXp { get; set; }
	[JsonPropertyName("totalHours")] public double TotalHours { get; set; }
	[JsonPropertyName("totalFlights")] public int TotalFlights { get; set; }
	[JsonPropertyName("totalLandings")] public int TotalLandings { get; set; }
	/// <summary>
	/// Reads an ISO 8601 date string from the JSON, and holds null when the field is null or
	/// missing.
	/// </summary>
	[JsonPropertyName("memberSince")] public DateTime? MemberSince { get; set; }
	[JsonPropertyName("airline")] public AirlineBriefDto? Airline { get; set; }
	/// <summary>
	/// Starts as an empty list, so the count can be read safely when the server leaves the field
	/// out.
	/// </summary>
	[JsonPropertyName("recentScores")] public List<RecentScoreDto> RecentScores { get; set; } = new();
	[JsonPropertyName("avgScore")] public int? AvgScore { get; set; }
	[JsonPropertyName("avgLandingFpm")] public int? AvgLandingFpm { get; set; }
	[JsonPropertyName("bestLandingFpm")] public int? BestLandingFpm { get; set; }
	[JsonPropertyName("flights30d")] public int Flights30d { get; set; }
	[JsonPropertyName("locale")] public string? Locale { get; set; }
}

public sealed class NextRankDto
{
	[JsonPropertyName("title")] public string Title { get; set; } = "";
	[JsonPropertyName("minXp")] public int MinXp { get; set; }
	[JsonPropertyName("minFlights")] public int? MinFlights { get; set; }
	[JsonPropertyName("minHours")] public double? MinHours { get; set; }
}

public sealed class PirepResultDto
{
	[JsonPropertyName("id")] public string Id { get; set; } = "";
	[JsonPropertyName("sopAssessment")] public SopAssessmentDto SopAssessment { get; set; }
	[JsonPropertyName("scoreTotal")] public int ScoreTotal { get; set; }
	[JsonPropertyName("grade")] public string Grade { get; set; }
	[JsonPropertyName("xpAwarded")] public int XpAwarded { get; set; }
	/// <summary>
	/// The profit arrives as text, not as a number, and is kept as text.
	/// </summary>
	[JsonPropertyName("netProfit")] public string? NetProfit { get; set; }
}

public sealed class DiagnosticsReceiptDto
{
	[JsonPropertyName("ticket")] public string Ticket { get; set; } = "";
	[JsonPropertyName("byteSize")] public long ByteSize { get; set; }
}

public sealed class UnfiledFlightsDto
{
	[JsonPropertyName("flights")] public List<UnfiledFlightDto> Flights { get; set; } = new();
}

/// <summary>
/// One banner row. ObservableObject so Busy / Error repaint in place.
/// </summary>
public sealed class UnfiledFlightDto : ObservableObject
{
	[JsonPropertyName("id")] public string Id { get; set; } = "";
	[JsonPropertyName("startedAt")] public DateTimeOffset StartedAt { get; set; }
	[JsonPropertyName("endedAt")] public DateTimeOffset EndedAt { get; set; }
	[JsonPropertyName("landedAt")] public DateTimeOffset? LandedAt { get; set; }
	[JsonPropertyName("isFree")] public bool IsFree { get; set; }
	[JsonPropertyName("bookingId")] public string? BookingId { get; set; }
	[JsonPropertyName("flightNumber")] public string? FlightNumber { get; set; }
	[JsonPropertyName("departureIcao")] public string? DepartureIcao { get; set; }
	[JsonPropertyName("arrivalIcao")] public string? ArrivalIcao { get; set; }
	[JsonPropertyName("aircraftTypeCode")] public string? AircraftTypeCode { get; set; }
	[JsonPropertyName("aircraftTypeName")] public string? AircraftTypeName { get; set; }
	[JsonPropertyName("aircraftRegistration")] public string? AircraftRegistration { get; set; }
	[JsonPropertyName("flightTimeMin")] public int FlightTimeMin { get; set; }
	[JsonPropertyName("landingRateFpm")] public int LandingRateFpm { get; set; }
	[JsonPropertyName("fileableUntil")] public DateTimeOffset FileableUntil { get; set; }

	/// <summary>
	/// Uses the flight number unless it is null or whitespace. Otherwise IsFree picks the fallback
	/// key: FlightNumber " " with IsFree true gives Loc.T("history.free").
	/// </summary>
	public string TitleText => string.IsNullOrWhiteSpace(FlightNumber) ? Loc.T(IsFree ? "history.free" : "history.flight") : FlightNumber!;
	/// <summary>
	/// A missing ICAO shows as a dash. DepartureIcao "EDDF" with ArrivalIcao null gives "EDDF → —".
	/// </summary>
	public string RouteText => (DepartureIcao ?? "—") + " → " + (ArrivalIcao ?? "—");
	public bool HasTypeCode => !string.IsNullOrWhiteSpace(AircraftTypeCode);

	/// <summary>
	/// Zulu converts to UTC before formatting, so 14:30 at offset +02:00 prints "12:30z". Day
	/// prints the day and the short month name in Loc.Culture.
	/// </summary>
	static string Day(DateTimeOffset t) => t.ToString("d MMM", Loc.Culture);
	static string Zulu(DateTimeOffset t) => t.UtcDateTime.ToString("HH:mm", Loc.Culture) + "z";
	/// <summary>
	/// StartedAt is moved to UTC before Day so that the date matches the zulu time printed beside
	/// it.
	/// </summary>
	public string DepartureText => Day(StartedAt.ToUniversalTime()) + " " + Zulu(StartedAt);
	// The landing time when one was recorded, otherwise the end of the recording.
	public string ArrivalText => Zulu(LandedAt ?? EndedAt);
	/// <summary>
	/// Below 60 minutes it uses the minutes key. Otherwise the minutes split into hours and
	/// remainder: 135 gives h=2 and m=15, while 45 gives count=45.
	/// </summary>
	public string DurationText => FlightTimeMin < 60 ? Loc.T("units.min", ("count", FlightTimeMin)) : Loc.T("home.trip.hm", ("h", FlightTimeMin / 60), ("m", FlightTimeMin % 60));
	/// <summary>
	/// Unlike the departure date, the deadline date uses local time, so it shows the user's own
	/// calendar day.
	/// </summary>
	public string FileUntilText => Day(FileableUntil.ToLocalTime());

	/// <summary>
	/// A new list is built on each read, so raising a change notification for Cells re-reads every
	/// label and value in the current language. Only the first cell has IsFirst set.
	/// </summary>
	public IReadOnlyList<BookingCell> Cells =>
	[
		new BookingCell(Loc.T("pending.lbl.departure"), DepartureText, IsFirst: true, IsWaiting: false),
		new BookingCell(Loc.T("pending.lbl.arrival"), ArrivalText, IsFirst: false, IsWaiting: false),
		new BookingCell(Loc.T("flights.lbl.ete"), DurationText, IsFirst: false, IsWaiting: false),
		new BookingCell(Loc.T("pending.lbl.until"), FileUntilText, IsFirst: false, IsWaiting: false),
	];

	// Type over tail — and only the fields the server gave, so there is
	// never a dangling separator.
	public string AircraftLine =>
		string.Join(" · ", new[] { AircraftTypeName, AircraftRegistration }.Where(s => !string.IsNullOrWhiteSpace(s)));
	/// <summary>
	/// Joins the two fields again on each read, and is true only when at least one of them is
	/// non-blank.
	/// </summary>
	public bool HasAircraftLine => AircraftLine.Length > 0;

	/// <summary>
	/// Picks the key that names the airport only when ArrivalIcao has text. Both keys receive the
	/// landing rate.
	/// </summary>
	public string LandedText => string.IsNullOrEmpty(ArrivalIcao)
		? Loc.T("pending.landed", ("fpm", LandingRateFpm))
		: Loc.T("pending.landedAt", ("icao", ArrivalIcao), ("fpm", LandingRateFpm));

	/// <summary>
	/// SetProperty returns true only when the value actually changed, so IsIdle is announced only
	/// on a real change. ErrorText and HasError follow the same pattern.
	/// </summary>
	public bool IsBusy { get => _busy; set { if (SetProperty(ref _busy, value)) OnPropertyChanged(nameof(IsIdle)); } }
	public bool IsIdle => !_busy;
	public string ErrorText { get => _error; set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); } }
	/// <summary>
	/// _error starts as an empty string, so a new row shows no error until ErrorText is given text.
	/// </summary>
	public bool HasError => _error.Length > 0;
	bool _busy;
	string _error = "";

	/// <summary>
	/// Announces only the Loc-built properties. Cells covers the departure, arrival, duration and
	/// deadline text because it rebuilds them, and RouteText and AircraftLine do no Loc lookup.
	/// </summary>
	internal void RefreshLanguage()
	{
		OnPropertyChanged(nameof(TitleText));
		OnPropertyChanged(nameof(Cells));
		OnPropertyChanged(nameof(LandedText));
	}
}

public sealed class SceneryJobsDto
{
	/// <summary>
	/// Starts as an empty list, so an absent jobs field reads as no jobs.
	/// </summary>
	[JsonPropertyName("jobs")] public List<SceneryJobDto> Jobs { get; set; } = new();
	/// <summary>The backend's acceptance window is closed: it hands out no packages now.</summary>
	[JsonPropertyName("acceptanceClosed")] public bool AcceptanceClosed { get; set; }
}

public sealed class SceneryInventoryReq
{
	[JsonPropertyName("msfsFound")] public bool MsfsFound { get; set; }
	[JsonPropertyName("xplaneFound")] public bool XPlaneFound { get; set; }
	[JsonPropertyName("packages")] public List<string> Packages { get; set; } = new();
	[JsonPropertyName("msfs")] public List<string> Msfs { get; set; } = new();
	[JsonPropertyName("xplane")] public List<string> XPlane { get; set; } = new();
	/// <summary>
	/// Each inventory entry pairs an id with its own package and ICAO lists, and all of them start
	/// empty.
	/// </summary>
	[JsonPropertyName("installs")] public List<SceneryInstallInv> Installs { get; set; } = new();
}

public sealed class SceneryInstallInv
{
	[JsonPropertyName("id")] public string Id { get; set; } = "";
	[JsonPropertyName("packages")] public List<string> Packages { get; set; } = new();
	[JsonPropertyName("icaos")] public List<string> Icaos { get; set; } = new();
}

/// <summary>
/// Declared with no access modifier, so unlike the other types here it is visible only inside this
/// assembly. ResultKind stays null when the field is missing.
/// </summary>
sealed class PhotoSessionStatus
{
	[JsonPropertyName("resultKind")] public string ResultKind { get; set; }
	[JsonPropertyName("resultId")] public string? ResultId { get; set; }
	[JsonPropertyName("accepted")] public bool Accepted { get; set; }
	[JsonPropertyName("uploadEnabled")] public bool UploadEnabled { get; set; }
	[JsonPropertyName("flightNumber")] public string? FlightNumber { get; set; }
	[JsonPropertyName("departureIcao")] public string? DepartureIcao { get; set; }
	[JsonPropertyName("arrivalIcao")] public string? ArrivalIcao { get; set; }
	[JsonPropertyName("isFree")] public bool? IsFree { get; set; }
	[JsonPropertyName("status")] public string Status { get; set; } = "";
}

/// <summary>
/// Being a record with init-only properties, it is filled only at construction or deserialization
/// and compares by value. Policy and Replaces default to empty values, so a missing field never
/// leaves them null.
/// </summary>
public sealed record SopPolicyPreviewDto
{
	[JsonPropertyName("revision")] public int Revision { get; init; }
	[JsonPropertyName("policy")] public SopPolicyDto Policy { get; init; } = new();
	[JsonPropertyName("replaces")] public IReadOnlyList<SopReplacementDto> Replaces { get; init; } = [];
}

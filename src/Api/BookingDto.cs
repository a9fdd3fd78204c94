using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using ValdaTec.Localization;

namespace ValdaTec.Api;

/// <summary>Row of /api/flights/mine (main GET) AND GET /api/bids. Extra fields (route,
/// operatedAt...) are ignored by the JsonSerializerOptions(Web) used in the client.</summary>
public sealed partial class BookingDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("flightNumber")] public string FlightNumber { get; set; } = "";
    [JsonPropertyName("sopPolicy")] public SopPolicyPreviewDto? SopPolicy { get; set; }
    [JsonPropertyName("departureLat")] public double? DepartureLat { get; set; }
    [JsonPropertyName("departureLon")] public double? DepartureLon { get; set; }
    [JsonPropertyName("arrivalLat")] public double? ArrivalLat { get; set; }
    [JsonPropertyName("arrivalLon")] public double? ArrivalLon { get; set; }
    [JsonPropertyName("departureName")] public string? DepartureName { get; set; }
    [JsonPropertyName("arrivalName")] public string? ArrivalName { get; set; }
    [JsonPropertyName("category")] public string? Category { get; set; }
    [JsonPropertyName("aircraftRegistration")] public string? AircraftRegistration { get; set; }
    [JsonPropertyName("aircraftTypeCode")] public string? AircraftTypeCode { get; set; }
    [JsonPropertyName("aircraftTypeName")] public string? AircraftTypeName { get; set; }
    [JsonPropertyName("airlineIcao")] public string? AirlineIcao { get; set; }
    [JsonPropertyName("airlineName")] public string? AirlineName { get; set; }
    [JsonPropertyName("departureIcao")] public string DepartureIcao { get; set; } = "";
    [JsonPropertyName("arrivalIcao")] public string ArrivalIcao { get; set; } = "";
    [JsonPropertyName("activeSessionId")] public string? ActiveSessionId { get; set; }
    [JsonPropertyName("activeSessionStartedAt")] public DateTimeOffset? ActiveSessionStartedAt { get; set; }
    // «Где она сейчас» точь-в-точь как в веб-лайве.
    [JsonPropertyName("activeSessionLastLat")] public double? ActiveSessionLastLat { get; set; }
    [JsonPropertyName("activeSessionLastLon")] public double? ActiveSessionLastLon { get; set; }
    [JsonPropertyName("activeSessionSilentSec")] public double? ActiveSessionSilentSec { get; set; }

    /// <summary>The most recent filed session without flight report.</summary>
    [JsonPropertyName("unfiledSession")] public UnfiledSessionDto? UnfiledSession { get; set; }

    // Payload client↔server: cargo/load/distance/ETE/callsign/pax/badWx/aircraft.
    [JsonPropertyName("flyable")] public bool Flyable { get; set; } = true;
    [JsonPropertyName("paxBooked")] public int? PaxBooked { get; set; }
    [JsonPropertyName("cargoBookedKg")] public int? CargoBookedKg { get; set; }
    [JsonPropertyName("loadFactorPct")] public int? LoadFactorPct { get; set; }
    [JsonPropertyName("distanceKm")] public int? DistanceKm { get; set; }
    [JsonPropertyName("etaMinutes")] public int? EtaMinutes { get; set; }
    [JsonPropertyName("atcCallsign")] public string? AtcCallsign { get; set; }
    [JsonPropertyName("badWeather")] public bool BadWeather { get; set; }
    [JsonPropertyName("aircraftCurrentIcao")] public string? AircraftCurrentIcao { get; set; }
    [JsonPropertyName("fuelPricePerKg")] public double? FuelPricePerKg { get; set; }
    [JsonPropertyName("ferry")] public FerryDto? Ferry { get; set; }

    /// <summary>
    /// Pattern "is &gt; 0" is false for null as well as for zero or negative values, so such fields
    /// produce no cell.
    /// </summary>
    public bool HasPax => PaxBooked is > 0;
    /// <summary>
    /// Null counts fall back to 0 here, but the Has* guards keep these texts out of Cells in that
    /// case.
    /// </summary>
    public string PaxText => Loc.T("flights.val.pax", ("count", PaxBooked ?? 0));
    public bool HasCargo => CargoBookedKg is > 0;
    public string CargoText => Loc.T("flights.val.cargo", ("count", CargoBookedKg ?? 0));
    public bool HasLoad => LoadFactorPct is > 0;
    public string LoadText => Loc.T("flights.val.load", ("pct", LoadFactorPct ?? 0));
    public bool HasDistance => DistanceKm is > 0;
    public string DistanceText => Loc.T("flights.val.dist", ("count", DistanceKm ?? 0));
    public bool HasEte => EtaMinutes is > 0;
    public string EteText
    {
        get
        {
            var m = EtaMinutes ?? 0;
            // Integer split of minutes, e.g. 135 → h = 2, min = 15 → "2 h 15"-style text with
            // minutes padded to two digits; under an hour only the minutes are shown, e.g. 45.
            int h = m / 60, min = m % 60;
            return h > 0
                ? Loc.T("flights.val.eteHm", ("h", h), ("m", min.ToString("00")))
                : Loc.T("flights.val.eteM", ("m", min));
        }
    }
    /// <summary>
    /// A callsign equal to the flight number adds nothing, so the cell is hidden; this comparison
    /// is case-sensitive.
    /// </summary>
    public bool HasCallsign => !string.IsNullOrWhiteSpace(AtcCallsign) && AtcCallsign != FlightNumber;
    public string CallsignText => AtcCallsign ?? "";
    /// <summary>
    /// PAX is the default category and gets no chip; comparison is case-sensitive, so "pax" would
    /// still show one.
    /// </summary>
    public bool HasCategoryChip => !string.IsNullOrWhiteSpace(Category) && Category != "PAX";
    public string CategoryText
    {
        // Loc.T returns the key itself when no translation exists; in that case the raw server
        // category is shown instead, e.g. an unknown "MEDEVAC" displays as "MEDEVAC" rather than
        // "flights.cat.MEDEVAC".
        get { var k = "flights.cat." + Category; var v = Loc.T(k); return v == k ? Category ?? "" : v; }
    }
    public bool HasBadWeather => BadWeather;
    public string BadWeatherText => Loc.T("flights.chip.badWeather");
    public bool HasAircraftLine =>
        !string.IsNullOrWhiteSpace(AircraftRegistration) || !string.IsNullOrWhiteSpace(AircraftTypeName);
    /// <summary>
    /// Type first, then registration, skipping blank parts: "Cessna 208 · N123AB", or just one of
    /// them with no separator.
    /// </summary>
    public string AircraftLine => string.Join(" · ", new[] { AircraftTypeName, AircraftRegistration }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>The plane is physically far (World Bush Editor): it sits at another airport,
    /// so the shift will be preceded by a ferry. Only if the airport is known.</summary>
    public bool HasAircraftAway =>
        !IsWaiting && !string.IsNullOrWhiteSpace(AircraftCurrentIcao) &&
        !string.Equals(AircraftCurrentIcao, DepartureIcao, StringComparison.OrdinalIgnoreCase);
    public string AircraftAwayText =>
        Loc.T("flights.aircraftAt", ("icao", AircraftCurrentIcao ?? ""));

    /// <summary>We know where the plane is for ANY shift (not only the ferry one).</summary>
    public bool HasAircraftWhere =>
        !IsWaiting && !string.IsNullOrWhiteSpace(AircraftCurrentIcao);
    /// <summary>
    /// The dot appears either for the waiting state or when the aircraft location is known;
    /// IsWaiting suppresses HasAircraftWhere, so both never come from location alone while waiting.
    /// </summary>
    public bool HasStatusDot => IsWaiting || HasAircraftWhere;

    /// <summary>The status line under the route: the aircraft OR "waiting" (or none).
    /// Distance/ETE/callsign are no longer here - they are in the common stats area.</summary>
    public bool HasStatusLine => HasAircraftLine || IsWaiting;

    /// <summary>The warning colour: waiting or a distant plane.</summary>
    public bool IsStatusWarning => IsWaiting || HasAircraftAway;

    /// <summary>Common shift stats (pax, cargo, load, distance, ETE, callsign) in a vertical
    /// stack with dividers (to the right of the route); from the same payload fields.</summary>
    public IReadOnlyList<BookingCell> Cells
    {
        get
        {
            var raw = new List<(string L, string V)>();
            if (HasPax) raw.Add(("flights.lbl.pax", PaxText));
            if (HasCargo) raw.Add(("flights.lbl.cargo", CargoText));
            // HasLoad is referenced here; the load cell appears whenever HasLoad holds,
            // independent of HasPax/HasCargo, and LoadText shows 0% when LoadFactorPct is null.
            if (HasLoad) raw.Add(("flights.lbl.load", LoadText));
            if (HasDistance) raw.Add(("flights.lbl.dist", DistanceText));
            if (HasEte) raw.Add(("flights.lbl.ete", EteText));
            if (HasCallsign) raw.Add(("flights.lbl.callsign", CallsignText));
            // Order of the Add calls above fixes the visual order of the stack; only the first
            // built cell gets IsFirst = true, so the row with no divider above it is always
            // whichever stat is present first, not always pax.
            return raw.Select((c, i) => new BookingCell(Loc.T(c.L), c.V, !(i > 0), IsWaiting)).ToList();
        }
    }
    /// <summary>
    /// Cells rebuilds the list on every read, so this allocates and re-localizes each time the
    /// binding asks.
    /// </summary>
    public bool HasCells => Cells.Count > 0;

    /// <summary>«Aircraft not available»: ferry ordering/awaiting ETD. Bookings work as before.</summary>
    public bool IsWaiting => !Flyable;
    public string WaitingText
    {
        get
        {
            // Without ferry details only a generic waiting text is shown; with them, the arrival
            // time is converted to the local clock before formatting.
            if (Ferry is not { } f) return Loc.T("flights.waitingAircraft");
            return Loc.T("flights.waitingFerry",
                ("reg", AircraftRegistration ?? "—"), ("from", f.FromIcao), ("to", f.ToIcao),
                ("time", f.ArriveAt.ToLocalTime().ToString("HH:mm")));
        }
    }
}

/// <summary>A table cell: a common-stat label and a value with the hero mono treatment.</summary>
public sealed record BookingCell(string Label, string Value, bool IsFirst, bool IsWaiting);

public sealed class FerryDto
{
    [JsonPropertyName("fromIcao")] public string FromIcao { get; set; } = "";
    [JsonPropertyName("toIcao")] public string ToIcao { get; set; } = "";
    /// <summary>
    /// Non-nullable: if the server omits it, the default DateTimeOffset is used and formatted as-is
    /// in WaitingText.
    /// </summary>
    [JsonPropertyName("arriveAt")] public DateTimeOffset ArriveAt { get; set; }
}

/// <summary>GET /aircraft categories map: WTC + an advisory suggestion + a confident mismatch.</summary>
public sealed class AircraftCategoryDto
{
    /// <summary>
    /// Defaults mark a category entry the server sent without details as "unknown" with source
    /// "none".
    /// </summary>
    [JsonPropertyName("category")] public string Category { get; set; } = "unknown";
    [JsonPropertyName("source")] public string Source { get; set; } = "none";
    [JsonPropertyName("wtc")] public string? Wtc { get; set; }
    [JsonPropertyName("overspeedIasKt")] public double? OverspeedIasKt { get; set; }
    [JsonPropertyName("mismatch")] public AircraftMismatchDto? Mismatch { get; set; }
}

/// <summary>Sim aircraft ≠ the flown shift's expected one (server: normalizeAircraftShiftMismatch).
/// Only when confident; client only highlights Detected vs Expected.</summary>
public sealed class AircraftMismatchDto
{
    [JsonPropertyName("confident")] public bool Confident { get; set; }
    [JsonPropertyName("simCode")] public string? SimCode { get; set; }
    [JsonPropertyName("cabin")] public FlownCabinDto? Cabin { get; set; }
    [JsonPropertyName("detected")] public string Detected { get; set; } = "";
    [JsonPropertyName("flownCode")] public string FlownCode { get; set; } = "";
    [JsonPropertyName("expected")] public string Expected { get; set; } = "";
    [JsonPropertyName("expectedCode")] public string ExpectedCode { get; set; } = "";
    [JsonPropertyName("expectedSeats")] public int? ExpectedSeats { get; set; }
    [JsonPropertyName("expectedName")] public string? ExpectedName { get; set; }
    [JsonPropertyName("expectedNameEn")] public string? ExpectedNameEn { get; set; }
}

public sealed class FlownCabinDto
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("seats")] public int? Seats { get; set; }
    [JsonPropertyName("cargoKg")] public int? CargoKg { get; set; }
}

/// <summary>A filed session that has not been described yet; the pilot can return to it within
/// a DEVELOPERS-page window instead of losing the shift link.</summary>
public sealed class UnfiledSessionDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("startedAt")] public DateTimeOffset? StartedAt { get; set; }
    [JsonPropertyName("endedAt")] public DateTimeOffset? EndedAt { get; set; }
    [JsonPropertyName("landed")] public bool Landed { get; set; }
}

public sealed class SessionDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("sopSnapshot")] public SopSnapshotDto? SopSnapshot { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("sopTelemetryVersion")] public int? SopTelemetryVersion { get; set; }
    /// <summary>
    /// Deserialized as DateTime, unlike the DateTimeOffset fields on BookingDto, so any offset in
    /// the JSON is not kept as a separate value.
    /// </summary>
    [JsonPropertyName("startedAt")] public DateTime? StartedAt { get; set; }
    [JsonPropertyName("startedOver")] public bool StartedOver { get; set; }
}

/// <summary>GET /api/sessions/active: the server's view of the user's live session after restart/update.</summary>
public sealed class SessionStateDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("userId")] public string? UserId { get; set; }
    [JsonPropertyName("bookingId")] public string? BookingId { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("sopSnapshot")] public SopSnapshotDto? SopSnapshot { get; set; }
    [JsonPropertyName("sopTelemetryVersion")] public int? SopTelemetryVersion { get; set; }

    // SOP monitor: point count, latest SOP status and learned violations for logs/supervision.
    [JsonPropertyName("sopSamplesCount")] public int SopSamplesCount { get; set; }
    [JsonPropertyName("sopAssessment")] public SopAssessmentDto? SopAssessment { get; set; }

    // Restore-time shift self-check: without this, a shift link can carry the wrong
    // shift_id/session id into the client on the way to the server.
    [JsonPropertyName("isFree")] public bool IsFree { get; set; }
    [JsonPropertyName("bookingStatus")] public string? BookingStatus { get; set; }

    /// <summary>Live updater: the flight already ended on the server (shift closed), the client must stop.</summary>
    [JsonPropertyName("endReason")] public string? EndReason { get; set; }
    [JsonPropertyName("startedAt")] public DateTime? StartedAt { get; set; }
    [JsonPropertyName("nextSeq")] public int? NextSeq { get; set; }
    [JsonPropertyName("pointsCount")] public int PointsCount { get; set; }

    /// <summary>Aircraft fuel (kg) at take-off: .FLT fuel-start snapshot ?? live cruise capture.</summary>
    [JsonPropertyName("fuelStartKg")] public double? FuelStartKg { get; set; }

    /// <summary>Last real fuel quantity (kg), post-landing it is the "landing fuel".</summary>
    [JsonPropertyName("fuelEndKg")] public double? FuelEndKg { get; set; }

    /// <summary>Flight time: .FLT → adaptive GSaving → wall-clock from startedAt.</summary>
    [JsonPropertyName("flownSec")] public double? FlownSec { get; set; }

    /// <summary>Violations already known server-side from the finalized summaryBlocks.</summary>
    [JsonPropertyName("violations")] public List<string>? Violations { get; set; }

    /// <summary>Snap the final position to the nearest airport at track/close
    /// (zero base sync): the server sends the destination coords (we trust this server
    /// side data). Only for the landing zone (±40 nm from arrivalIcao).</summary>
    [JsonPropertyName("arrivalIcao")] public string? ArrivalIcao { get; set; }
    [JsonPropertyName("arrivalElevationFt")] public double? ArrivalElevationFt { get; set; }
    [JsonPropertyName("departureIcao")] public string? DepartureIcao { get; set; }
    [JsonPropertyName("arrivalLat")] public double? ArrivalLat { get; set; }
    [JsonPropertyName("arrivalLon")] public double? ArrivalLon { get; set; }

    /// <summary>The plan curve (as agreed with the server).</summary>
    [JsonPropertyName("plannedCruiseAltFt")] public double? PlannedCruiseAltFt { get; set; }
    /// <summary>
    /// Each inner array is a profile point; the shape of each point is defined by the server
    /// agreement.
    /// </summary>
    [JsonPropertyName("altProfile")] public List<double[]>? AltProfile { get; set; }
}

/// <summary>The suggestion of a booking inside route-detection. The server
/// matches the detected route against the schedule of the last 14 days and suggests a shift.</summary>
public sealed class SuggestBookingDto
{
    /// <summary>
    /// Null when the server has no matching shift to suggest.
    /// </summary>
    [JsonPropertyName("booking")] public SuggestedBooking? Booking { get; set; }
}

/// <summary>The main fields of the suggested booking. The rest of the JSON (schedule,
/// pax, cargo) is ignored: only what the header badge needs.</summary>
public sealed class SuggestedBooking
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("flightNumber")] public string? FlightNumber { get; set; }
    [JsonPropertyName("departureIcao")] public string? DepartureIcao { get; set; }
    [JsonPropertyName("arrivalIcao")] public string? ArrivalIcao { get; set; }
}

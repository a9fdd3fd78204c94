// Stand-in for the backend: bookings and flight sessions — start, state, telemetry, track
// batches and the recovery skip, preview, filing, abandon/discard and unfiled flights.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static ValdaTec.Stubs.ApiServer.StandInServer;

namespace ValdaTec.Stubs.ApiServer;

static class SessionSection
{
    /// <summary>Batches with more points than this are refused with 413.</summary>
    public const int MaxPoints = 500;
    const int MaxEvents = 300, MaxSop = 2400;
    static readonly TimeSpan FileableFor = TimeSpan.FromDays(7);

    internal static readonly object Sop = new {
        schemaVersion = 1, status = "unknown", score = (double?)null, policyRevision = (int?)null,
        coveragePct = 0.0, rules = Array.Empty<object>(),
    };

    public static void Map(RouteGroupBuilder t, Store store)
    {
        var st = store.S;

        t.MapGet("/bookings", (HttpContext c) => {
            var me = Me(c);
            lock (store.Gate)
            {
                var list = new JsonArray();
                foreach (var seed in store.SeedArray("bookings").OfType<JsonObject>())
                {
                    var id = seed.Str("id") ?? "";
                    if (BookingStatus(store, id) != "BOOKED") continue;
                    var b = seed.DeepClone().AsObject();
                    var mine = Mine(st, me).Where(s => s.BookingId == id).OrderByDescending(s => s.StartedAt).ToList();
                    if (mine.FirstOrDefault(s => s.Status == "ACTIVE") is { } a)
                    {
                        b["activeSessionId"] = a.Id;
                        b["activeSessionStartedAt"] = a.StartedAt;
                        b["activeSessionLastLat"] = a.Telemetry.Num("lat");
                        b["activeSessionLastLon"] = a.Telemetry.Num("lon");
                        b["activeSessionSilentSec"] = (DateTime.UtcNow - (a.TelemetryAt ?? a.StartedAt)).TotalSeconds;
                    }
                    if (mine.FirstOrDefault(Unfiled) is { } u)
                        b["unfiledSession"] = new JsonObject {
                            ["id"] = u.Id, ["startedAt"] = u.StartedAt, ["endedAt"] = u.EndedAt, ["landed"] = u.LandedAt != null,
                        };
                    list.Add(b);
                }
                return Results.Json(list);
            }
        });

        t.MapPost("/sessions", async (HttpContext c) => {
            var b = await Body(c);
            var me = Me(c);
            lock (store.Gate)
            {
                var booking = Booking(store, b.Str("bookingId"));
                if (booking == null) return Err(404, "BOOKING_NOT_FOUND", "Unknown booking");
                var bookingId = booking.Str("id")!;
                if (BookingStatus(store, bookingId) != "BOOKED") return Err(409, "BOOKING_NOT_AVAILABLE", "The booking is no longer open");
                var open = Mine(st, me).Where(s => s.BookingId == bookingId && Resumable(s)).MaxBy(s => s.StartedAt);
                var recoveryId = b.Str("recoverySessionId");
                if (recoveryId != null && (open == null || open.Id != recoveryId || !SameTime(open, b.Time("recoveryStartedAt"))))
                    return Err(409, "RECOVERY_MISMATCH", "The flight attempt to recover is no longer open");
                var startedOver = false;
                if (open != null && (recoveryId != null || b.Bool("resume") == true))
                {
                    open.Status = "ACTIVE";
                    open.EndReason = null;
                    open.EndedAt = null;
                }
                else
                {
                    if (open is { Status: "ACTIVE" }) { End(open, "ABANDONED", "RESTARTED"); startedOver = true; }
                    open = NewSession(st, me, bookingId, false, b);
                }
                store.Save();
                return Results.Json(new {
                    id = open.Id, status = open.Status, startedAt = open.StartedAt, startedOver,
                    sopSnapshot = (object?)null, sopTelemetryVersion = (int?)null,
                });
            }
        });

        t.MapPost("/free/sessions", async (HttpContext c) => {
            var b = await Body(c);
            var me = Me(c);
            lock (store.Gate)
            {
                var s = Mine(st, me).Where(s => s.IsFree && s.Status == "ACTIVE").MaxBy(s => s.StartedAt);
                var created = s == null;
                if (s == null)
                {
                    s = NewSession(st, me, null, true, b);
                    s.DepartureIcao = b.Num("lat") is double lat && b.Num("lon") is double lon ? Nearest(store, lat, lon) : null;
                    s.AircraftIcao = b.Str("aircraftIcao");
                    store.Save();
                }
                return Results.Json(new {
                    id = s.Id, created, status = s.Status, startedAt = s.StartedAt,
                    freeDepartureIcao = s.DepartureIcao, freeArrivalIcao = (string?)null, freeAircraftIcao = s.AircraftIcao,
                    freeFlightNumber = (string?)null, freeRouteSource = s.DepartureIcao == null ? null : "position",
                });
            }
        });

        t.MapGet("/free/suggest-booking", (HttpContext c) => {
            var me = Me(c);
            lock (store.Gate)
            {
                var s = Mine(st, me).Where(s => s.IsFree && s.Status == "ACTIVE").MaxBy(s => s.StartedAt);
                var arrival = s == null ? null : Arrival(store, s);
                var match = s?.DepartureIcao == null ? null : store.SeedArray("bookings").OfType<JsonObject>()
                    .Where(b => b.Str("departureIcao") == s.DepartureIcao && BookingStatus(store, b.Str("id") ?? "") == "BOOKED")
                    .OrderByDescending(b => arrival != null && b.Str("arrivalIcao") == arrival).FirstOrDefault();
                return Results.Json(new {
                    booking = match == null ? null : new {
                        id = match.Str("id"), flightNumber = match.Str("flightNumber"),
                        departureIcao = match.Str("departureIcao"), arrivalIcao = match.Str("arrivalIcao"),
                    },
                });
            }
        });

        t.MapGet("/sessions/{id}", (string id, HttpContext c) => {
            lock (store.Gate)
            {
                if (Find(st, c, id) is not { } s) return NotFound();
                var booking = Booking(store, s.BookingId);
                return Results.Json(new {
                    id = s.Id, userId = s.UserId, bookingId = s.BookingId, status = s.Status,
                    sopSnapshot = (object?)null, sopTelemetryVersion = (int?)null, sopSamplesCount = s.SopSamplesCount,
                    sopAssessment = (object?)null, isFree = s.IsFree,
                    bookingStatus = s.BookingId == null ? null : BookingStatus(store, s.BookingId),
                    endReason = s.EndReason, startedAt = s.StartedAt, nextSeq = s.NextSeq, pointsCount = s.PointsCount,
                    fuelStartKg = s.FuelStartKg, fuelEndKg = s.FuelEndKg,
                    flownSec = ((s.EndedAt ?? DateTime.UtcNow) - s.StartedAt).TotalSeconds, violations = s.Violations,
                    arrivalIcao = booking.Str("arrivalIcao"), arrivalElevationFt = booking.Num("arrivalElevationFt"),
                    departureIcao = booking.Str("departureIcao") ?? s.DepartureIcao,
                    arrivalLat = booking.Num("arrivalLat"), arrivalLon = booking.Num("arrivalLon"),
                    plannedCruiseAltFt = booking.Num("plannedCruiseAltFt"), altProfile = (object?)null,
                });
            }
        });

        t.MapPost("/sessions/{id}/telemetry", async (string id, HttpContext c) => {
            var b = await Body(c);
            lock (store.Gate)
            {
                var s = Find(st, c, id);
                if (Guard(s, b) is { } refused) return refused;
                if (s!.Status != "ACTIVE") return Err(409, "SESSION_CLOSED", "The session is closed");
                var now = DateTime.UtcNow;
                s.Telemetry = b;
                s.TelemetryAt = now;
                s.FirstLat ??= b.Num("lat");
                s.FirstLon ??= b.Num("lon");
                if (b.Num("fuelKg") is double fuel) { s.FuelStartKg ??= fuel; s.FuelEndKg = fuel; }
                if (b.Str("violation") is { Length: > 0 } v && !s.Violations.Contains(v)) s.Violations.Add(v);
                if ((b["touchdown"].Int("fpm") ?? b.Int("touchdownFpm")) is int fpm)
                {
                    s.LandingFpm = Math.Abs(fpm);
                    s.LandingG = b["touchdown"].Num("gforce") ?? b.Num("touchdownGforce");
                    s.LandedAt = now;
                }
                store.Save();
                return Results.Ok();
            }
        });

        t.MapPost("/sessions/{id}/track", async (string id, HttpContext c) => {
            var b = await Body(c);
            lock (store.Gate)
            {
                var s = Find(st, c, id);
                if (Guard(s, b) is { } refused) return refused;
                // A recovery may still deliver the tail of a session the pilot left recoverably.
                if (s!.Status != "ACTIVE" && !(Resumable(s) && b.Time("recoveryStartedAt") != null))
                    return Err(400, "SESSION_CLOSED", "The session is closed");
                if (Batch(b) is not { } batch || b.Int("seq") is not int seq || seq < 0)
                    return Err(400, "BAD_BATCH", "Malformed track batch");
                int points = batch["points"]!.AsArray().Count, sop = batch["sop"]!.AsArray().Count;
                if (points > MaxPoints || batch["events"]!.AsArray().Count > MaxEvents || sop > MaxSop)
                    return Err(413, "BATCH_TOO_LARGE", $"At most {MaxPoints} points, {MaxEvents} events and {MaxSop} samples per batch");
                var dropped = new { points = 0, events = 0, sop = 0 };
                // A repeat of an accepted seq is acknowledged; exact only when it is the same batch.
                if (seq < s.NextSeq)
                    return Results.Json(new {
                        ok = true, dropped,
                        exactAccepted = s.Batches.TryGetValue(seq, out var old) && JsonNode.DeepEquals(old, batch),
                    });
                if (seq > s.NextSeq) return Err(409, "TRACK_SEQ_GAP", $"Expected track batch {s.NextSeq}, got {seq}");
                s.Batches[seq] = batch;
                s.NextSeq++;
                s.PointsCount += points;
                s.SopSamplesCount += sop;
                store.Save();
                return Results.Json(new { ok = true, exactAccepted = true, dropped });
            }
        });

        t.MapPost("/sessions/{id}/track-skip-snapshot", async (string id, HttpContext c) => {
            var b = await Body(c);
            lock (store.Gate)
            {
                if (Find(st, c, id) is not { } s) return NotFound();
                var seq = b.Int("seq") ?? -1;
                if (!SameTime(s, b.Time("recoveryStartedAt")) || seq < 0 || seq > s.NextSeq)
                    return Err(409, "TRACK_SKIP_CONFLICT", "No such track batch in this flight attempt");
                var saved = Saved(s, seq);
                return Results.Json(new { points = saved["points"], events = saved["events"], sop = saved["sop"], snapshotHash = Hash(s, seq) });
            }
        });

        t.MapPost("/sessions/{id}/track-skip-confirm", async (string id, HttpContext c) => {
            var b = await Body(c);
            lock (store.Gate)
            {
                if (Find(st, c, id) is not { } s) return NotFound();
                var seq = b.Int("seq") ?? -1;
                var hash = b.Str("snapshotHash") ?? "";
                if (s.Skipped.TryGetValue(seq, out var done) && done == hash)
                    return Results.Json(new { ok = true, seq, snapshotHash = hash });
                if (!SameTime(s, b.Time("recoveryStartedAt")) || seq != s.NextSeq || b.Bool("confirmed") != true || hash != Hash(s, seq))
                    return Err(409, "TRACK_SKIP_CONFLICT", "The server's track changed since the snapshot");
                s.Skipped[seq] = hash;
                s.NextSeq++;
                store.Save();
                return Results.Json(new { ok = true, seq, snapshotHash = hash });
            }
        });

        foreach (var prefix in new[] { "/sessions", "/free/sessions" })
        {
            t.MapPost(prefix + "/{id}/preview", async (string id, HttpContext c) => {
                var b = await Body(c);
                lock (store.Gate)
                {
                    if (Find(st, c, id) is not { } s) return NotFound();
                    var f = FlightOf(s, b);
                    var (score, grade, xp) = Grading.Grade(f);
                    var booking = Booking(store, s.BookingId);
                    var fuel = s.FuelStartKg - s.FuelEndKg is double used ? (int?)Math.Round(used) : null;
                    var price = booking.Num("fuelPricePerKg");
                    var distance = booking.Int("distanceKm") ?? (s.FirstLat is double la && s.FirstLon is double lo
                        && s.Telemetry.Num("lat") is double la2 && s.Telemetry.Num("lon") is double lo2
                            ? (int)Math.Round(Nm(la, lo, la2, lo2) * 1.852) : 0);
                    return Results.Json(new {
                        sopAssessment = Sop, scoreTotal = score, grade, xpAwarded = xp, landingRateFpm = f.Fpm ?? 0,
                        landingGforce = f.G, landingLoadFactor = f.LoadFactor, flightTimeMin = f.Minutes,
                        fuelUsedKg = fuel, fuelBurnedKg = fuel, costFuel = fuel * price, fuelPricePerKg = price,
                        distanceKm = distance, violationsCount = f.Violations.Count, diversion = (object?)null,
                    });
                }
            });

            t.MapPost(prefix + "/{id}/complete", async (string id, HttpContext c) => {
                var b = await Body(c);
                lock (store.Gate)
                {
                    var s = Find(st, c, id);
                    if (Guard(s, b) is { } refused) return refused;
                    if (s!.PirepId != null) return Results.Json(Result(st.Pireps.First(p => p.Id == s.PirepId)));
                    if (s.EndReason is "DISCARD" or "RESTARTED") return Err(409, "COMPLETE_SESSION_FINISHED", "The session has ended without a report");
                    if ((b.Int("recoveryNextSeq") ?? b.Int("nextSeq")) > s.NextSeq)
                        return Err(409, "TRACK_INCOMPLETE", $"The server holds the track up to batch {s.NextSeq}");
                    // Without flight data the session ends unfiled; the pilot may file it later.
                    if (b["flightTimeMin"] == null)
                    {
                        if (b.Time("startedAt") is { } started && !SameTime(s, started))
                            return Err(409, "RECOVERY_MISMATCH", "Another attempt of this flight");
                        if (s.Status != "COMPLETED") End(s, "COMPLETED", null);
                        store.Save();
                        return Results.Json(new { id = "", sopAssessment = Sop, scoreTotal = 0, grade = "", xpAwarded = 0, netProfit = (string?)null });
                    }
                    var pirep = File(store, s, FlightOf(s, b));
                    store.Save();
                    return Results.Json(Result(pirep));
                }
            });
        }

        t.MapPost("/sessions/{id}/abandon", async (string id, HttpContext c) => {
            var b = await Body(c);
            lock (store.Gate)
            {
                var s = Find(st, c, id);
                if (Guard(s, b) is { } refused) return refused;
                if (s!.Status == "COMPLETED") return Err(409, "SESSION_CLOSED", "The session is already completed");
                if (s.Status == "ACTIVE") { End(s, "ABANDONED", "PILOT_ABANDON"); store.Save(); }
                return Results.Ok();
            }
        });

        t.MapPost("/sessions/{id}/discard", async (string id, HttpContext c) => {
            var b = await Body(c);
            lock (store.Gate)
            {
                var s = Find(st, c, id);
                if (Guard(s, b) is { } refused) return refused;
                if (s!.PirepId != null) return Err(409, "SESSION_CLOSED", "The flight is already filed");
                End(s, "ABANDONED", "DISCARD");
                store.Save();
                return Results.Ok();
            }
        });

        t.MapGet("/unfiled", (HttpContext c) => {
            var me = Me(c);
            lock (store.Gate)
            {
                var flights = Mine(st, me).Where(s => Unfiled(s) && s.EndedAt + FileableFor > DateTime.UtcNow)
                    .OrderByDescending(s => s.StartedAt).Select(s => {
                        var booking = Booking(store, s.BookingId);
                        return new {
                            id = s.Id, startedAt = s.StartedAt, endedAt = s.EndedAt, landedAt = s.LandedAt, isFree = s.IsFree,
                            bookingId = s.BookingId, flightNumber = booking.Str("flightNumber"),
                            departureIcao = booking.Str("departureIcao") ?? s.DepartureIcao,
                            arrivalIcao = booking.Str("arrivalIcao") ?? Arrival(store, s),
                            aircraftTypeCode = booking.Str("aircraftTypeCode") ?? s.AircraftIcao,
                            aircraftTypeName = booking.Str("aircraftTypeName"), aircraftRegistration = booking.Str("aircraftRegistration"),
                            flightTimeMin = Minutes(s), landingRateFpm = s.LandingFpm ?? 0, fileableUntil = s.EndedAt + FileableFor,
                        };
                    }).ToList();
                return Results.Json(new { flights });
            }
        });

        t.MapPost("/unfiled/{id}/file", (string id, HttpContext c) => {
            lock (store.Gate)
            {
                if (Find(st, c, id) is not { } s || !Unfiled(s)) return Err(404, "NOT_UNFILED", "No unfiled flight with this id");
                var pirep = File(store, s, FlightOf(s, new JsonObject()));
                store.Save();
                return Results.Json(Result(pirep));
            }
        });
    }

    static IResult NotFound() => Err(404, "SESSION_NOT_FOUND", "Unknown session");

    static IEnumerable<Session> Mine(State st, User me) => st.Sessions.Values.Where(s => s.UserId == me.Id);

    static Session? Find(State st, HttpContext c, string id) =>
        st.Sessions.TryGetValue(id, out var s) && s.UserId == Me(c).Id ? s : null;

    /// <summary>404 for an unknown session, 409 when the body names another attempt of it.</summary>
    static IResult? Guard(Session? s, JsonObject body) =>
        s == null ? NotFound()
        : body.Time("recoveryStartedAt") is { } t && !SameTime(s, t) ? Err(409, "RECOVERY_MISMATCH", "Another attempt of this flight")
        : null;

    static bool SameTime(Session s, DateTime? t) => t is { } v && Math.Abs((v - s.StartedAt).TotalMilliseconds) < 1;

    static bool Resumable(Session s) =>
        s.Status == "ACTIVE" || s.Status == "ABANDONED" && s.EndReason is "PILOT_ABANDON" or "CRON_SILENCE";

    static bool Unfiled(Session s) => s.PirepId == null
        && (s.Status == "COMPLETED" || s.Status == "ABANDONED" && s.EndReason == "PILOT_ABANDON" && s.LandedAt != null);

    static int Minutes(Session s) => (int)((s.EndedAt ?? DateTime.UtcNow) - s.StartedAt).TotalMinutes;

    static void End(Session s, string status, string? reason)
    {
        s.Status = status;
        s.EndReason = reason;
        s.EndedAt = DateTime.UtcNow;
    }

    static Session NewSession(State st, User me, string? bookingId, bool free, JsonObject b)
    {
        var now = DateTime.UtcNow;
        var s = new Session {
            Id = Guid.NewGuid().ToString("D"), UserId = me.Id, BookingId = bookingId, IsFree = free,
            StartedAt = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc),
            FirstLat = b.Num("lat"), FirstLon = b.Num("lon"),
        };
        st.Sessions[s.Id] = s;
        return s;
    }

    internal static JsonObject? Booking(Store store, string? id) =>
        id == null ? null : store.SeedArray("bookings").OfType<JsonObject>().FirstOrDefault(b => b.Str("id") == id);

    internal static string BookingStatus(Store store, string id) => store.S.BookingStatus.GetValueOrDefault(id, "BOOKED");

    /// <summary>The known airport (from the bookings' ends) within 5 nm of a position.</summary>
    internal static string? Nearest(Store store, double lat, double lon) => store.SeedArray("bookings").OfType<JsonObject>()
        .SelectMany(b => new[] { (b.Str("departureIcao"), b.Num("departureLat"), b.Num("departureLon")), (b.Str("arrivalIcao"), b.Num("arrivalLat"), b.Num("arrivalLon")) })
        .Where(a => a.Item2 != null && a.Item3 != null)
        .Select(a => (a.Item1, Nm: Nm(lat, lon, a.Item2!.Value, a.Item3!.Value)))
        .Where(a => a.Nm <= 5).OrderBy(a => a.Nm).Select(a => a.Item1).FirstOrDefault();

    static string? Arrival(Store store, Session s) =>
        s.Telemetry.Num("lat") is double lat && s.Telemetry.Num("lon") is double lon ? Nearest(store, lat, lon) : null;

    /// <summary>Reads a flight from a preview or complete body, filling gaps from the session.</summary>
    static Grading.Flight FlightOf(Session s, JsonObject b)
    {
        var last = (b["touchdowns"] as JsonArray)?.LastOrDefault();
        var violations = s.Violations.Union((b["violations"] as JsonArray ?? new JsonArray()).Select(v => v?.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null)
            .OfType<string>()).ToList();
        var fpm = b.Int("landingRateFpm") ?? last.Int("fpm") ?? s.LandingFpm;
        return new Grading.Flight(b.Int("flightTimeMin") ?? Minutes(s), fpm is int r ? Math.Abs(r) : null,
            b.Num("landingGforce") ?? last.Num("g") ?? s.LandingG, b.Num("landingLoadFactor") ?? last.Num("n"),
            violations, b.Bool("crashed") == true);
    }

    /// <summary>Files the flight: a graded report in the history, the session and booking completed.</summary>
    static Pirep File(Store store, Session s, Grading.Flight f)
    {
        var (score, grade, xp) = Grading.Grade(f);
        var booking = Booking(store, s.BookingId);
        var p = new Pirep {
            Id = Guid.NewGuid().ToString("D"), SessionId = s.Id, UserId = s.UserId, Kind = s.IsFree ? "free" : "pirep",
            CreatedAt = DateTime.UtcNow, Departure = booking.Str("departureIcao") ?? s.DepartureIcao,
            Arrival = booking.Str("arrivalIcao") ?? Arrival(store, s), Number = booking.Str("flightNumber"),
            Aircraft = booking.Str("aircraftTypeCode") ?? s.AircraftIcao ?? s.Telemetry.Str("simAircraftIcao"),
            FlightTimeMin = f.Minutes, LandingFpm = f.Fpm, LandingG = f.G, Score = score, Grade = grade, Xp = xp,
            Crashed = f.Crashed, Violations = f.Violations.Count,
        };
        store.S.Pireps.Add(p);
        s.PirepId = p.Id;
        if (s.Status != "COMPLETED") End(s, "COMPLETED", null);
        if (s.BookingId != null) store.S.BookingStatus[s.BookingId] = "COMPLETED";
        return p;
    }

    static object Result(Pirep p) =>
        new { id = p.Id, sopAssessment = Sop, scoreTotal = p.Score, grade = p.Grade, xpAwarded = p.Xp, netProfit = (string?)null };

    /// <summary>A checked copy {points, events, sop} of a track batch; null when malformed.</summary>
    static JsonObject? Batch(JsonObject b)
    {
        static bool Numbers(JsonNode? n, bool nulls) => n is JsonArray a
            && a.All(x => x == null ? nulls : x.GetValueKind() == JsonValueKind.Number);
        var points = b["points"] ?? new JsonArray();
        var events = b["events"] ?? new JsonArray();
        var sop = b["sop"] is JsonObject o ? o["samples"] ?? new JsonArray() : b["sop"] ?? new JsonArray();
        if (points is not JsonArray p || !p.All(x => Numbers(x, false))) return null;
        if (events is not JsonArray e || !e.All(x => x.Num("t") != null && x.Str("type") != null)) return null;
        if (sop is not JsonArray q || !q.All(x => Numbers(x, true))) return null;
        return new JsonObject { ["points"] = p.DeepClone(), ["events"] = e.DeepClone(), ["sop"] = q.DeepClone() };
    }

    static JsonObject Saved(Session s, int seq) => s.Batches.TryGetValue(seq, out var b)
        ? b : new JsonObject { ["points"] = new JsonArray(), ["events"] = new JsonArray(), ["sop"] = new JsonArray() };

    /// <summary>Hash of what the server holds for one seq of this attempt, and how far it got.</summary>
    static string Hash(Session s, int seq) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{s.Id}|{s.StartedAt:O}|{s.NextSeq}|{seq}|{Saved(s, seq).ToJsonString()}"))).ToLowerInvariant();
}

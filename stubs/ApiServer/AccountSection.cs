// Stand-in for the backend: the pilot's profile (/me), flight history with its photos, and the
// aircraft category table.
using System.Text.Json;
using System.Text.Json.Nodes;
using static ValdaTec.Stubs.ApiServer.StandInServer;

namespace ValdaTec.Stubs.ApiServer;

static class AccountSection
{
    const int PageSize = 20, MaxPhotos = 10, MaxPhotoBytes = 524288;

    public static void Map(RouteGroupBuilder t, Store store)
    {
        var st = store.S;

        t.MapGet("/me", (HttpContext c) => {
            var me = Me(c);
            lock (store.Gate)
            {
                var pireps = Pireps(st, me);
                var xp = pireps.Sum(p => p.Xp);
                var ranks = store.SeedArray("ranks").OfType<JsonObject>().OrderBy(r => r.Int("minXp") ?? 0).ToList();
                var rank = ranks.LastOrDefault(r => (r.Int("minXp") ?? 0) <= xp);
                var next = ranks.FirstOrDefault(r => (r.Int("minXp") ?? 0) > xp);
                int from = rank.Int("minXp") ?? 0, to = next.Int("minXp") ?? 0;
                var landed = pireps.Where(p => p.LandingFpm != null && !p.Crashed).ToList();
                var airline = store.Seed["airline"];
                return Results.Json(new {
                    userId = me.Id, pilotName = me.Name, callsign = me.Callsign,
                    rank = rank == null ? null : new { key = rank.Str("key"), title = rank.Str("title"), minXp = from },
                    nextRank = next == null ? null : new { title = next.Str("title"), minXp = to, minFlights = next.Int("minFlights"), minHours = next.Num("minHours") },
                    rankProgress = next == null ? 1.0 : (xp - from) / (double)(to - from),
                    totalXp = xp, totalHours = Math.Round(pireps.Sum(p => p.FlightTimeMin) / 60.0, 1),
                    totalFlights = pireps.Count, totalLandings = landed.Count, memberSince = me.CreatedAt,
                    airline = airline == null ? null : new { name = airline.Str("name"), icao = airline.Str("icao") },
                    recentScores = pireps.Take(5).Select(p => new { id = p.Id, at = p.CreatedAt, score = p.Score, grade = p.Grade }),
                    avgScore = pireps.Count == 0 ? null : (int?)Math.Round(pireps.Average(p => p.Score)),
                    avgLandingFpm = landed.Count == 0 ? null : (int?)Math.Round(landed.Average(p => p.LandingFpm!.Value)),
                    bestLandingFpm = landed.Min(p => p.LandingFpm),
                    flights30d = pireps.Count(p => p.CreatedAt > DateTime.UtcNow.AddDays(-30)),
                    locale = c.Request.Headers["X-Locale"].FirstOrDefault(),
                });
            }
        });

        // Newest first; the cursor is the id of the last flight of the previous page.
        t.MapGet("/history", (string? after, HttpContext c) => {
            lock (store.Gate)
            {
                var all = Pireps(st, Me(c));
                var start = after == null ? 0 : all.FindIndex(p => p.Id == after) + 1;
                if (start == 0 && after != null) return Err(400, "BAD_CURSOR", "Unknown history cursor");
                var page = all.Skip(start).Take(PageSize).ToList();
                return Results.Json(new {
                    items = page.Select(p => new {
                        id = p.Id, kind = p.Kind, createdAt = p.CreatedAt, departure = p.Departure, arrival = p.Arrival,
                        duration = p.FlightTimeMin * 60, aircraft = p.Aircraft, number = p.Number,
                        photos = st.Photos.Count(f => f.SessionId == p.SessionId), scoreTotal = p.Score, grade = p.Grade,
                        status = p.Status, landingRateFpm = p.LandingFpm, notCounted = p.Crashed, mayShare = !p.Crashed,
                        sessionId = p.SessionId,
                    }),
                    next = start + page.Count < all.Count ? page[^1].Id : null,
                });
            }
        });

        t.MapPost("/sessions/{id}/photos/{photoId}", async (string id, string photoId, HttpContext c) => {
            if (!Guid.TryParse(photoId, out var pid)) return Err(400, "BAD_PHOTO", "Bad photo id");
            var file = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync()).Files["file"] : null;
            if (file == null || file.Length == 0) return Err(400, "BAD_PHOTO", "No photo in the form field \"file\"");
            if (file.Length > MaxPhotoBytes) return Err(413, "PHOTO_TOO_LARGE", "A photo may have at most 512 KiB");
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            lock (store.Gate)
            {
                if (!st.Sessions.TryGetValue(id, out var s) || s.UserId != Me(c).Id) return Err(404, "SESSION_NOT_FOUND", "Unknown session");
                if (Filed(st, s) is not { Crashed: false })
                    return Err(409, "PHOTOS_NOT_AVAILABLE", "Photos are taken once the flight is accepted");
                var key = pid.ToString("D");
                if (!st.Photos.Any(p => p.Id == key) && st.Photos.Count(p => p.SessionId == s.Id) >= MaxPhotos)
                    return Err(409, "PHOTO_LIMIT", $"At most {MaxPhotos} photos per flight");
                Directory.CreateDirectory(store.PhotosDir);
                File.WriteAllBytes(Path.Combine(store.PhotosDir, key + ".jpg"), bytes.ToArray());
                st.Photos.RemoveAll(p => p.Id == key);
                st.Photos.Add(new Photo { Id = key, SessionId = s.Id, Bytes = bytes.Length });
                store.Save();
                return Results.Ok();
            }
        }).DisableAntiforgery();

        t.MapGet("/sessions/{id}/photos/status", (string id, HttpContext c) => {
            lock (store.Gate)
            {
                if (!st.Sessions.TryGetValue(id, out var s) || s.UserId != Me(c).Id) return Err(404, "SESSION_NOT_FOUND", "Unknown session");
                var p = Filed(st, s);
                var accepted = p is { Crashed: false };
                return Results.Json(new {
                    resultKind = p?.Kind, resultId = p?.Id, accepted,
                    uploadEnabled = accepted && st.Photos.Count(f => f.SessionId == s.Id) < MaxPhotos,
                    flightNumber = p?.Number, departureIcao = p?.Departure, arrivalIcao = p?.Arrival, isFree = s.IsFree,
                    status = p?.Status ?? s.Status,
                });
            }
        });

        t.MapGet("/history/{kind}/{id}/photos", (string kind, string id, HttpContext c) => {
            lock (store.Gate)
            {
                if (Flight(st, c, kind, id) is not { } p) return Err(404, "FLIGHT_NOT_FOUND", "Unknown flight");
                return Results.Json(st.Photos.Where(f => f.SessionId == p.SessionId).Select(f => new { id = f.Id }));
            }
        });

        t.MapGet("/history/{kind}/{id}/photos/{photoId}/bytes", (string kind, string id, string photoId, HttpContext c) => {
            lock (store.Gate)
            {
                var p = Flight(st, c, kind, id);
                var photo = p == null ? null : st.Photos.Find(f => f.Id == photoId && f.SessionId == p.SessionId);
                var path = photo == null ? "" : Path.Combine(store.PhotosDir, photo.Id + ".jpg");
                return File.Exists(path) ? Results.File(File.ReadAllBytes(path), "image/jpeg") : Err(404, "PHOTO_NOT_FOUND", "Unknown photo");
            }
        });

        t.MapGet("/aircraft-category", (string? code, string? title, string? fallbackCode) => {
            var table = store.SeedArray("aircraftCategories").OfType<JsonObject>().ToList();
            static IEnumerable<string> Words(JsonNode? n) => (n as JsonArray ?? new JsonArray())
                .Select(x => x?.GetValueKind() == JsonValueKind.String ? x.GetValue<string>() : null).OfType<string>();
            JsonObject? ByCode(string? k) => k == null ? null
                : table.FirstOrDefault(e => Words(e["codes"]).Contains(k, StringComparer.OrdinalIgnoreCase));
            var (entry, source) = ByCode(code) is { } byCode ? (byCode, "code")
                : title != null && table.FirstOrDefault(e => Words(e["titles"]).Any(w => title.Contains(w, StringComparison.OrdinalIgnoreCase))) is { } byTitle ? (byTitle, "title")
                : ByCode(fallbackCode) is { } byFallback ? (byFallback, "fallback") : (null, "none");
            // Confident only when the simulator's own code names another type than the booked one.
            var expected = ByCode(fallbackCode);
            var mismatch = source == "code" && expected != null && expected != entry ? new {
                confident = true, simCode = code, detected = code!.ToUpperInvariant(), flownCode = code.ToUpperInvariant(),
                expected = fallbackCode!.ToUpperInvariant(), expectedCode = fallbackCode.ToUpperInvariant(),
            } : null;
            return Results.Json(new {
                category = entry.Str("category") ?? "unknown", source, wtc = entry.Str("wtc"),
                overspeedIasKt = entry.Num("overspeedIasKt"), mismatch,
            });
        });
    }

    static List<Pirep> Pireps(State st, User me) =>
        st.Pireps.Where(p => p.UserId == me.Id).OrderByDescending(p => p.CreatedAt).ThenBy(p => p.Id).ToList();

    static Pirep? Filed(State st, Session s) => s.PirepId == null ? null : st.Pireps.Find(p => p.Id == s.PirepId);

    static Pirep? Flight(State st, HttpContext c, string kind, string id) =>
        st.Pireps.Find(p => p.Id == id && p.Kind == kind && p.UserId == Me(c).Id);
}

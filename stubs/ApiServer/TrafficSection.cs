// Stand-in for the backend: live traffic from the other pilots' latest telemetry, the reports the
// program posts (traffic, airport layouts, diagnostics, update events) and the update manifest
// with its downloads.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static ValdaTec.Stubs.ApiServer.StandInServer;

namespace ValdaTec.Stubs.ApiServer;

static class TrafficSection
{
    static readonly TimeSpan Live = TimeSpan.FromMinutes(2);
    const long MaxDiagnosticsBytes = 20 << 20;

    public static void Map(WebApplication app, RouteGroupBuilder t, Store store)
    {
        var st = store.S;

        t.MapGet("/traffic", (double lat, double lon, int? radiusNm, int? max, HttpContext c) => {
            var me = Me(c);
            var now = DateTime.UtcNow;
            lock (store.Gate)
            {
                var traffic = st.Sessions.Values
                    .Where(s => s.UserId != me.Id && s.Status == "ACTIVE" && now - s.TelemetryAt < Live
                        && s.Telemetry.Num("lat") != null && s.Telemetry.Num("lon") != null)
                    .Select(s => (s, Nm: Nm(lat, lon, s.Telemetry.Num("lat")!.Value, s.Telemetry.Num("lon")!.Value)))
                    .Where(x => x.Nm <= (radiusNm ?? 40)).OrderBy(x => x.Nm).Take(max ?? 20)
                    .Select(x => Item(store, x.s, now)).ToList();
                return Results.Json(new { at = now, pollSec = 5, supportsSimWind = false, traffic });
            }
        });

        t.MapPost("/traffic/report", Keep(store, "traffic-report"));
        t.MapPost("/update-events", Keep(store, "update-event"));

        t.MapPost("/traffic/airport-layout", async (HttpContext c) => {
            JsonNode? layout;
            try { layout = await JsonNode.ParseAsync(c.Request.Body); }
            catch (System.Text.Json.JsonException) { return Err(400, "BAD_LAYOUT", "The layout is not JSON"); }
            lock (store.Gate)
            {
                st.Notes.Add(new Note { Kind = "airport-layout", UserId = Me(c).Id, At = DateTime.UtcNow, Data = layout });
                store.Save();
            }
            return Results.NoContent();
        });

        t.MapPost("/diagnostics", async (HttpContext c) => {
            var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
            var file = form?.Files["file"];
            if (form == null || file == null || file.Length == 0) return Err(400, "BAD_DIAGNOSTICS", "No archive in the form field \"file\"");
            if (file.Length > MaxDiagnosticsBytes) return Err(413, "DIAGNOSTICS_TOO_LARGE", "The archive is too large");
            var ticket = "D-" + Store.NewToken(4).ToUpperInvariant();
            Directory.CreateDirectory(store.DiagnosticsDir);
            await using (var output = File.Create(Path.Combine(store.DiagnosticsDir, ticket + ".zip")))
                await file.CopyToAsync(output);
            var data = new JsonObject { ["byteSize"] = file.Length };
            foreach (var field in new[] { "note", "clientVersion", "simSource", "bookingId", "sessionId" })
                if (form[field].FirstOrDefault() is { } value) data[field] = value;
            lock (store.Gate)
            {
                st.Notes.Add(new Note { Kind = "diagnostics", Ref = ticket, UserId = Me(c).Id, At = DateTime.UtcNow, Data = data });
                store.Save();
            }
            return Results.Json(new { ticket, byteSize = file.Length });
        }).DisableAntiforgery();

        // The manifest of seed.json "update"; a url starting with "/" is this stand-in's own, and a
        // missing sha256 is computed from the file in downloads/.
        t.MapGet("/update", (HttpContext c) => {
            if (store.Seed["update"]?.DeepClone() is not JsonObject manifest) return Results.NoContent();
            var url = manifest.Str("url") ?? "";
            var local = url.StartsWith("/downloads/") ? Download(store, url["/downloads/".Length..]) : null;
            if (url.StartsWith('/')) manifest["url"] = Origin(c.Request) + url;
            if (manifest.Str("sha256") == null && local != null)
                manifest["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(local))).ToLowerInvariant();
            return Results.Json(manifest);
        });

        app.MapGet("/downloads/{file}", (string file) => Download(store, file) is { } path
            ? Results.File(File.OpenRead(path), "application/octet-stream", file)
            : Err(404, "FILE_NOT_FOUND", "No such download"));
    }

    /// <summary>An endpoint that stores the posted JSON as a note of that kind.</summary>
    static Func<HttpContext, Task<IResult>> Keep(Store store, string kind) => async c => {
        var body = await Body(c);
        lock (store.Gate)
        {
            store.S.Notes.Add(new Note { Kind = kind, UserId = Me(c).Id, At = DateTime.UtcNow, Data = body });
            store.Save();
        }
        return Results.Ok();
    };

    static string? Download(Store store, string file)
    {
        var path = Path.Combine(store.DownloadsDir, file);
        return file == Path.GetFileName(file) && !file.StartsWith('.') && File.Exists(path) ? path : null;
    }

    static object Item(Store store, Session s, DateTime now)
    {
        var tel = s.Telemetry;
        var pose = tel?["pose"];
        var booking = SessionSection.Booking(store, s.BookingId);
        return new {
            id = s.Id, callsign = booking.Str("atcCallsign") ?? booking.Str("flightNumber") ?? store.S.Users.Find(u => u.Id == s.UserId)?.Callsign,
            typeCode = booking.Str("aircraftTypeCode") ?? tel.Str("simAircraftIcao") ?? tel?["simAircraft"].Str("icao") ?? s.AircraftIcao,
            airlineIcao = booking.Str("airlineIcao"), registration = booking.Str("aircraftRegistration"),
            lat = tel.Num("lat"), lon = tel.Num("lon"), altFt = tel.Num("altFt") ?? 0, gsKt = tel.Num("gsKt") ?? 0,
            vsFpm = tel.Num("vsFpm") ?? 0, trackDeg = tel.Num("heading") ?? 0, npc = false,
            ageMs = (now - s.TelemetryAt!.Value).TotalMilliseconds, hdgDeg = pose.Num("hdgTrue") ?? tel.Num("heading"),
            pitchDeg = pose.Num("pitch"), bankDeg = pose.Num("bank"), onGround = pose.Bool("onGround"), aglFt = pose.Num("aglFt"),
            gear = pose.Num("gear"), flapsPct = pose.Num("flaps"), spoilersPct = pose.Num("spoilers"), lights = pose.Int("lights"),
            engines = pose.Bool("engines"), simTitle = tel.Str("simAircraftTitle") ?? tel?["simAircraft"].Str("title"),
            // On the ground, or low (under 3,000 ft above it), near a known airport: at that airport.
            airportIcao = pose.Bool("onGround") == true || pose.Num("aglFt") < 3000
                ? SessionSection.Nearest(store, tel.Num("lat")!.Value, tel.Num("lon")!.Value) : null,
        };
    }
}

// Stand-in for the backend: account link. The program asks for a code, the pilot approves it on
// the stand-in's own page (/link), and the program's poll then gets an API key.
using System.Net;
using static ValdaTec.Stubs.ApiServer.StandInServer;

namespace ValdaTec.Stubs.ApiServer;

static class LinkSection
{
    static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app, RouteGroupBuilder api, Store store)
    {
        api.MapPost("/tracker/link", (HttpContext c) => {
            var link = new LinkRequest {
                Code = Store.NewToken(3).ToUpperInvariant(), PollToken = Store.NewToken(),
                ExpiresAt = DateTime.UtcNow + Lifetime,
            };
            lock (store.Gate) { store.S.Links.Add(link); store.Save(); }
            return Results.Json(new {
                code = link.Code, pollToken = link.PollToken, intervalSec = 2,
                verifyUrl = $"{Origin(c.Request)}/link?code={link.Code}", expiresInSec = (int)Lifetime.TotalSeconds,
            });
        });

        api.MapGet("/tracker/link/{pollToken}", (string pollToken) => {
            lock (store.Gate)
            {
                var link = store.S.Links.Find(l => l.PollToken == pollToken);
                if (link == null) return Err(404, "LINK_NOT_FOUND", "Unknown link request");
                if (link.ApiKey == null)
                    return Results.Json(new { status = link.ExpiresAt < DateTime.UtcNow ? "EXPIRED" : "PENDING" });
                // The key is handed out on every poll until it is unlinked.
                if (!store.S.Keys.ContainsKey(link.ApiKey)) return Results.Json(new { status = "EXPIRED" });
                var user = store.S.Users.Find(u => u.Id == link.UserId)!;
                return Results.Json(new { status = "APPROVED", apiKey = link.ApiKey, pilotName = user.Name, callsign = user.Callsign });
            }
        });

        app.MapGet("/link", (string? code) => Page(
            $"""
            <form method="post" action="/link/approve">
            <p><label>Code <input name="code" value="{WebUtility.HtmlEncode(code)}"></label></p>
            <p><label>Pilot name <input name="pilotName" value="{WebUtility.HtmlEncode(store.Seed["pilot"].Str("name"))}"></label></p>
            <p><button type="submit">Approve</button></p>
            </form>
            """));

        app.MapPost("/link/approve", async (HttpContext c) => {
            var form = await c.Request.ReadFormAsync();
            return store.ApproveLink(form["code"], form["pilotName"])
                ? Page("<p>Approved. Return to the program.</p>")
                : Page("<p>Unknown, used or expired code.</p>", 404);
        }).DisableAntiforgery();
    }

    public static void MapTracker(RouteGroupBuilder tracker, Store store) =>
        tracker.MapPost("/unlink", (HttpContext c) => {
            lock (store.Gate)
            {
                store.S.Keys.Remove(c.Request.Headers["X-API-Key"].ToString());
                store.Save();
            }
            return Results.Ok();
        });

    static IResult Page(string body, int status = 200) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Link the tracker (stand-in)</title></head><body><h1>Link the tracker</h1>{body}</body></html>",
        "text/html; charset=utf-8", null, status);
}

// Stand-in for the backend: airport scenery jobs from the seed, their progress reports and the
// pilot's scenery inventory.
using System.Text.Json.Nodes;
using static ValdaTec.Stubs.ApiServer.StandInServer;

namespace ValdaTec.Stubs.ApiServer;

static class ScenerySection
{
    /// <summary>Reported statuses after which a job is no longer handed out.</summary>
    static readonly string[] Final = ["INSTALLED", "DONE", "FAILED", "SKIPPED", "CANCELLED", "REMOVED"];

    public static void Map(RouteGroupBuilder t, Store store)
    {
        var st = store.S;

        t.MapGet("/scenery/jobs", (HttpContext c) => {
            lock (store.Gate)
            {
                var jobs = new JsonArray();
                foreach (var seed in store.SeedArray("sceneryJobs").OfType<JsonObject>())
                {
                    var last = st.Notes.LastOrDefault(n => n.Kind == "scenery-report" && n.Ref == seed.Str("id") && n.UserId == Me(c).Id);
                    if (last != null && Final.Contains(last.Data.Str("status")?.ToUpperInvariant())) continue;
                    var job = seed.DeepClone().AsObject();
                    // A url that starts with "/" is served by this stand-in (e.g. /scenery/NAME.zip), over
                    // https under the host name the program's downloader accepts.
                    if (job.Str("url") is { } url && url.StartsWith('/')) job["url"] = SceneryDownloads.Origin(c) + url;
                    jobs.Add(job);
                }
                // The seed's "sceneryAcceptanceClosed": true says the backend takes no installs now.
                return Results.Json(new { jobs, acceptanceClosed = store.Seed.Bool("sceneryAcceptanceClosed") == true });
            }
        });

        t.MapPost("/scenery/jobs/{id}", async (string id, HttpContext c) => {
            var b = await Body(c);
            lock (store.Gate)
            {
                if (!store.SeedArray("sceneryJobs").Any(j => j.Str("id") == id)) return Err(404, "JOB_NOT_FOUND", "Unknown scenery job");
                if (b.Str("status") is not { Length: > 0 }) return Err(400, "BAD_REPORT", "A report needs a status");
                st.Notes.Add(new Note { Kind = "scenery-report", Ref = id, UserId = Me(c).Id, At = DateTime.UtcNow, Data = b });
                store.Save();
                return Results.Ok();
            }
        });

        t.MapPut("/scenery/inventory", async (HttpContext c) => {
            var b = await Body(c);
            lock (store.Gate)
            {
                st.Notes.RemoveAll(n => n.Kind == "scenery-inventory" && n.UserId == Me(c).Id);
                st.Notes.Add(new Note { Kind = "scenery-inventory", UserId = Me(c).Id, At = DateTime.UtcNow, Data = b });
                store.Save();
                return Results.Ok();
            }
        });
    }
}

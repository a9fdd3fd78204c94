// Stand-in for the backend: builds the web application, its routes under /api/v1 and the
// API-key check; shared helpers for the route files.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ValdaTec.Stubs.ApiServer;

public static class StandInServer
{
    /// <summary>The folder of the stand-in's sources (seed.json, downloads/, default state.json).</summary>
    public static string Dir { get; } = typeof(StandInServer).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "StandInDir").Value!;

    /// <summary>
    /// The state file is, first to last: the argument, --state, STUB_STATE_FILE, state.json beside
    /// the sources. Without --urls the server listens on http://127.0.0.1:5080; it adds an https
    /// address for scenery archives (SceneryDownloads).
    /// </summary>
    public static WebApplication Build(string[] args, string? stateFile = null, string? seedFile = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = Dir });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        stateFile ??= builder.Configuration["state"]
            ?? (Environment.GetEnvironmentVariable("STUB_STATE_FILE") is { Length: > 0 } env ? env : Path.Combine(Dir, "state.json"));
        var store = new Store(stateFile, seedFile ?? Path.Combine(Dir, "seed.json"), Path.Combine(Dir, "downloads"));
        SceneryDownloads.UseHttps(builder, Path.GetDirectoryName(store.StateFile)!);
        builder.Services.AddSingleton(store);
        var app = builder.Build();

        var api = app.MapGroup("/api/v1");
        LinkSection.Map(app, api, store);
        var tracker = api.MapGroup("/tracker");
        tracker.AddEndpointFilter(async (ctx, next) => {
            var user = store.UserByKey(ctx.HttpContext.Request.Headers["X-API-Key"].ToString());
            if (user == null) return Err(401, "UNAUTHORIZED", "Missing or revoked API key");
            ctx.HttpContext.Items["user"] = user;
            return await next(ctx);
        });
        LinkSection.MapTracker(tracker, store);
        SessionSection.Map(tracker, store);
        AccountSection.Map(tracker, store);
        ScenerySection.Map(tracker, store);
        TrafficSection.Map(app, tracker, store);
        SceneryDownloads.Map(app, store);
        return app;
    }

    /// <summary>The http address the started application listens on, e.g. http://127.0.0.1:5080.</summary>
    public static string Address(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First(a => a.StartsWith("http:"));

    internal static IResult Err(int status, string code, string message) =>
        Results.Json(new { message, code }, statusCode: status);

    internal static User Me(HttpContext c) => (User)c.Items["user"]!;

    /// <summary>The JSON object of the request body; an empty or non-object body gives an empty object.</summary>
    internal static async Task<JsonObject> Body(HttpContext c)
    {
        using var reader = new StreamReader(c.Request.Body);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        try { return JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    internal static string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    /// <summary>Great-circle distance in nautical miles.</summary>
    internal static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        static double Rad(double d) => d * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2)
            + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
        return 2 * 3440.065 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    // Tolerant readers of a JSON object's fields: a missing field or one of another kind is null.
    internal static double? Num(this JsonNode? n, string key) =>
        (n as JsonObject)?[key] is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? v.GetValue<double>() : null;
    internal static int? Int(this JsonNode? n, string key) => n.Num(key) is double d ? (int)Math.Round(d) : null;
    internal static string? Str(this JsonNode? n, string key) =>
        (n as JsonObject)?[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    internal static bool? Bool(this JsonNode? n, string key) =>
        (n as JsonObject)?[key]?.GetValueKind() switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };
    internal static DateTime? Time(this JsonNode? n, string key) =>
        DateTime.TryParse(n.Str(key), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;
}

// Stand-in for the backend: the whole server state, kept in memory and written to one JSON file
// after every change, plus the read-only seed (bookings, ranks, aircraft categories, scenery jobs).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValdaTec.Stubs.ApiServer;

public sealed class User
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Callsign { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public sealed class LinkRequest
{
    public string Code { get; set; } = "";
    public string PollToken { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    public string? ApiKey { get; set; }
    public string? UserId { get; set; }
}

public sealed class Session
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string? BookingId { get; set; }
    public bool IsFree { get; set; }
    public string Status { get; set; } = "ACTIVE";
    public string? EndReason { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public int NextSeq { get; set; }
    /// <summary>Accepted track batches by seq: {points, events, sop}.</summary>
    public Dictionary<int, JsonObject> Batches { get; set; } = new();
    /// <summary>Seqs skipped by a confirmed recovery decision, with the hash that was confirmed.</summary>
    public Dictionary<int, string> Skipped { get; set; } = new();
    public int PointsCount { get; set; }
    public int SopSamplesCount { get; set; }
    public JsonObject? Telemetry { get; set; }
    public DateTime? TelemetryAt { get; set; }
    public double? FirstLat { get; set; }
    public double? FirstLon { get; set; }
    public double? FuelStartKg { get; set; }
    public double? FuelEndKg { get; set; }
    public List<string> Violations { get; set; } = new();
    public int? LandingFpm { get; set; }
    public double? LandingG { get; set; }
    public DateTime? LandedAt { get; set; }
    public string? DepartureIcao { get; set; }
    public string? AircraftIcao { get; set; }
    public string? PirepId { get; set; }
}

public sealed class Pirep
{
    public string Id { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Kind { get; set; } = "pirep";
    public DateTime CreatedAt { get; set; }
    public string? Departure { get; set; }
    public string? Arrival { get; set; }
    public string? Aircraft { get; set; }
    public string? Number { get; set; }
    public int FlightTimeMin { get; set; }
    public int? LandingFpm { get; set; }
    public double? LandingG { get; set; }
    public int Score { get; set; }
    public string Grade { get; set; } = "";
    public int Xp { get; set; }
    public bool Crashed { get; set; }
    public int Violations { get; set; }
    public string Status => Crashed ? "REJECTED" : "ACCEPTED";
}

public sealed class Photo
{
    public string Id { get; set; } = "";
    public string SessionId { get; set; } = "";
    public long Bytes { get; set; }
}

/// <summary>A stored report the server only keeps: traffic report, airport layout, update event,
/// scenery job report or inventory, diagnostics receipt.</summary>
public sealed class Note
{
    public string Kind { get; set; } = "";
    public string? UserId { get; set; }
    public string? Ref { get; set; }
    public DateTime At { get; set; }
    public JsonNode? Data { get; set; }
}

public sealed class State
{
    public List<User> Users { get; set; } = new();
    public Dictionary<string, string> Keys { get; set; } = new();
    public List<LinkRequest> Links { get; set; } = new();
    public Dictionary<string, Session> Sessions { get; set; } = new();
    public List<Pirep> Pireps { get; set; } = new();
    public Dictionary<string, string> BookingStatus { get; set; } = new();
    public List<Photo> Photos { get; set; } = new();
    public List<Note> Notes { get; set; } = new();
}

public sealed class Store
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public object Gate { get; } = new();
    public State S { get; }
    public JsonObject Seed { get; }
    public string StateFile { get; }
    public string PhotosDir { get; }
    public string DiagnosticsDir { get; }
    public string DownloadsDir { get; }

    public Store(string stateFile, string seedFile, string downloadsDir)
    {
        StateFile = Path.GetFullPath(stateFile);
        var dir = Path.GetDirectoryName(StateFile)!;
        PhotosDir = Path.Combine(dir, "photos");
        DiagnosticsDir = Path.Combine(dir, "diagnostics");
        DownloadsDir = downloadsDir;
        Seed = JsonNode.Parse(File.ReadAllText(seedFile), documentOptions: new() { CommentHandling = JsonCommentHandling.Skip }) as JsonObject
            ?? throw new InvalidDataException("seed.json must hold an object");
        S = File.Exists(StateFile)
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile), Json) ?? new State()
            : new State();
    }

    /// <summary>Writes the state through a temporary file, so the file is never half written.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        var tmp = StateFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(S, Json));
        File.Move(tmp, StateFile, overwrite: true);
    }

    public JsonArray SeedArray(string name) => Seed[name] as JsonArray ?? new JsonArray();

    public static string NewToken(int bytes = 24) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public User? UserByKey(string? key)
    {
        lock (Gate)
            return key is { Length: > 0 } && S.Keys.TryGetValue(key, out var id) ? S.Users.Find(u => u.Id == id) : null;
    }

    /// <summary>The pilot of that name, made on first use; a blank name means the seed's pilot.</summary>
    User UserByName(string? name)
    {
        var pilot = Seed["pilot"];
        var seedName = pilot.Str("name") ?? "Pilot";
        name = string.IsNullOrWhiteSpace(name) ? seedName : name.Trim();
        var user = S.Users.Find(u => u.Name == name);
        if (user != null) return user;
        user = new User {
            Id = Guid.NewGuid().ToString("D"), Name = name, CreatedAt = DateTime.UtcNow,
            Callsign = name == seedName ? pilot.Str("callsign") ?? "VDT100" : $"VDT{101 + S.Users.Count}",
        };
        S.Users.Add(user);
        return user;
    }

    /// <summary>A new API key for the named pilot (tests use it to skip the link page).</summary>
    public string IssueKey(string? pilotName = null)
    {
        lock (Gate)
        {
            var key = "vt_" + NewToken();
            S.Keys[key] = UserByName(pilotName).Id;
            Save();
            return key;
        }
    }

    /// <summary>Approves a pending, unexpired link code; false when there is none.</summary>
    public bool ApproveLink(string? code, string? pilotName)
    {
        lock (Gate)
        {
            var link = S.Links.Find(l => string.Equals(l.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (link == null || link.ApiKey != null || link.ExpiresAt < DateTime.UtcNow) return false;
            var user = UserByName(pilotName);
            link.UserId = user.Id;
            link.ApiKey = "vt_" + NewToken();
            S.Keys[link.ApiKey] = user.Id;
            Save();
            return true;
        }
    }
}

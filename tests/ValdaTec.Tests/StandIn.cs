using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ValdaTec.Stubs.ApiServer;

namespace ValdaTec.Tests;

/// <summary>The backend stand-in (stubs/ApiServer) started in-process on a free loopback port
/// with a state file in a temporary folder, removed again on dispose.</summary>
public sealed class StandIn : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly string _dir;

    StandIn(WebApplication app, string dir) { _app = app; _dir = dir; Origin = StandInServer.Address(app); }

    /// <summary>A <paramref name="seedFile"/> replaces the stand-in's own seed.json.</summary>
    public static async Task<StandIn> StartAsync(string? seedFile = null)
    {
        var dir = Directory.CreateTempSubdirectory("standin-").FullName;
        var app = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--downloadsPort", "0"], Path.Combine(dir, "state.json"), seedFile);
        await app.StartAsync();
        return new StandIn(app, dir);
    }

    /// <summary>e.g. http://127.0.0.1:41234</summary>
    public string Origin { get; }

    /// <summary>What config.json's BaseUrlOverride would hold.</summary>
    public string BaseUrl => Origin + "/api/v1";

    /// <summary>Where the stand-in serves scenery archives from (GET /scenery/NAME).</summary>
    public string SceneryDir => Path.Combine(_dir, "scenery");

    /// <summary>The certificate of its https address, made for the host name downloads.example.</summary>
    public X509Certificate2 DownloadsCertificate => X509CertificateLoader.LoadCertificateFromFile(Path.Combine(_dir, SceneryDownloads.Host + ".crt"));

    public Store Store => _app.Services.GetRequiredService<Store>();

    /// <summary>Approves a link code through the stand-in's page form, as the pilot would.</summary>
    public async Task ApproveAsync(string code, string pilotName = "")
    {
        using var http = new HttpClient();
        using var answer = await http.PostAsync(Origin + "/link/approve",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code, ["pilotName"] = pilotName }));
        answer.EnsureSuccessStatusCode();
    }

    /// <summary>An API key of an already linked pilot (the seed's pilot when no name is given).</summary>
    public string NewKey(string? pilotName = null) => _app.Services.GetRequiredService<Store>().IssueKey(pilotName);

    /// <summary>What the stand-in kept of one kind ("traffic-report", "airport-layout", ...).</summary>
    public List<Note> Notes(string kind)
    {
        lock (Store.Gate) return Store.S.Notes.Where(n => n.Kind == kind).ToList();
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}

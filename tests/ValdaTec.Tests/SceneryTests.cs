/*
 * Runs scenery jobs end to end. Each test builds a Rig: the StandIn server started from a copy of
 * seed.json whose job list and acceptance flag are replaced, an ApiClient with a fresh key, temp
 * Community and X-Plane folders, and a SceneryInstaller whose downloader dials loopback. Jobs
 * reach the installer either through SceneryQueue, which polls the API, starts InstallAsync and
 * raises Finished, or through direct InstallAsync calls. The tests then check extracted files, the
 * order of lines in the X-Plane scenery list, the status notes the server stored and the
 * SceneryRegistry. The last test calls ExtractLimits.Extract on its own, without a server.
 */
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using ValdaTec.Api;
using ValdaTec.Scenery;
using ValdaTec.Stubs.ApiServer;

namespace ValdaTec.Tests;

/// <summary>Scenery jobs from the backend stand-in through the program's SceneryQueue and SceneryInstaller.</summary>
public class SceneryTests
{
    /// <summary>
    /// Both ids keep the GUID form on purpose: a later test shows that an id which is not a GUID
    /// fails before anything is reported.
    /// </summary>
    const string MsfsJob = "5a0c1e52-7d3b-4c11-9a64-0f2e8b1d3c01", XpJob = "5a0c1e52-7d3b-4c11-9a64-0f2e8b1d3c02";

    /// <summary>
    /// Server is the only member that needs disposal, and each test does it with await using.
    /// </summary>
    sealed record Rig(StandIn Server, ApiClient Api, SceneryInstaller Installer, string Community, string CustomScenery, SceneryRegistry Registry);

    /// <summary>The stand-in with these jobs, a temp Community folder and X-Plane root, and an installer
    /// whose downloader reaches the stand-in's https address under the allowed host name.</summary>
    static async Task<Rig> StartAsync(JsonArray jobs, bool closed = false, ExtractLimits? limits = null)
    {
        // Comments in the shared seed.json are skipped rather than rejected. Only a temp copy is
        // changed, so the shared seed file stays untouched for other tests.
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(StandInServer.Dir, "seed.json")),
            documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;
        seed["sceneryJobs"] = jobs;
        seed["sceneryAcceptanceClosed"] = closed;
        // Every call gets its own temp folder, so tests running side by side share no seed,
        // Community or X-Plane root.
        var tmp = Directory.CreateTempSubdirectory("scenery-").FullName;
        File.WriteAllText(Path.Combine(tmp, "seed.json"), seed.ToJsonString());
        var server = await StandIn.StartAsync(Path.Combine(tmp, "seed.json"));
        var api = new ApiClient();
        api.Configure(server.BaseUrl, server.NewKey());

        var community = Directory.CreateDirectory(Path.Combine(tmp, "MSFS", "Community")).FullName;
        var xpRoot = Path.Combine(tmp, "X-Plane 12");
        var custom = Directory.CreateDirectory(Path.Combine(xpRoot, "Custom Scenery")).FullName;
        // The first delegate yields an empty list, and the others return this test's Community and
        // X-Plane root on every call.
        var targets = new SceneryTargets(() => [], () => community, () => xpRoot, Directory.CreateDirectory(Path.Combine(tmp, "appdata")).FullName);

        // The connect callback ignores the requested host name and dials this loopback host at the
        // requested port. A URL naming the downloads host therefore reaches the local server
        // without DNS, while TLS still checks the certificate against that name.
        var loopback = new Uri(server.Origin).Host;
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false, UseCookies = false,
            ConnectCallback = async (ctx, ct) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(loopback, ctx.DnsEndPoint.Port, ct);
                return new NetworkStream(socket, ownsSocket: true);
            },
            SslOptions = new SslClientAuthenticationOptions
            {
                CertificateChainPolicy = new X509ChainPolicy
                {
                    TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck,
                    CustomTrustStore = { server.DownloadsCertificate },
                },
            },
        };
        // The registry file sits in the test's temp folder, so every Rig starts with an empty
        // registry.
        var registry = new SceneryRegistry(Path.Combine(tmp, SceneryRegistry.FileName));
        // A zero FinalRetryDelay keeps a last retry from waiting. A null limits passes straight
        // through to the installer.
        var installer = new SceneryInstaller(api, targets, NullSceneryNotifier.Instance, _ => { },
            new SceneryDownloader(handler), limits: limits)
        { Registry = registry, XPlaneRunning = () => false, FinalRetryDelay = TimeSpan.Zero };
        // The folder exists before any test writes archives into it, because tests write archives
        // only after the server has started.
        Directory.CreateDirectory(server.SceneryDir);
        return new Rig(server, api, installer, community, custom, registry);
    }

    /// <summary>
    /// The ICAO comes from the first four characters of the file name, so "UUEE.zip" gives "UUEE"
    /// and the URL "/scenery/UUEE.zip". A name shorter than four characters throws.
    /// </summary>
    static JsonObject Job(string id, string sim, string packageId, string file) => new()
    {
        ["id"] = id, ["icao"] = file[..4], ["sim"] = sim, ["packageId"] = packageId, ["fileName"] = file, ["url"] = "/scenery/" + file,
    };

    static void Zip(string path, params (string Name, string Text)[] entries)
    {
        // Disposing each StreamWriter flushes its entry before the archive's own disposal writes
        // the zip directory.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
    }

    /// <summary>
    /// Returns the statuses of this job's "scenery-report" notes in the order the store holds them,
    /// so Last() is the newest.
    /// </summary>
    static List<string?> Reports(Rig rig, string id) => rig.Server.Store.S.Notes
        .Where(n => n.Kind == "scenery-report" && n.Ref == id).Select(n => (string?)n.Data!["status"]).ToList();

    [Fact]
    public async Task QueuedMsfsAndXPlaneJobsAreInstalledReportedAndRegistered()
    {
        // One job names an MSFS sim and the other X-Plane 12, and the asserts below expect them in
        // Community and Custom Scenery.
        var rig = await StartAsync([Job(MsfsJob, "MSFS 2020", "00000000000000a1", "UUEE.zip"), Job(XpJob, "X-Plane 12", "00000000000000b2", "ULLI.zip")]);
        await using var _ = rig.Server;
        Zip(Path.Combine(rig.Server.SceneryDir, "UUEE.zip"),
            ("UUEE-Sheremetyevo/manifest.json", """{"title":"UUEE Sheremetyevo","content_type":"SCENERY"}"""),
            ("UUEE-Sheremetyevo/layout.json", """{"content":[]}"""), ("UUEE-Sheremetyevo/scenery/uuee.bgl", "bgl"));
        Zip(Path.Combine(rig.Server.SceneryDir, "ULLI.zip"), ("ULLI Pulkovo/Earth nav data/apt.dat", "I\n1100 Version\n1 60 0 0 ULLI Pulkovo\n99\n"));
        // A mesh already listed: the new airport's line must land above it.
        Directory.CreateDirectory(Path.Combine(rig.CustomScenery, "zMesh", "Earth nav data", "+50+030"));
        File.WriteAllText(Path.Combine(rig.CustomScenery, "zMesh", "Earth nav data", "+50+030", "+59+030.dsf"), "dsf");
        // The scenery list starts with only the mesh line, which gives the new pack's line
        // something to be placed above.
        File.WriteAllText(Path.Combine(rig.CustomScenery, SceneryPacksIni.FileName), "I\n1000 Version\nSCENERY\n\nSCENERY_PACK Custom Scenery/zMesh/\n");

        var done = new List<(SceneryJobDto Job, SceneryOutcome Outcome)>();
        // The third delegate always returns true for this queue.
        var queue = new SceneryQueue(() => rig.Api, rig.Installer.InstallAsync, () => true, _ => { });
        // Finished is handled under a lock because it can be raised off the test thread while
        // done.Count is read in the loop.
        queue.Finished += (job, outcome) => { lock (done) done.Add((job, outcome)); };
        // The loop polls at most four times and stops once both jobs have finished. Each poll must
        // ask for the normal interval, and awaiting Running keeps the next poll from overlapping
        // an install.
        for (var i = 0; i < 4 && done.Count < 2; i++)
        {
            Assert.Equal(SceneryQueue.PollEvery, await queue.PollOnceAsync(default));
            if (queue.Running is { } running) await running;
        }

        Assert.Equal([SceneryResult.Installed, SceneryResult.Installed], done.Select(d => d.Outcome.Result));
        Assert.True(File.Exists(Path.Combine(rig.Community, "UUEE-Sheremetyevo", "scenery", "uuee.bgl")));
        Assert.True(File.Exists(Path.Combine(rig.CustomScenery, "ULLI Pulkovo", "Earth nav data", "apt.dat")));
        var ini = File.ReadAllLines(Path.Combine(rig.CustomScenery, SceneryPacksIni.FileName)).ToList();
        // If the X-Plane pack's line were missing, IndexOf would give -1 and fail the range. The
        // upper bound requires it to sit above the mesh line.
        Assert.InRange(ini.IndexOf("SCENERY_PACK Custom Scenery/ULLI Pulkovo/"), 0, ini.IndexOf("SCENERY_PACK Custom Scenery/zMesh/") - 1);
        Assert.Equal("INSTALLED", Reports(rig, MsfsJob).Last());
        Assert.Equal("INSTALLED", Reports(rig, XpJob).Last());
        // Order() sorts the package ids, so the check does not depend on which install finished
        // first.
        Assert.Equal(["00000000000000a1", "00000000000000b2"], rig.Registry.All().Select(e => e.PackageId).Order());
        // Staging folders must be gone from Community after success.
        Assert.Empty(Directory.GetDirectories(rig.Community, SceneryInstaller.StagingPrefix + "*"));

        // Handed the same job again, the installer finds it in the registry and on disk.
        var again = await rig.Installer.InstallAsync(done[0].Job, _ => { }, default);
        // The second install of the same job neither downloads nor reports a new install.
        Assert.Equal(SceneryResult.AlreadyInstalled, again.Result);
    }

    [Fact]
    public async Task ArchiveOverTheExtractLimitsFailsWithBadArchiveAndLeavesNoStaging()
    {
        // The archive below holds a 5000-byte entry against a 1000-byte MaxFileBytes, so
        // extraction must stop.
        var rig = await StartAsync([Job(MsfsJob, "MSFS", "00000000000000a1", "UUEE.zip")], limits: ExtractLimits.Default with { MaxFileBytes = 1000 });
        await using var _ = rig.Server;
        Zip(Path.Combine(rig.Server.SceneryDir, "UUEE.zip"), ("UUEE/manifest.json", "{}"), ("UUEE/layout.json", "{}"),
            ("UUEE/scenery/big.bgl", new string('x', 5000)));

        // The job is fetched through the API, as the queue would fetch it, rather than built by
        // hand.
        var job = (await rig.Api.GetSceneryJobsAsync()).Jobs.Single();
        var outcome = await rig.Installer.InstallAsync(job, _ => { }, default);

        Assert.Equal((SceneryResult.Failed, SceneryError.BadArchive), (outcome.Result, outcome.Error));
        // Distinct allows any number of DOWNLOADING reports before the single FAILED.
        Assert.Equal(["DOWNLOADING", "FAILED"], Reports(rig, MsfsJob).Distinct());
        // The newest note carries the error code next to the status.
        Assert.Equal(SceneryError.BadArchive, (string?)rig.Server.Store.S.Notes.Last().Data!["error"]);
        // A failed extract leaves Community completely empty, with no staging folder and no
        // partial package.
        Assert.Empty(Directory.GetFileSystemEntries(rig.Community));
    }

    [Fact]
    public async Task ClosedAcceptanceWindowSlowsThePollAndStartsNothing()
    {
        var rig = await StartAsync([Job(MsfsJob, "MSFS", "00000000000000a1", "UUEE.zip")], closed: true);
        await using var _ = rig.Server;
        var queue = new SceneryQueue(() => rig.Api, rig.Installer.InstallAsync, () => true, _ => { });

        // With the acceptance window closed, the poll asks for the slower interval, starts no
        // install and posts no report.
        Assert.Equal(SceneryQueue.PollWhenClosed, await queue.PollOnceAsync(default));
        Assert.Null(queue.Running);
        Assert.Empty(Reports(rig, MsfsJob));
    }

    [Fact]
    public async Task JobTheServerDoesNotKnowIsTakenAndOneWithoutGuidFailsUnreported()
    {
        // The job list is empty, so the server knows no job id.
        var rig = await StartAsync([]);
        await using var _ = rig.Server;
        var unknown = new SceneryJobDto { Id = Guid.NewGuid().ToString(), Icao = "UUEE", Sim = "MSFS", Url = "https://downloads.example/x.zip" };

        // An unknown GUID comes back as Taken.
        Assert.Equal(SceneryResult.Taken, (await rig.Installer.InstallAsync(unknown, _ => { }, default)).Result);
        // The same DTO is reused with an id that is not a GUID, which fails instead.
        unknown.Id = "42";
        Assert.Equal(SceneryResult.Failed, (await rig.Installer.InstallAsync(unknown, _ => { }, default)).Result);
        // Neither outcome posts any scenery report.
        Assert.DoesNotContain(rig.Server.Store.S.Notes, n => n.Kind == "scenery-report");
    }

    [Fact]
    public void ExtractRefusesPathsOutOfItsFolderAndCompressionBombs()
    {
        var dir = Directory.CreateTempSubdirectory("extract-").FullName;
        // The entry name climbs out of the target folder, so it would land at dir/outside.txt if
        // written.
        Zip(Path.Combine(dir, "slip.zip"), ("../outside.txt", "x"));
        // One MiB (1 << 20 bytes) of NUL characters compresses to very little, which gives the
        // high ratio the default limits must refuse.
        Zip(Path.Combine(dir, "bomb.zip"), ("zeros.bin", new string('\0', 1 << 20)));

        foreach (var name in new[] { "slip.zip", "bomb.zip" })
        {
            // Both archives must throw SceneryInstallException with BadArchive, not any other
            // exception.
            var ex = Assert.Throws<SceneryInstallException>(() =>
                ExtractLimits.Default.Extract(Path.Combine(dir, name), Path.Combine(dir, "out"), default));
            Assert.Equal(SceneryError.BadArchive, ex.Code);
        }
        // This proves the escaping entry was never written, even partly.
        Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
    }
}

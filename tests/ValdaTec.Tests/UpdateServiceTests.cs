/*
 * Tests UpdateService against the StandIn server. StartAsync replaces the seed's "update" entry
 * and creates an install folder holding update-sample.txt with "old build". The updater gets a
 * config that points at the server with a fresh key. Release writes a real archive into the
 * server's downloads folder, and Deleted removes it when the test ends. Three cases are covered: a
 * newer version swapped in with the old file kept as .old, a manifest without a checksum refused,
 * and a checksum mismatch refused with the install left untouched.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using ValdaTec.Config;
using ValdaTec.Localization;
using ValdaTec.Stubs.ApiServer;
using ValdaTec.Update;

namespace ValdaTec.Tests;

/// <summary>The program's UpdateService against the backend stand-in's update manifest and downloads.</summary>
public class UpdateServiceTests
{
    /// <summary>The stand-in started with seed.json's "update" set to <paramref name="update"/>.</summary>
    static async Task<(StandIn Server, UpdateService Updater, string InstallDir)> StartAsync(JsonObject update)
    {
        // The shared seed.json is read with comments skipped, and only a temp copy is changed.
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(StandInServer.Dir, "seed.json")),
            documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;
        seed["update"] = update;
        var seedFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "seed.json");
        File.WriteAllText(seedFile, seed.ToJsonString());
        var server = await StandIn.StartAsync(seedFile);
        var install = Directory.CreateTempSubdirectory("install-").FullName;
        File.WriteAllText(Path.Combine(install, "update-sample.txt"), "old build");
        var key = server.NewKey();
        // The config delegate builds a fresh AppConfig each time the updater asks for one.
        var updater = new UpdateService(install, () => new AppConfig { BaseUrlOverride = server.BaseUrl, ApiKey = key });
        return (server, updater, install);
    }

    /// <summary>A release archive holding update-sample.txt, in the stand-in's downloads under a git-ignored name.</summary>
    static string Release()
    {
        // The server reads downloads from its own directory, so the archive must be written there,
        // not in a temp folder.
        var dir = Directory.CreateDirectory(Path.Combine(StandInServer.Dir, "downloads")).FullName;
        // The GUID keeps parallel tests from writing the same archive name.
        var name = $"release-test-{Guid.NewGuid():N}.zip";
        // The nested usings close the archive before the name is returned, so the server serves a
        // complete file.
        using (var zip = ZipFile.Open(Path.Combine(dir, name), ZipArchiveMode.Create))
        using (var text = new StreamWriter(zip.CreateEntry("update-sample.txt").Open()))
            text.Write("Stand-in update archive");
        return name;
    }

    [Fact]
    public async Task OfferedNewerVersionIsFoundAndSwappedIn()
    {
        var release = Release();
        var (server, updater, install) = await StartAsync(new JsonObject { ["version"] = "99.0.0", ["url"] = "/downloads/" + release });
        await using var _ = server;
        // The archive is deleted when the test ends, even if an assert fails first.
        using var __ = new Deleted(Path.Combine(StandInServer.Dir, "downloads", release));

        var manifest = await updater.CheckAsync();
        Assert.Null(updater.LastCheckError);
        Assert.Equal("99.0.0", manifest?.Version);
        // If the install fails, LastInstallError becomes the assert message.
        Assert.True(await updater.DownloadAndApplyAsync(manifest!), updater.LastInstallError);

        Assert.StartsWith("Stand-in update archive", File.ReadAllText(Path.Combine(install, "update-sample.txt")));
        // The replaced file is kept beside the new one with an ".old" suffix.
        Assert.Equal("old build", File.ReadAllText(Path.Combine(install, "update-sample.txt.old")));
    }

    [Fact]
    public async Task ManifestWithoutChecksumIsRefused()
    {
        // No such file in the stand-in's downloads, so it can't put a checksum in the manifest.
        var (server, updater, install) = await StartAsync(new JsonObject { ["version"] = "99.0.0", ["url"] = "/downloads/none.zip" });
        await using var _ = server;

        var manifest = await updater.CheckAsync();
        // The server could not hash a missing file, so the manifest has no Sha256.
        Assert.Null(manifest!.Sha256);
        Assert.False(await updater.DownloadAndApplyAsync(manifest));
        // The refusal reports the localized "manifestRejected" text and leaves the old file in
        // place.
        Assert.Equal(Loc.T("update.manifestRejected"), updater.LastInstallError);
        Assert.Equal("old build", File.ReadAllText(Path.Combine(install, "update-sample.txt")));
    }

    [Fact]
    public async Task ChecksumMismatchCancelsTheInstall()
    {
        var release = Release();
        var (server, updater, install) = await StartAsync(new JsonObject
        {
            ["version"] = "99.0.0", ["url"] = "/downloads/" + release, ["sha256"] = new string('0', 64),
        });
        await using var _ = server;
        using var __ = new Deleted(Path.Combine(StandInServer.Dir, "downloads", release));

        Assert.False(await updater.DownloadAndApplyAsync((await updater.CheckAsync())!));
        Assert.Equal(Loc.T("update.checksumFailed"), updater.LastInstallError);
        // After the mismatch, the install folder holds only the original file, with no ".old" copy
        // and no downloaded archive.
        Assert.Equal(["update-sample.txt"], Directory.GetFileSystemEntries(install).Select(Path.GetFileName));
    }

    /// <summary>
    /// Deletes the given file on Dispose. File.Delete does not throw if the file is already gone.
    /// </summary>
    sealed class Deleted(string path) : IDisposable
    {
        public void Dispose() => File.Delete(path);
    }
}

using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ValdaTec.Api;
using ValdaTec.Config;
using ValdaTec.Localization;

namespace ValdaTec.Update;

/// <summary>
/// The tracker's own updates: the backend's manifest (GET {BaseUrl}/tracker/update, 204 when
/// there is none), the archive download checked against its SHA-256, the swap of the install
/// folder's files with a full rollback, and the restart into the new build. <see cref="UpdateFlow"/>
/// decides when each step runs.
/// </summary>
internal sealed class UpdateService
{
    private static readonly HttpClient Http = new(ApiClient.CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly string AppName = typeof(UpdateService).Assembly.GetName().Name!;
    private readonly string _installDir;
    private readonly Func<AppConfig> _config;

    public UpdateService() : this(AppContext.BaseDirectory, AppConfig.Load) { }

    /// <summary>The install folder whose files are replaced, and the settings naming the backend.</summary>
    internal UpdateService(string installDir, Func<AppConfig> config)
    {
        _installDir = Path.GetFullPath(installDir);
        _config = config;
    }

    public event Action<string>? Log;

    /// <summary>A newer version already swapped into the install folder than the one running.</summary>
    public string? AppliedOnDisk { get; private set; }
    public string? LastCheckError { get; private set; }
    public string? LastInstallError { get; private set; }

    /// <summary>False for a build from source: it runs below its project file and doesn't update itself.</summary>
    public static bool IsUpdatable => Updatable(AppContext.BaseDirectory);

    private static bool Updatable(string installDir)
    {
        for (var dir = new DirectoryInfo(installDir); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, AppName + ".csproj"))) return false;
        return true;
    }

    /// <summary>The offered release when it is newer than the running build, else null (see <see cref="LastCheckError"/>).</summary>
    public async Task<UpdateManifest?> CheckAsync()
    {
        LastCheckError = null;
        var dll = Path.Combine(_installDir, AppName + ".dll");
        var onDisk = File.Exists(dll) ? FileVersionInfo.GetVersionInfo(dll).ProductVersion?.Split('+')[0] : null;
        AppliedOnDisk = Newer(onDisk, TrackerVersion.CurrentString) ? onDisk : null;
        if (!Updatable(_installDir))
        {
            LastCheckError = Loc.T("update.notUpdatable");
            return null;
        }
        try
        {
            var cfg = _config();
            using var req = new HttpRequestMessage(HttpMethod.Get, cfg.EffectiveBaseUrl + "/tracker/update");
            if (!string.IsNullOrWhiteSpace(cfg.ApiKey)) req.Headers.Add("X-API-Key", cfg.ApiKey.Trim());
            req.Headers.Add(ApiClient.VersionHeader, TrackerVersion.CurrentString);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var resp = await Http.SendAsync(req, cts.Token);
            if (resp.StatusCode == HttpStatusCode.NoContent) return null;
            if (!resp.IsSuccessStatusCode)
            {
                LastCheckError = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
                return null;
            }
            var manifest = await resp.Content.ReadFromJsonAsync<UpdateManifest>(cts.Token);
            return manifest != null && Newer(manifest.Version, TrackerVersion.CurrentString) ? manifest : null;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException)
        {
            LastCheckError = e.Message;
            return null;
        }
    }

    /// <summary>
    /// Downloads the release and swaps its files into the install folder. False, with
    /// <see cref="LastInstallError"/>, when the manifest is refused, the checksum differs, or the
    /// swap failed and was rolled back.
    /// </summary>
    public async Task<bool> DownloadAndApplyAsync(UpdateManifest m)
    {
        LastInstallError = null;
        // Only an archive with a checksum, on the program's own host, is ever fetched.
        if (string.IsNullOrWhiteSpace(m.Sha256)
            || !Uri.TryCreate(m.Url, UriKind.Absolute, out var url)
            || !Uri.TryCreate(_config().EffectiveBaseUrl, UriKind.Absolute, out var api)
            || !string.Equals(url.Host, api.Host, StringComparison.OrdinalIgnoreCase))
            return Fail(Loc.T("update.manifestRejected"));
        // Staged inside the install folder, so the swap is renames on one volume.
        var staging = Path.Combine(_installDir, ".update-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(staging);
            var archive = Path.Combine(staging, "package.zip");
            using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(15)))
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token))
            {
                resp.EnsureSuccessStatusCode();
                await using var file = File.Create(archive);
                await resp.Content.CopyToAsync(file, cts.Token);
            }
            byte[] hash;
            await using (var file = File.OpenRead(archive)) hash = await SHA256.HashDataAsync(file);
            if (!Convert.ToHexString(hash).Equals(m.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                return Fail(Loc.T("update.checksumFailed"));
            var files = Path.Combine(staging, "files");
            ZipFile.ExtractToDirectory(archive, files);
            if (!Swap(files)) return false;
            Log?.Invoke(Loc.T("update.installed", ("version", m.Version)));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or HttpRequestException
                                      or OperationCanceledException or InvalidDataException)
        {
            return Fail(Loc.T("update.installFailed", ("message", e.Message)));
        }
        finally
        {
            try { Directory.Delete(staging, true); } catch { }
        }
    }

    /// <summary>
    /// Each replaced file is first renamed to .old (a running program's files can be renamed, not
    /// overwritten). On the first failure every step is undone in reverse order.
    /// </summary>
    private bool Swap(string from)
    {
        var done = new List<(string Target, string? Backup)>();
        try
        {
            foreach (var source in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(_installDir, Path.GetRelativePath(from, source));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                string? backup = File.Exists(target) ? target + ".old" : null;
                if (backup != null) File.Move(target, backup, true);
                done.Add((target, backup));
                File.Move(source, target);
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            var lost = new List<string>();
            for (int i = done.Count - 1; i >= 0; i--)
            {
                var (target, backup) = done[i];
                try
                {
                    if (backup != null) File.Move(backup, target, true);
                    else File.Delete(target);
                }
                catch (Exception)
                {
                    lost.Add(Path.GetRelativePath(_installDir, target));
                }
            }
            return Fail(lost.Count == 0
                ? Loc.T("update.rolledBack", ("message", e.Message))
                : Loc.T("update.installFailed", ("message", e.Message)) + " "
                  + Loc.T("update.rollbackIncomplete", ("files", string.Join(", ", lost))));
        }
    }

    private bool Fail(string message)
    {
        LastInstallError = message;
        Log?.Invoke(message);
        return false;
    }

    /// <summary>Starts the build now on disk with the flags that keep the pilot's state; throws when it can't.</summary>
    public void RestartForUpdate(bool startedInTray, bool autoRunning)
    {
        var host = Path.Combine(_installDir, OperatingSystem.IsWindows() ? AppName + ".exe" : AppName);
        var psi = File.Exists(host)
            ? new ProcessStartInfo(host)
            : new ProcessStartInfo(Environment.ProcessPath ?? "dotnet") { ArgumentList = { Path.Combine(_installDir, AppName + ".dll") } };
        psi.UseShellExecute = false;
        psi.WorkingDirectory = _installDir;
        if (startedInTray) psi.ArgumentList.Add("--tray");
        if (autoRunning) psi.ArgumentList.Add("--resume-auto");
        Process.Start(psi)?.Dispose();
    }

    /// <summary>An error text for the backend without this machine's folders (and so the user name).</summary>
    public static string ScrubLocalPaths(string text)
    {
        foreach (var (dir, name) in new[]
        {
            (AppContext.BaseDirectory, "<app>"),
            (Path.GetTempPath(), "<temp>"),
            (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<home>"),
        })
        {
            var root = dir.TrimEnd('\\', '/');
            if (root.Length > 1) text = text.Replace(root, name, StringComparison.OrdinalIgnoreCase);
        }
        return text;
    }

    /// <summary>Versions compared by their numbers ("1.2" = "1.2.0"); a pre-release or build suffix is ignored.</summary>
    private static bool Newer(string? offered, string current) =>
        Number(offered) is { } o && Number(current) is { } c && o > c;

    private static Version? Number(string? v) =>
        Version.TryParse(v?.Trim().TrimStart('v').Split('-', '+')[0], out var n)
            ? new Version(n.Major, n.Minor, Math.Max(n.Build, 0), Math.Max(n.Revision, 0))
            : null;
}

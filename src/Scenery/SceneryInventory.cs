/*
 * Builds an inventory of installed scenery for MSFS and X-Plane and signs it, plus a throttled
 * progress reporter for scenery jobs. Scan finds simulator installs, lists their scenery
 * subfolders, checks registry entries against disk, and collects four-character airport codes from
 * folder names, MSFS manifest titles and X-Plane apt.dat files. File parsing goes through a cache
 * keyed by path that is reused while size and write time stay the same. The finished request is
 * hashed so an unchanged inventory can be recognised. SceneryJobReporter sends job status through
 * one gate, either on demand or from a background pump that throttles changes and sends
 * heartbeats.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValdaTec.Api;
using ValdaTec.Msfs;

namespace ValdaTec.Scenery;

/// <summary>Bulk inventory push: the request body plus the SHA-256 of that body, computed with the
/// same serializer options as the write path, so an unchanged inventory can be recognised.</summary>
public sealed class SceneryInventory
{
    /// <summary>
    /// MaxCodes and MaxPackages cap each list after sorting. An apt.dat with more than
    /// MaxAirportsPerPack airport headers contributes no codes at all.
    /// </summary>
    public const int MaxCodes=2000, MaxPackages=500, MaxAirportsPerPack=20;
    /// <summary>
    /// Files larger than these byte ceilings are skipped by Cached without being opened.
    /// </summary>
    public const long MaxAptDatBytes=64L*1024*1024, MaxManifestBytes=1L*1024*1024;
    public const string GlobalAirports="Global Airports";
    private readonly SceneryTargets _targets;
    private readonly SceneryRegistry _registry;
    /// <summary>
    /// Persists across scans and is shared by both parsers, keyed by full file path ignoring case.
    /// Every access holds _cacheLock.
    /// </summary>
    private readonly Dictionary<string,(long Size,DateTime Time,string[] Codes)> _fileCache=new(StringComparer.OrdinalIgnoreCase);
    private readonly object _cacheLock=new();
    public SceneryInventory(Func<IReadOnlyList<MsfsInstall>> detectMsfs,Func<string> communityPath,Func<string> xplaneRoot,
        SceneryRegistry registry,string? localAppData=null)
    { _targets=new SceneryTargets(detectMsfs,communityPath,xplaneRoot,localAppData); _registry=registry; }

    public SceneryInventorySnapshot Scan()
    {
        IReadOnlyList<SimInstall> all;
        // If detection throws, the scan goes on with no installs, so both Found flags end up false
        // and only registry data remains.
        try { all=_targets.Installs(); } catch { all=Array.Empty<SimInstall>(); }
        var installs=all.Select(i=>(i,Folders: ListFolders(i.Family=="msfs"?WithOneStore(i.Dir):new[]{i.Dir}))).ToList();
        // Found means at least one root existed and was enumerated without error, even if it held
        // no subfolders.
        var msfsFound=installs.Any(x=>x.i.Family=="msfs" && x.Folders.found);
        var xpFound=installs.Any(x=>x.i.Family=="xplane" && x.Folders.found);
        // Dedup by full path means a folder reached through two installs is parsed and counted
        // once.
        var msfsDirs=Distinct(installs.Where(x=>x.i.Family=="msfs").SelectMany(x=>x.Folders.folders));
        var xpDirs=Distinct(installs.Where(x=>x.i.Family=="xplane").SelectMany(x=>x.Folders.folders));
        var installed=new SortedSet<string>(StringComparer.Ordinal);
        var present=new List<SceneryRegistryEntry>();
        var missing=new List<(string PackageId,string Dir)>();
        foreach (var e in _registry.All())
        {
            // Entries whose install directory is absent or unreadable are skipped: they are
            // neither reported nor removed.
            if (!SafeExists(e.Dir,".")) continue;
            int have=e.Folders.Count(f=>SafeExists(e.Dir,f));
            // Installed only when every listed folder exists, so an entry with an empty folder
            // list never counts. Example: with 3 folders and 2 present, the entry is neither
            // installed nor missing, and it stays in the registry.
            if (e.Folders.Count>0 && have==e.Folders.Count) { installed.Add(e.PackageId); present.Add(e); continue; }
            if (have==0) missing.Add((e.PackageId,e.Dir));
        }
        // Only entries with none of their folders on disk are dropped from the registry, before
        // the request is built.
        if (missing.Count>0) _registry.Remove(missing);
        var req=new SceneryInventoryReq {
            Packages=installed.Take(MaxPackages).ToList(),
            Msfs=Codes(msfsDirs.SelectMany(MsfsPackCodes)),
            XPlane=Codes(xpDirs.SelectMany(XPlanePackCodes)),
            MsfsFound=msfsFound,
            XPlaneFound=xpFound,
            Installs=installs.Where(x=>x.Folders.found).Select(x=>new SceneryInstallInv {
                Id=x.i.Id,
                // Owning install's OWN entries only: a package id belonging to the other
                // simulator never appears under this install.
                Packages=present.Where(e=>SceneryTargets.SamePath(e.Dir,x.i.Dir)).Select(e=>e.PackageId).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(MaxPackages).ToList(),
                Icaos=Codes(x.Folders.folders.SelectMany(d=>x.i.Family=="msfs"?MsfsPackCodes(d):XPlanePackCodes(d)))
            }).ToList()
        };
        // Drops cache entries for files under folders not seen in this scan, so the cache only
        // covers current packs.
        PruneCache(msfsDirs.Concat(xpDirs));
        return new SceneryInventorySnapshot(req,Signature(req),msfsDirs.Count,xpDirs.Count,missing.Select(r=>r.PackageId).Distinct(StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// Trailing separators are trimmed first so "...\Community\" still gives its real parent. If
    /// resolution throws, only the community path is returned.
    /// </summary>
    internal static IReadOnlyList<string> WithOneStore(string community)
    {
        var list=new List<string>{community};
        try { var parent=Path.GetDirectoryName(Path.GetFullPath(community).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar));
            if (parent!=null) list.Add(Path.Combine(parent,"Official","OneStore")); } catch { }
        return list;
    }

    private static (bool found,List<string> folders) ListFolders(IReadOnlyList<string> roots)
    {
        bool found=false; var folders=new List<string>();
        foreach (var root in roots)
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                var subs=Directory.EnumerateDirectories(root).Where(d=>
                    {
                        var nm=Path.GetFileName(d);
                        // Staging folders for installs in progress are excluded.
                        return nm!=null && nm.Length>0 && !nm.StartsWith(SceneryInstaller.StagingPrefix,StringComparison.OrdinalIgnoreCase);
                    }).ToList();
                // found is set only after enumeration succeeds, so a root that throws leaves found
                // false and adds no folders.
                folders.AddRange(subs); found=true;
            }
            catch { }
        }
        return (found,folders);
    }
    /// <summary>
    /// Sorting before Take makes the truncation and the resulting signature deterministic across
    /// scans.
    /// </summary>
    private static List<string> Codes(IEnumerable<string> codes)=>codes.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(MaxCodes).ToList();

    internal IEnumerable<string> MsfsPackCodes(string dir)
    {
        var fromName=IcaoTokens(Path.GetFileName(dir)).ToList(); // the pack's own name is trusted (costs nothing)
        var fromManifest=Cached(Path.Combine(dir,"manifest.json"),MaxManifestBytes,ManifestCodes);
        return fromName.Concat(fromManifest);
    }
    internal IEnumerable<string> XPlanePackCodes(string dir)
    {
        var name=Path.GetFileName(dir);
        // The name tokens are computed but discarded when the pack is Global Airports.
        var fromName=IcaoTokens(name).ToList();
        // The worldwide apt.dat lists thousands of airports; parsing it on every scan is both
        // costly and useless, so that package contributes nothing.
        if (string.Equals(name,GlobalAirports,StringComparison.OrdinalIgnoreCase)) return Array.Empty<string>();
        var fromApt=Cached(Path.Combine(dir,"Earth nav data","apt.dat"),MaxAptDatBytes,AptDatCodes);
        return fromName.Concat(fromApt);
    }

    /// <summary>stat then parse-only-if-changed, one size ceiling, corrupt = ignored. A malformed
    /// or oversized file contributes nothing.</summary>
    private string[] Cached(string path,long maxBytes,Func<string,string[]> parse)
    {
        FileInfo fi;
        // A missing or oversized file returns empty before any read or cache lookup.
        try { fi=new FileInfo(path); if (!fi.Exists || fi.Length>maxBytes) return Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
        // A hit needs both the same length and the same UTC write time, so touching or resizing a
        // file forces a reparse.
        lock (_cacheLock) if (_fileCache.TryGetValue(path,out var hit) && hit.Size==fi.Length && hit.Time==fi.LastWriteTimeUtc) return hit.Codes;
        string[] codes;
        // A parse failure is cached as an empty result, so a corrupt file is not reparsed until it
        // changes.
        try { codes=parse(path); } catch { codes=Array.Empty<string>(); }
        // The lock is not held while parsing, so two concurrent scans may parse the same file. The
        // last store wins.
        lock (_cacheLock) _fileCache[path]=(fi.Length,fi.LastWriteTimeUtc,codes);
        return codes;
    }
    private void PruneCache(IEnumerable<string> dirs)
    {
        var alive=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in dirs) { alive.Add(Path.Combine(d,"manifest.json")); alive.Add(Path.Combine(d,"Earth nav data","apt.dat")); }
        // Keys are copied to a list before removal so the dictionary is not changed while being
        // enumerated.
        lock (_cacheLock) foreach (var k in _fileCache.Keys.Where(k=>!alive.Contains(k)).ToList()) _fileCache.Remove(k);
    }

    public static string[] AptDatCodes(string path)
    {
        // BOM detection is on, so UTF-16 files with a BOM are read correctly too.
        using var reader=new StreamReader(path,Encoding.UTF8,true);
        return AptDatCodes(reader);
    }

    public static string[] AptDatCodes(TextReader reader)
    {
        var set=new SortedSet<string>(StringComparer.Ordinal);
        int airports=0; string? line;
        while ((line=reader.ReadLine())!=null)
        {
            // The raw code from both row kinds, verbatim.
            var t=line.AsSpan().TrimStart();
            // Cheap prefilter: every row code wanted here starts with '1', so other rows are never
            // split.
            if (t.Length<3 || t[0]!='1') continue; // airport header rows are 1/16/17, metadata rows 1302
            // Splits on whitespace into at most 6 fields. Example: "1 433 0 0 KSEA Seattle Tacoma
            // Intl" gives f[4]="KSEA", and the rest of the name stays in f[5].
            var f=line.Split((char[]?)null,6,StringSplitOptions.RemoveEmptyEntries);
            if (f.Length<3) continue;
            switch (f[0])
            {
                case "1": case "16": case "17":
                    if (f.Length<5) continue;
                    // On the 21st airport header the whole file yields nothing rather than a
                    // partial list.
                    if (++airports>MaxAirportsPerPack) return Array.Empty<string>();
                    AddCode(set,f[4]);
                    continue;
                case "1302":
                    // Only metadata rows whose key is icao_code contribute. f[2] is their value.
                    if (string.Equals(f[1],"icao_code",StringComparison.OrdinalIgnoreCase)) AddCode(set,f[2]);
                    continue;
                default: continue;
            }
        }
        return set.ToArray();
    }

    public static string[] ManifestCodes(string path)
    {
        // Trailing commas and comments are tolerated. Malformed JSON throws, and Cached turns that
        // into an empty result.
        using var doc=JsonDocument.Parse(File.ReadAllBytes(path),new JsonDocumentOptions { AllowTrailingCommas=true,CommentHandling=JsonCommentHandling.Skip });
        return ManifestCodes(doc.RootElement);
    }
    public static string[] ManifestCodes(JsonElement root)
    {
        if (root.ValueKind!=JsonValueKind.Object) return Array.Empty<string>();
        // Manifests for aircraft, liveries and instruments contribute no codes, compared ignoring
        // case.
        if (root.TryGetProperty("content_type",out var ct) && ct.ValueKind==JsonValueKind.String
            && ct.GetString()?.ToUpperInvariant() is "AIRCRAFT" or "LIVERY" or "INSTRUMENTS")
            return Array.Empty<string>();
        // A missing or non-string title yields nothing. Only the title is tokenised.
        if (!root.TryGetProperty("title",out var title) || title.ValueKind!=JsonValueKind.String) return Array.Empty<string>();
        return IcaoTokens(title.GetString()??"").Distinct(StringComparer.Ordinal).ToArray();
    }

    private static void AddCode(SortedSet<string> codes,string raw)
    {
        var c=raw.Trim().ToUpperInvariant();
        // Example: " egll " becomes "EGLL" and is kept, while "1ABC" (digit first) and "ABC"
        // (length 3) are rejected.
        if (c.Length==4 && char.IsAsciiLetter(c[0]) && c.All(char.IsAsciiLetterOrDigit)) codes.Add(c);
    }

    /// <summary>Exactly-4-char ICAO tokens on [A-Za-z0-9] boundaries, starting with a letter.</summary>
    public static IEnumerable<string> IcaoTokens(string name)
    {
        // The loop runs one past the end so a run of alphanumerics ending the string is still
        // checked.
        int start=-1;
        for (int i=0;i<=name.Length;i++)
        {
            if (i<name.Length && char.IsAsciiLetterOrDigit(name[i])) { if (start<0) start=i; continue; }
            // Any non-alphanumeric character ends a run. Example: "Pack-EGLL_v2" has runs "Pack",
            // "EGLL" and "v2", yielding "PACK" and "EGLL".
            if (start>=0 && i-start==4 && char.IsAsciiLetter(name[start])) yield return name.Substring(start,4).ToUpperInvariant();
            start=-1;
        }
    }

    /// <summary>SHA-256 (uppercase hex) over the EXACT outbound body: same options, same order, same
    /// string normalization as the wire format.</summary>
    internal static string Signature(SceneryInventoryReq req)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(req,ApiClient.JsonOpts)));

    /// <summary>
    /// Passing "." tests the directory itself. Any exception from path handling counts as absent.
    /// </summary>
    private static bool SafeExists(string dir,string folder) { try { return Directory.Exists(Path.Combine(dir,folder)); } catch { return false; } }
    private static List<string> Distinct(IEnumerable<string> paths)
    {
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var list=new List<string>();
        foreach (var p in paths)
        {
            // Paths that cannot be resolved are dropped. The first spelling seen for a key is
            // kept.
            string key; try { key=Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar); } catch { continue; }
            if (seen.Add(key)) list.Add(p);
        }
        return list;
    }
}

/// <summary>Async progress reporter for one scenery job: sends at most every MinInterval while
/// progress changes, else every Heartbeat, and ends on 404/409 (Lost). All reports share one
/// gate so they never overlap, and the pump sends off the caller's thread.</summary>
internal sealed class SceneryJobReporter:IAsyncDisposable
{
    /// <summary>
    /// Minimum gap between change-driven sends.
    /// </summary>
    public static readonly TimeSpan DefaultMinInterval=TimeSpan.FromSeconds(4);
    /// <summary>
    /// Gap after which the current state is resent even without changes.
    /// </summary>
    public static readonly TimeSpan DefaultHeartbeat=TimeSpan.FromSeconds(25);
    private readonly ApiClient _api;
    private readonly Guid _id;
    private readonly TimeProvider _time;
    private readonly TimeSpan _min,_heartbeat;
    /// <summary>
    /// Serialises every send, from both the pump and SendNowAsync, so requests never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate=new(1,1);
    private readonly CancellationTokenSource _stop=new();
    private readonly object _sync=new();
    private Task? _pump;
    private string _status="DOWNLOADING";
    private int _progress;
    private bool _dirty;
    /// <summary>
    /// Timestamp of the last completed send attempt. It is set at construction, so the first
    /// heartbeat waits a full heartbeat.
    /// </summary>
    private long _lastSent;
    public CancellationTokenSource Lost { get; }=new();

    public SceneryJobReporter(ApiClient api,Guid id,TimeProvider? time=null,TimeSpan? minInterval=null,TimeSpan? heartbeat=null)
    {
        _api=api; _id=id; _time=time??TimeProvider.System;
        _min=minInterval??DefaultMinInterval; _heartbeat=heartbeat??DefaultHeartbeat;
        _lastSent=_time.GetTimestamp();
    }

    /// <summary>One awaited report through the shared gate: it lands after every in-flight pump
    /// send and clears any held intermediate report, so no stale report trails it.</summary>
    public async Task<ReportResult> SendNowAsync(SceneryJobReportReq req,CancellationToken ct=default)
    {
        // Clearing _dirty stops the pump from later sending the older state. A null Progress keeps
        // the previous percentage.
        lock (_sync) { _status=req.Status; _progress=req.Progress ?? _progress; _dirty=false; }
        return await SendAsync(req,ct);
    }

    public void Progress(string status,int percent)
    {
        lock (_sync)
        {
            percent=Math.Clamp(percent,0,100);
            // Identical reports after clamping are ignored and do not mark the state dirty.
            if (status==_status && percent==_progress) return;
            _status=status; _progress=percent; _dirty=true;
        }
    }

    public void StartPump()
    {
        // A second call does nothing while a pump task already exists.
        if (_pump!=null) return;
        _pump=Task.Run(async()=>
        {
            try
            {
                while (!_stop.IsCancellationRequested && !Lost.IsCancellationRequested)
                {
                    // Ticks at most every second, or every _min if shorter. With the defaults it
                    // checks every 1 s.
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(1000,_min.TotalMilliseconds)),_time,_stop.Token);
                    SceneryJobReportReq? req=null;
                    lock (_sync)
                        if ((_dirty && _time.GetElapsedTime(Volatile.Read(ref _lastSent))>=_min)
                            || _time.GetElapsedTime(Volatile.Read(ref _lastSent))>=_heartbeat)
                        { req=new SceneryJobReportReq { Status=_status,Progress=_progress }; _dirty=false; }
                    if (req!=null) await SendAsync(req,_stop.Token);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    private async Task<ReportResult> SendAsync(SceneryJobReportReq req,CancellationToken ct)
    {
        // Waiting for the gate is itself cancellable. On cancellation the gate is not taken, so
        // the finally never releases it.
        await _gate.WaitAsync(ct);
        try
        {
            // Once the job is lost no further calls reach the API.
            if (Lost.IsCancellationRequested) return ReportResult.Lost;
            await _api.ReportSceneryJobAsync(_id,req,ct);
            Volatile.Write(ref _lastSent,_time.GetTimestamp());
            return ReportResult.Ok;
        }
        catch (ApiException x) when (x.StatusCode is 404 or 409) { Lost.Cancel(); return ReportResult.Lost; }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        { Volatile.Write(ref _lastSent,_time.GetTimestamp()); return ReportResult.NetError; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Stops the pump and waits for it before disposing the gate and tokens it uses.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_pump!=null) try { await _pump; } catch { }
        _stop.Dispose(); _gate.Dispose(); Lost.Dispose();
    }
}

/// <summary>Default no-op notifier.</summary>
public sealed class NullSceneryNotifier:ISceneryNotifier
{
    /// <summary>
    /// Shared instance, since the notifier holds no state.
    /// </summary>
    public static readonly NullSceneryNotifier Instance=new();
    public void Show(string title,string body) { }
}

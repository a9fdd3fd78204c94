using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdaTec.Config;

public sealed class AppConfig
{
    public const string ApiBaseUrl = "https://cybedex.example/api/v1";

    public int LandingOverlayOpacity { get; set; } = 1;
    public int LandingOverlaySeconds { get; set; } = 8;
    public bool ShowPreviewScore { get; set; } = true;

    public const bool DiscordPresenceDefault = true;
    public bool DiscordPresence { get; set; } = DiscordPresenceDefault;

    [JsonIgnore] public bool LoadFailed { get; private set; }

    public static AppConfig Load()
    {
        var path = FilePath;
        try
        {
            if (!File.Exists(path)) return new AppConfig();
        }
        catch { return new AppConfig(); }   // e.g. DataDir path too long (PathTooLongException)

        string? text = null;
        // The loop ends once a read succeeds; a file locked or denied three times in a row (the
        // third failure is attempt 2) yields defaults flagged LoadFailed, so Save then leaves the
        // file untouched.
        for (int attempt = 0; text == null; attempt++)
        {
            try { text = File.ReadAllText(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (attempt >= 2) return new AppConfig { LoadFailed = true };
                System.Threading.Thread.Sleep(ReadRetryDelayMsForTest);
            }
        }

        var parsed = Parse(text);
        if (parsed != null) return Finish(parsed);   // the migration save may throw
        // Only unparseable JSON reaches here; the broken file is moved aside before the .tmp left
        // by an interrupted save is tried, so the next save cannot overwrite it.
        KeepBroken(path);
        try
        {
            var tmp = path + ".tmp";
            if (File.Exists(tmp))
            {
                var recovered = Parse(File.ReadAllText(tmp));
                if (recovered != null) return Finish(recovered);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* fall through */ }
        return new AppConfig();
    }

    private static AppConfig? Parse(string text)
    {
        // A JSON literal null deserializes to null and is turned into defaults here, so only a
        // JsonException marks the text as broken.
        try { return JsonSerializer.Deserialize<AppConfig>(text) ?? new AppConfig(); }
        catch (JsonException) { return null; }
    }

    private static AppConfig Finish(AppConfig cfg)
    {
        try
        {
            // UnsealApiKey returns true only for a legacy plaintext key, so the migration rewrite
            // runs once; a later load finds apiKeySealed instead.
            if (cfg.UnsealApiKey()) cfg.Save();   // legacy plaintext → sealed
            return cfg;
        }
        catch { return new AppConfig(); }   // DPAPI (CryptographicException) — a load must not crash
    }

    /// <summary>
    /// A broken config.json is kept as config.json.broken-*, no more than one
    /// copy at once.
    /// </summary>
    private static void KeepBroken(string path)
    {
        try
        {
            // Old copies are deleted first so that at most one broken file remains; a copy that
            // cannot be deleted is skipped and the move still runs.
            foreach (var old in Directory.GetFiles(Path.GetDirectoryName(path)!, Path.GetFileName(path) + ".broken-*"))
            {
                try { File.Delete(old); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* keep the new copy */ }
            }
            // The timestamp has second resolution, so two moves within one second give the same
            // name and the second move throws, leaving the file in place.
            File.Move(path, path + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* file in use — keep it */ }
    }

    private static readonly object SaveGate = new();

    // Test seam: fires after the temp file is durably written, before the swap.
    internal static Action<string>? BeforeReplaceForTest;

    public void Save()
    {
        // LoadFailed is set only by Load and is not serialized, so an instance built any other way
        // always saves.
        if (LoadFailed) return;   // never overwrite a config the pilot could still rescue
        // The lock serializes saves within this process only, since every save writes the same
        // .tmp path.
        lock (SaveGate)
        {
            try
            {
                // Sealing runs inside the try, so a protection failure is swallowed with the rest
                // of the save.
                SealApiKey();          // plaintext goes to disk only when DPAPI is unavailable
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var tmp = path + ".tmp";
                var bytes = System.Text.Encoding.UTF8.GetBytes(
                    JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(bytes);
                    // The bytes reach the disk before the rename, so a crash leaves either the old
                    // file or a complete .tmp that Load can recover.
                    fs.Flush(flushToDisk: true);
                }
                BeforeReplaceForTest?.Invoke(tmp);
                File.Move(tmp, path, overwrite: true);   // rename-over-existing: config.json is never missing on disk
            }
            catch
            {
                // Never let a config save crash the app.
            }
        }
    }

    // Test seam: retry delay for a transiently locked config.json (default 100 ms).
    internal static int ReadRetryDelayMsForTest = 100;

    [JsonIgnore] public string ApiKey { get; set; } = "";

    /// <summary>DPAPI-sealed key; null when absent.</summary>
    [JsonPropertyName("apiKeySealed")] public string? ApiKeySealed { get; set; }

    /// <summary>Legacy plaintext — migrated to <see cref="ApiKeySealed"/> on first load; written only when DPAPI is unavailable.</summary>
    [JsonPropertyName("apiKey")] public string? ApiKeyPlain { get; set; }

    /// <summary>Tolerates <see langword="null"/> (a hand-edited file may hold one).</summary>
    internal bool UnsealApiKey()
    {
        var plain = SecretStore.Unprotect(ApiKeySealed);
        // The sealed key wins whenever it opens; a leftover plaintext copy is then dropped without
        // being used.
        if (plain != null) { ApiKey = plain; ApiKeyPlain = null; return false; }
        // The sealed text is kept as it is, so a file copied from another account still opens
        // where it was sealed; the empty ApiKey makes the next SealApiKey clear it.
        if (!string.IsNullOrEmpty(ApiKeySealed)) { ApiKey = ""; return false; }   // unsealable on another account/PC: re-login with the saved callsign
        if (string.IsNullOrEmpty(ApiKeyPlain)) return false;
        ApiKey = ApiKeyPlain; ApiKeyPlain = null; return true;
    }

    internal void SealApiKey()
    {
        // An empty key clears both stored forms, so signing out removes the key from disk on the
        // next save.
        if (string.IsNullOrEmpty(ApiKey)) { ApiKeySealed = null; ApiKeyPlain = null; return; }
        var sealed64 = SecretStore.Protect(ApiKey);
        if (sealed64 != null) { ApiKeySealed = sealed64; ApiKeyPlain = null; }
        else { ApiKeySealed = null; ApiKeyPlain = ApiKey; }   // DPAPI unavailable: keep the pre-1.9.2 behaviour
    }
    public string PilotName { get; set; } = "";
    public bool AutoStart { get; set; } = true;
    public bool AutoFreeFlight { get; set; } = true;
    /// <summary>
    /// Dev/test override of the API base URL. Empty means <see cref="DefaultApiBaseUrl"/>.
    /// </summary>
    public string? BaseUrlOverride { get; set; }
    [JsonIgnore] public string EffectiveBaseUrl =>
        !string.IsNullOrWhiteSpace(BaseUrlOverride) ? BaseUrlOverride!.TrimEnd('/') : DefaultApiBaseUrl;
    public bool StartMinimized { get; set; } = false;
    public bool LaunchWithMsfs { get; set; } = false;
    public bool StartWithWindows { get; set; } = false;
    public uint ScreenshotHotkeyModifiers { get; set; } = Photos.GlobalScreenshotHotkey.MOD_CONTROL | Photos.GlobalScreenshotHotkey.MOD_SHIFT;
    public uint ScreenshotHotkeyKey { get; set; } = 0x7B; // VK_F12
    public string? ScreenshotOwnerId { get; set; }
    public string? ScreenshotOwnerKeyHash { get; set; }
    public bool DiscordHideRoute { get; set; } = false;
    public bool LandingOverlay { get; set; }
    public bool LandingOverlayInSim { get; set; }
    public bool SimTraffic { get; set; }
    public bool SimTrafficChosen { get; set; }
    public int SimTrafficDefaults { get; set; }
    /// <returns><see langword="true"/> when the defaults were applied.</returns>
    internal bool ApplySimTrafficDefaults()
    {
        if (SimTrafficDefaults >= 1) return false;
        // Runs at most once per config: a pilot who already had traffic on is marked as having
        // chosen it, otherwise traffic is switched on as the new default.
        if (SimTraffic) SimTrafficChosen = true; else SimTraffic = true;
        SimTrafficDefaults = 1;
        return true;
    }
    public bool SimTrafficXPlaneLabels { get; set; }
    public string? Language { get; set; }
    public string? AccountLocale { get; set; }
    public string Theme { get; set; } = "system";
    public int SimTrafficRadiusNm { get; set; } = 40;
    public int SimTrafficMax { get; set; } = 20;
    public List<string> SimTrafficModelFolders { get; set; } = new();
    public List<string> SimTrafficVmrFiles { get; set; } = new();
    public bool ShareAirportLayouts { get; set; } = false;
    public bool AutoSubmit { get; set; } = false;
    public int AutoSubmitDelaySec { get; set; } = 30;
    public bool AutoSubmitSkipMoved { get; set; } = true;
    public bool AutoSubmitSkipDiverted { get; set; } = true;
    public bool AutoSubmitSkipRemarks { get; set; }
    public bool AutoSubmitSkipFree { get; set; }

    public SimSource SimSource { get; set; }
    public bool WasmInstalled { get; set; }
    public string? CommunityPath { get; set; }
    public bool WasmPromptDismissed { get; set; }

    private static string? ProfileRoot
    {
        // An empty variable counts as unset, so VAT_PROFILE_ROOT= falls back to the real user
        // folders.
        get { var p = Environment.GetEnvironmentVariable(ProfileRootEnv); return p is { Length: > 0 } ? p : null; }
    }

    internal const string ProfileRootEnv = "VAT_PROFILE_ROOT";

    /// <summary>
    /// With a profile root of /p, settings go to /p/Roaming/ValdaTec and debug files to
    /// /p/Local/ValdaTec, mirroring the Windows AppData layout.
    /// </summary>
    public static string DataDir => ProfileRoot is { } root
        ? Path.Combine(root, "Roaming", "ValdaTec")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValdaTec");
    public static string DebugDir => ProfileRoot is { } root
        ? Path.Combine(root, "Local", "ValdaTec")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdaTec");
    private static string FilePath => Path.Combine(ConfigDir, "config.json");
    public static string ConfigDir =>
        Environment.GetEnvironmentVariable("VAT_CONFIG_DIR") is { Length: > 0 } dir ? dir : DataDir;

    // Runtime seam: the const ApiBaseUrl stays the canonical URL; the default
    // may be overridden here. BaseUrlOverride still wins for any build.
    internal static string DefaultApiBaseUrl { get; set; } = ApiBaseUrl;
    public bool StabilizedGateOverlay { get; set; } = true;

    public string? XPlaneHost { get; set; }
    public int XPlanePort { get; set; }

    public string? XPlaneRootPath { get; set; }
}

public readonly record struct AutostartResult(bool Ok, string Message);

using CommunityToolkit.Mvvm.Input;
using ValdaTec.Api;
using ValdaTec.Capture;
using ValdaTec.Discord;
using ValdaTec.Flight;
using ValdaTec.Localization;
using ValdaTec.Msfs;
using ValdaTec.Photos;
using ValdaTec.Scenery;
using ValdaTec.Sim.Traffic;

namespace ValdaTec.ViewModels;

// The view model's members that join the services of the program to the window: updates,
// bookings, stats, Discord, scenery, traffic models, sim writes and the WASM card, screenshots.
public partial class MainViewModel
{
    // ── Updates ──────────────────────────────────────────────────────────────

    /// <summary>How long a transient update line (up to date, check failed…) stays.</summary>
    private static readonly TimeSpan TransientUpdateStatusFor = TimeSpan.FromSeconds(8);

    /// <summary>Clears the transient line after a while, unless a newer status replaced it.</summary>
    private async Task ClearTransientUpdateStatusAsync(string text)
    {
        await Task.Delay(TransientUpdateStatusFor);
        Post(() => { if (UpdateStatusText == text) UpdateStatusText = ""; });
    }

    // ── Bookings ─────────────────────────────────────────────────────────────

    /// <summary>
    /// The bookings, or null when they could not be had: a revoked key reports the lost auth,
    /// any other failure is logged. A cancelled request still throws.
    /// </summary>
    internal static async Task<List<BookingDto>?> TryGetBookingsAsync(ApiClient api, Action authLost,
        Action<string> log, CancellationToken ct)
    {
        try
        {
            return await api.GetBookingsAsync(ct);
        }
        catch (ApiException e) when (e.StatusCode == 401)
        {
            authLost();
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            log(Loc.T("bookings.loadFailed", ("message", e.Message)));
            return null;
        }
    }

    /// <summary>Rebuilds the bookings list, so every row is drawn again (in the current language).</summary>
    private void ApplyBookings(IReadOnlyList<BookingDto> list)
    {
        Bookings.Clear();
        foreach (var b in list) Bookings.Add(b);
    }

    // ── Stats ────────────────────────────────────────────────────────────────

    /// <summary>The stats page's texts that hold before any account data, and its chart flag.</summary>
    private void InitSections()
    {
        StatsSubtitle = Loc.T("stats.subtitle");
        ScoreBars.CollectionChanged += (_, _) => HasScoreChart = ScoreBars.Count > 0;
    }

    /// <summary>The account line, the rank scale, the 30-day unit and the score chart.</summary>
    private void ApplyStatsSections(TrackerMeDto me)
    {
        AccountAirline = me.Airline?.Name ?? "";
        StatsSubtitle = Loc.T("stats.subtitle");
        StatsFlights30dUnit = Loc.T("stats.flightsUnit", ("count", me.Flights30d));
        StatsScaleFrom = me.Rank is { } rank ? Loc.T("stats.scaleFrom", ("rank", rank.Title), ("xp", Grp(rank.MinXp))) : "";
        var next = me.NextRank;
        // Flights and hours are named only when the next rank asks for both.
        StatsScaleTo = next is null ? ""
            : next.MinFlights is null || next.MinHours is null
                ? Loc.T("stats.scaleToXp", ("rank", next.Title), ("xp", Grp(next.MinXp)))
                : Loc.T("stats.scaleTo", ("rank", next.Title), ("xp", Grp(next.MinXp)),
                    ("count", next.MinFlights ?? 0), ("hours", Grp(next.MinHours ?? 0)));
        // The latest 20 scores, oldest on the left.
        ScoreBars.Clear();
        foreach (var s in me.RecentScores.OrderBy(s => s.At).TakeLast(20)) ScoreBars.Add(ScoreBar.From(s));
    }

    // ── Discord ──────────────────────────────────────────────────────────────

    private void InitDiscord() => _discord.SetEnabled(OptDiscordPresence);

    /// <summary>Hands Discord what the flight shows now: preparing while the sim is linked,
    /// the phase in flight, arrived until filed, nothing otherwise.</summary>
    private void FeedDiscord()
    {
        var state = _auto?.State ?? AutoState.Idle;
        var booking = _auto?.Active;
        bool flying = state is AutoState.Recording or AutoState.AwaitingSubmit;
        string? dep = booking?.DepartureIcao ?? (flying ? RouteDep : null);
        string? arr = booking?.ArrivalIcao ?? (flying ? RouteArr : null);
        string? aircraft = booking?.AircraftTypeCode ?? _auto?.Latest?.AircraftTitle;
        DateTime? started = flying && _flightStartUtc != default ? _flightStartUtc : null;
        var snapshot = state switch
        {
            AutoState.Recording => new PresenceSnapshot(PresenceStage.InFlight, _auto!.Recorder?.CurrentPhase ?? Phase.Preflight,
                dep, arr, aircraft, _auto.Latest?.AltitudeMslFt, started, _etaUtc),
            AutoState.AwaitingSubmit => new PresenceSnapshot(PresenceStage.Arrived, Phase.TaxiIn, dep, arr, aircraft, StartedUtc: started),
            AutoState.Armed or AutoState.Connected when _simConnected =>
                new PresenceSnapshot(PresenceStage.Preparing, Departure: dep, Arrival: arr, Aircraft: aircraft),
            _ => new PresenceSnapshot(PresenceStage.Hidden),
        };
        _discord.Update(snapshot, OptDiscordHideRoute);
    }

    // ── Scenery ──────────────────────────────────────────────────────────────

    /// <summary>How many finished installs the Settings card lists.</summary>
    private const int SceneryHistoryKeep = 5;

    private SceneryQueueState _sceneryState = new(null, null, 0);

    /// <summary>
    /// Scenery picked on the website: the queue polls the server while the account is linked and
    /// hands each job to the installer; the window shows its progress and the last results.
    /// </summary>
    private void InitScenery()
    {
        _msfsInstalls = CommunityLocator.Detect();
        var registry = new SceneryRegistry();
        ISceneryNotifier notifier = OperatingSystem.IsWindows() ? new WindowsToastNotifier(CrashLog.Note) : NullSceneryNotifier.Instance;
        var targets = new SceneryTargets(() => _msfsInstalls, () => _config.CommunityPath, () => _config.XPlaneRootPath);
        var inventory = new SceneryInventory(() => _msfsInstalls, () => _config.CommunityPath ?? "",
            () => _config.XPlaneRootPath ?? "", registry);
        // The installer is made per job, so it uses the client the view model holds at that time.
        _sceneryQueue = new SceneryQueue(() => _api,
            (job, progress, ct) => new SceneryInstaller(_api, targets, notifier, CrashLog.Note) { Registry = registry }
                .InstallAsync(job, progress, ct),
            () => IsAuthorized, CrashLog.Note) { Inventory = inventory.Scan };
        _sceneryQueue.StateChanged += state => Post(() => ShowSceneryState(state));
        _sceneryQueue.Finished += (job, outcome) => Post(() => OnSceneryFinished(job, outcome));
        RelocalizeScenery();
        _sceneryQueue.Start();
    }

    [RelayCommand]
    private void CancelScenery() => _sceneryQueue?.CancelCurrent();

    private void ShowSceneryState(SceneryQueueState state)
    {
        _sceneryState = state;
        SceneryActive = state.Current is not null;
        SceneryPercent = state.Progress?.Percent ?? 0;
        SceneryCurrentText = state.Current is { } job ? SceneryInstaller.Describe(job) : Loc.T("scenery.idle");
        SceneryProgressText = state.Progress is { } p
            ? Loc.T("scenery.progress", ("stage", Loc.T("scenery.stage." + p.Stage)), ("pct", p.Percent))
            : "";
        SceneryWaitingText = state.Waiting > 0 ? Loc.T("scenery.waiting", ("count", state.Waiting)) : "";
    }

    private void OnSceneryFinished(SceneryJobDto job, SceneryOutcome outcome)
    {
        // A deferred job comes back from the server; a taken one is another tracker's.
        if (outcome.Result is SceneryResult.Deferred or SceneryResult.Taken) return;
        var what = SceneryInstaller.Describe(job);
        var error = outcome.Result == SceneryResult.Failed ? outcome.Error ?? SceneryError.Failed : null;
        LogLine(error is null ? Loc.T("scenery.log.ok", ("what", what))
            : error == SceneryError.Cancelled ? Loc.T("scenery.log.cancelled", ("what", what))
            : Loc.T("scenery.log.fail", ("what", what), ("reason", Loc.T("scenery.err." + error))));
        SceneryHistory.Insert(0, new SceneryHistoryItem(what, error!));
        while (SceneryHistory.Count > SceneryHistoryKeep) SceneryHistory.RemoveAt(SceneryHistory.Count - 1);
        // A new package may have made the X-Plane folder known.
        RefreshSimFolders();
    }

    private void RelocalizeScenery()
    {
        ShowSceneryState(_sceneryState);
        // The items build their words when read, so they are put back for the view to read again.
        var items = SceneryHistory.ToList();
        SceneryHistory.Clear();
        foreach (var item in items) SceneryHistory.Add(item);
        RefreshSimFolders();
    }

    /// <summary>The Community and X-Plane folders the installs go to, as the Settings card shows them.</summary>
    private void RefreshSimFolders()
    {
        CommunityPathText = _config.CommunityPath ?? _msfsInstalls.FirstOrDefault()?.CommunityPath ?? "";
        var xplane = SceneryTargets.NormalizeXPlaneRoot(_config.XPlaneRootPath)
            ?? SceneryTargets.FromInstallFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), null);
        XPlanePathText = xplane ?? "";
        XPlaneStatusText = xplane is null ? Loc.T("scenery.xplaneAuto") : "";
    }

    // ── Traffic models ───────────────────────────────────────────────────────

    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The model library of the settings' sources; the search itself waits for EnsureTrafficModels.</summary>
    private void InitTrafficModels()
    {
        _models = new ModelLibrary(_config);
        RefreshTrafficModelRows();
    }

    /// <summary>Searches the model sources once, in the background, and hands the catalogue to the traffic feed.</summary>
    private void EnsureTrafficModels()
    {
        if (_modelsStarted || _models is null) return;
        _modelsStarted = true;
        TrafficModelsBusy = true;
        RefreshTrafficModelRows();
        var models = _models;
        var manual = _config.XPlaneRootPath;
        _ = Task.Run(() =>
        {
            ModelCatalog catalog;
            try { catalog = models.Scan(XPlaneTrafficPlugin.Roots(LocalAppData, manual)); }
            catch (Exception ex) { CrashLog.Write("Traffic models", ex); catalog = models.Catalog; }
            Post(() =>
            {
                TrafficModelsBusy = false;
                _traffic?.SetModelCatalog(catalog);
                RefreshTrafficModelRows();
                if (catalog.Count > 0)
                    LogLine(Loc.T("traffic.modelsFound", ("count", catalog.Count), ("airlines", catalog.Airlines)));
            });
        });
    }

    /// <summary>The Settings rows of the model sources and the line above them.</summary>
    private void RefreshTrafficModelRows()
    {
        if (_models is null) return;
        var catalog = _models.Catalog;
        TrafficModelsStatus = !_modelsStarted ? Loc.T("settings.trafficModelsIdle")
            : TrafficModelsBusy ? Loc.T("settings.trafficModelsBusy", ("count", catalog.Count))
            : catalog.Count == 0 ? Loc.T("settings.trafficModelsNone")
            : Loc.T("settings.trafficModelsTotal", ("count", catalog.Count), ("airlines", catalog.Airlines));
        var read = _models.Sources;
        bool Yours(string path) => _config.SimTrafficModelFolders.Contains(path) || _config.SimTrafficVmrFiles.Contains(path);
        TrafficModelSourceRow Row(string path, bool vmr, string detail, string? problem) => new(
            Path.GetFileName(path.TrimEnd('/', '\\')), detail, path, Yours(path), vmr, problem);
        TrafficModelSources.Clear();
        foreach (var s in read)
        {
            var detail = s.Error is null ? Loc.T("settings.trafficModelsCount", ("count", s.Models), ("airlines", s.Airlines))
                : Loc.T("settings.trafficModelsUnreadable");
            if (Yours(s.Path)) detail += " · " + Loc.T("settings.trafficModelsYours");
            TrafficModelSources.Add(Row(s.Path, s.Kind == ModelSourceKind.Vmr, detail, s.Error));
        }
        // Sources the pilot named that the last search did not read yet.
        foreach (var path in _config.SimTrafficModelFolders.Concat(_config.SimTrafficVmrFiles))
            if (!read.Any(s => s.Path == path))
                TrafficModelSources.Add(Row(path, _config.SimTrafficVmrFiles.Contains(path),
                    Loc.T("settings.trafficModelsPending"), null));
    }

    /// <summary>Which CSL models the X-Plane installs have, checked off the UI thread.</summary>
    private void RefreshXPlaneModels()
    {
        int gen = ++_xplaneCslGen;
        var manual = _config.XPlaneRootPath;
        _ = Task.Run(() =>
        {
            var roots = XPlaneTrafficPlugin.Roots(LocalAppData, manual);
            var source = roots.Select(XPlaneTrafficPlugin.CslSource).FirstOrDefault(s => s is not null);
            Post(() =>
            {
                // A newer check has started meanwhile: its answer is the one shown.
                if (gen != _xplaneCslGen) return;
                _xplaneCslState = roots.Count == 0 ? XPlaneCslState.None
                    : source is null ? XPlaneCslState.Missing : XPlaneCslState.Found;
                _xplaneCslSource = source ?? "";
                _xplaneCslDir = roots.Count > 0 ? XPlaneTrafficPlugin.CslDir(roots[0]) : "";
                RelocalizeXPlaneModels();
            });
        });
    }

    private void RelocalizeXPlaneModels()
    {
        TrafficXPlaneNoCsl = _xplaneCslState == XPlaneCslState.Missing;
        TrafficXPlaneModels = _xplaneCslState switch
        {
            XPlaneCslState.Found => Loc.T("settings.trafficXpCsl", ("source", _xplaneCslSource)),
            XPlaneCslState.Missing => Loc.T("settings.trafficXpNoCsl"),
            _ => "",
        };
    }

    /// <summary>
    /// Puts the traffic plugin into every X-Plane on this PC while traffic is on: where the pilot
    /// chose traffic (<paramref name="announce"/>: just now) or X-Plane has CSL models. Only a
    /// pilot's choice reports a failure or a missing X-Plane; a missing CSL source is told once.
    /// </summary>
    private void EnsureXPlaneTrafficPlugin(bool announce, TimeSpan delay = default)
    {
        if (!SimWritesAllowed || !_config.SimTraffic) return;
        bool chosen = announce || _config.SimTrafficChosen;
        var manual = _config.XPlaneRootPath;
        _ = Task.Run(async () =>
        {
            try
            {
                if (delay > TimeSpan.Zero) await Task.Delay(delay);
                var roots = XPlaneTrafficPlugin.Roots(LocalAppData, manual);
                if (roots.Count == 0 && announce) LogLine(Loc.T("traffic.xpNotFound"));
                foreach (var root in roots)
                {
                    var csl = XPlaneTrafficPlugin.CslSource(root);
                    if (!XPlaneTrafficPlugin.ShouldInstall(chosen, csl))
                    {
                        LogLine(Loc.T("traffic.xpManual"));
                        continue;
                    }
                    var result = XPlaneTrafficPlugin.Ensure(root);
                    var dir = XPlaneTrafficPlugin.PluginDir(root);
                    if (result.Outcome is XPlaneTrafficPlugin.Outcome.Installed or XPlaneTrafficPlugin.Outcome.Updated)
                        LogLine(Loc.T("traffic.xpInstalled", ("path", dir)));
                    else if (result.Outcome == XPlaneTrafficPlugin.Outcome.Failed)
                    {
                        CrashLog.Note($"Трафик: плагин в {dir} не поставлен — {result.Error}");
                        if (announce) LogLine(Loc.T("traffic.xpInstallFailed", ("path", dir)));
                    }
                    if (csl is null && !_xpCslWarned)
                    {
                        _xpCslWarned = true;
                        LogLine(Loc.T("traffic.xpNoCsl", ("path", XPlaneTrafficPlugin.CslDir(root))));
                    }
                }
            }
            catch (Exception ex) { CrashLog.Write("Traffic X-Plane plugin", ex); }
        });
    }

    // ── Sim writes and the WASM module ───────────────────────────────────────

    /// <summary>Nothing is written into simulator folders while the VAT_NO_SIM_WRITES variable is set.</summary>
    private static bool SimWritesAllowed => string.IsNullOrEmpty(Environment.GetEnvironmentVariable(NoSimWritesEnv));

    /// <summary>The MSFS WASM module is not part of this build, so it can't be installed from here.</summary>
    public bool WasmSupported => false;

    private void InitWasm()
    {
        WasmInstalled = _config.WasmInstalled;
        ShowWasmPrompt = WasmSupported && !WasmInstalled && !_config.WasmPromptDismissed;
        RefreshWasmStatus();
    }

    private void RefreshWasmStatus()
    {
        WasmStatusText = !WasmSupported ? Loc.T("wasm.inst.notInBuild")
            : Loc.T(WasmInstalled ? "wasm.installed" : "wasm.notInstalled");
    }

    [RelayCommand]
    private void InstallWasm()
    {
        if (!WasmSupported)
        {
            WasmStatusText = Loc.T("wasm.inst.notInBuild");
            LogLine(WasmStatusText);
        }
    }

    /// <summary>The Community folder the pilot picked (the view's folder dialog hands its path).</summary>
    [RelayCommand]
    private void PickWasmFolder(string? path)
    {
        var community = CommunityLocator.NormalizeManualPath(path);
        if (community is null)
        {
            WasmStatusText = Loc.T("wasm.notCommunity");
            return;
        }
        _config.CommunityPath = community;
        _config.Save();
        RefreshSimFolders();
        WasmStatusText = Loc.T("wasm.folderPicked");
    }

    /// <summary>"I fly X-Plane": the prompt goes for good.</summary>
    [RelayCommand]
    private void DismissWasmPrompt()
    {
        _config.WasmPromptDismissed = true;
        _config.Save();
        ShowWasmPrompt = false;
    }

    // ── Screenshots ──────────────────────────────────────────────────────────

    /// <summary>
    /// The hotkey's shot of the simulator window for the flight being recorded: after the store and
    /// the flight are checked, the window is captured off the UI thread and kept as a PNG in the
    /// flight's folder with its flight.json. A failure is logged with its photos.* text; off
    /// Windows that is photos.unsupported.
    /// </summary>
    private async Task CaptureScreenshotAsync()
    {
        if (_screenshotCapturing) return;
        var store = _screenshotStore;
        var recorder = _auto?.Recorder;
        if (store is null)
        {
            LogLine(Loc.T(string.IsNullOrWhiteSpace(_screenshotsRoot) ? "photos.saveFailed" : "photos.identify"));
            return;
        }
        if (!Guid.TryParse(recorder?.SessionId, out var sessionId))
        {
            LogLine(Loc.T("photos.noFlight"));
            return;
        }
        var free = recorder!.FreeSession;
        var booking = _auto!.Active;
        var context = recorder.IsFree
            ? new ScreenshotStore.FlightContext(free?.FlightNumber, free?.DepartureIcao, free?.ArrivalIcao, true)
            : new ScreenshotStore.FlightContext(booking?.FlightNumber, booking?.DepartureIcao, booking?.ArrivalIcao, false);
        _screenshotCapturing = true;
        try
        {
            await Task.Run(() =>
            {
                var (bgra, width, height) = SimWindowCapture.Capture();
                SimWindowCapture.Save(store, sessionId, context, bgra, width, height);
            });
            CountCapturedScreenshot(store, sessionId);
            LogLine(Loc.T("photos.captured"));
        }
        catch (CaptureException ex)
        {
            LogLine(ex.Message);
        }
        finally
        {
            _screenshotCapturing = false;
        }
    }

    /// <summary>What the dialog needs of one flight's folder: its batch, saved draft, shots, and when the first was taken.</summary>
    internal static (ScreenshotStore.Batch? Batch, Guid[]? Draft, IReadOnlyList<Guid> Ids, DateTime? TakenAt)
        ReadScreenshotFlight(ScreenshotStore store, Guid flightId)
    {
        var ids = store.Photos(flightId);
        DateTime? takenAt = ids.Count > 0 ? File.GetCreationTime(store.OriginalPath(flightId, ids[0])) : null;
        return (store.LoadBatch(flightId), store.LoadDraft(flightId), ids, takenAt);
    }

    /// <summary>One more shot may be selected while the dialog is editable and fewer than four are.</summary>
    private bool CanSelectScreenshot()
        => ScreenshotCanEdit && ScreenshotChoices.Count(x => x.Selected) < ScreenshotStore.MaxDraftPhotos;

    /// <summary>Saves the selection as the flight's batch and uploads it; a failure keeps the batch for the retry timer.</summary>
    [RelayCommand]
    private async Task UploadScreenshots()
    {
        if (!ScreenshotCanUpload || ScreenshotFlight is not { } flight
            || _screenshotUploader is not { } uploader || _screenshotStore is not { } store) return;
        var selected = ScreenshotChoices.Where(x => x.Selected).Select(x => x.Id).ToArray();
        ScreenshotBusy = true;
        UpdateScreenshotCount();
        bool ok = false;
        try
        {
            await uploader.SelectAsync(flight.Id, selected);
            _screenshotBlocked.Remove(flight.Id);
            await uploader.UploadAsync(flight.Id);
            ok = true;
        }
        catch (Exception ex)
        {
            CrashLog.Note($"снимки: загрузка {flight.Id:D} не удалась — {ex.Message}");
        }
        finally
        {
            ScreenshotBusy = false;
        }
        // The dialog moved on to another flight or account: it keeps what it shows.
        if (!ShowScreenshotDialog || ScreenshotFlight?.Id != flight.Id || !ReferenceEquals(store, _screenshotStore)) return;
        if (ok)
        {
            await LoadScreenshotFlightAsync();
            return;
        }
        try { ApplyScreenshotBatchState(store.LoadBatch(flight.Id)); }
        catch (Exception ex) when (IsScreenshotReadFailure(ex) || ex is InvalidDataException) { }
        UpdateScreenshotCount();
        SetScreenshotStatus("photos.uploadFailed");
    }
}

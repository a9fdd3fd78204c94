/*
 * Handles account linking, auth checks, error cards, update scheduling, a background recovery
 * loop, bookings refresh, flight preview text and the in-app log. Most state changes that the view
 * binds to are routed through Post or the UI dispatcher. `_config` is the shared store: it is
 * saved after changes, and `_api` is reconfigured from it through ApplyConfig or Configure.
 * StartLink polls until approval, then stores the key and runs ValidateAuthAsync, which starts the
 * recovery loop and adopts the pilot name and locale. A 401 from those paths goes to
 * HandleAuthLost, which stops automation and wipes local auth. The lazily built UpdateFlow asks
 * CurrentUpdateBlock before acting, so active flights or a connected sim can hold back update
 * work.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValdaTec.Api;
using ValdaTec.Config;
using ValdaTec.Flight;
using ValdaTec.Localization;
using ValdaTec.Update;

namespace ValdaTec.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private void AdoptAccountLocale(string locale)
    {
        // Unsupported locales are ignored entirely, so neither config nor the active language
        // changes.
        if (!Loc.IsSupported(locale)) return;
        // The config is written only when the value differs, but Loc.SetAccount still runs every
        // time.
        if (_config.AccountLocale != locale)
        {
            _config.AccountLocale = locale;
            _config.Save();
        }
        Loc.SetAccount(locale);
    }

    [RelayCommand]
    private void Navigate(string page)
    {
        // The page name is parsed into the Page enum, and names that do not parse leave the page
        // unchanged.
        if (!Enum.TryParse<Page>(page, out var target)) return;
        // Without a linked account, Home is the only reachable page.
        if (!IsAuthorized && target != Page.Home) return;
        Page = target;
    }

    private static string RubText(double v)
        => Loc.T("units.rub", ("amount", Math.Round(v).ToString("#,0", Loc.Numbers)));

    private void UpdateProgressLine()
        => ProgressLine = Loc.T("flight.progressLine", ("done", ProgressText), ("left", RemainingText));

    private static void Push(List<double> list, double v)
    {
        list.Add(v);
        // Keeps at most 60 samples by dropping the oldest, so the 61st Push removes index 0.
        if (list.Count > 60) list.RemoveAt(0);
    }

    public void RefreshServerLink()
    {
        var l = Api.ApiClient.Link;
        // When the link is in some other state, ServerOk and ServerDown are both false.
        ServerOk = l == Api.ApiLink.Healthy;
        ServerDown = l == Api.ApiLink.Unavailable;
    }

    private void RecomputeState()
    {
        Post(() =>
        {
            // A null `_auto` counts as Idle, which leaves only ShowWaiting true.
            var state = _auto?.State ?? AutoState.Idle;
            ShowInProgress = state == AutoState.Recording;
            ShowFinished = state == AutoState.AwaitingSubmit;
            // Ready needs both a connected sim and an armed state, while the other two screens
            // depend only on state.
            ShowReady = _simConnected && state == AutoState.Armed;
            MonitorBusyAuto = _simConnected;
            // Waiting is the fallback whenever none of the three other screens applies.
            ShowWaiting = !ShowInProgress && !ShowFinished && !ShowReady;
            OnPropertyChanged(nameof(CurrentScreenshotCountText));
            if (!ShowInProgress) RestartArmed = false;
            // A discard confirmation that was armed for the finished screen is cancelled once that
            // screen is gone.
            if (!ShowFinished && _discardTarget == DiscardTarget.Finished) DisarmDiscard();
            if (ShowFinished) UpdateLandedPill();
            OnPropertyChanged(nameof(CanStartBooking));
        });
    }

    private void SetError(string msg)
        => Post(() =>
        {
            ErrorText = msg;
            HasError = true;
        });

    /// <summary>First internal-LOGIC failure of the session shows a card.</summary>
    public void ReportInternalError()
    {
        // Interlocked.Exchange lets exactly one caller, across threads, see the flag go from 0 to
        // 1. This method never resets it.
        if (Interlocked.Exchange(ref _internalErrorShown, 1) == 0)
            SetError(Loc.T("err.internal"));
    }

    private void ClearError() => Post(() =>
    {
        HasError = false;
        ErrorText = "";
    });

    private void OnCrashDetected()
        => SetError(Loc.T("err.crash"));

    [RelayCommand]
    private void DismissError()
    {
        HasError = false;
        ErrorText = "";
    }

    private static string DescribeError(Exception ex)
        => ex is ApiException ap
            ? (ap.StatusCode == 401 ? Loc.T("err.revoked") : Loc.T("err.api", ("code", ap.StatusCode), ("message", ap.Message)))
            : Loc.T("err.unreachable", ("message", ex.Message));

    [RelayCommand]
    private async Task CheckConnection()
    {
        // The client is reconfigured first so the check uses the current base URL and key.
        ApplyConfig();
        ConnCheckText = Loc.T("conn.checking");
        // For unlinked users the "checking" text is replaced at once and no request is sent.
        if (!IsAuthorized) { ConnCheckText = Loc.T("conn.notLinked"); return; }

        try
        {
            var list = await _api.GetBookingsAsync();
            ClearError();
            ConnCheckText = Loc.T("conn.ok", ("count", list.Count));
        }
        catch (ApiException a) when (a.StatusCode == 401)
        {
            // A 401 goes to HandleAuthLost, which raises its own error card, instead of the
            // generic SetError path.
            ConnCheckText = DescribeError(a);
            HandleAuthLost();
        }
        catch (Exception ex)
        {
            ConnCheckText = DescribeError(ex);
            SetError(DescribeError(ex));
        }
    }

    public Action? ShowWindowRequested { get; set; }

    public Action? ExitRequested { get; set; }

    public bool StartMinimizedConfig => _config.StartMinimized;

    public static bool IsStoreBuild => false;

    /// <summary>v-prefixed display string for the Settings/Update card.</summary>
    public string AppVersion => "v" + TrackerVersion.CurrentString;

    // ── Updates ──────────────────────────────────────────────────────────────

    private UpdateFlow Updates => _updateFlow ??= new UpdateFlow(
        async () =>
        {
            // The check result bundles the manifest with whether an update is already applied on
            // disk and the updater's last check error.
            var manifest = await _updater.CheckAsync();
            return new UpdateCheck(manifest, _updater.AppliedOnDisk, _updater.LastCheckError);
        },
        async m =>
        {
            var ok = await _updater.DownloadAndApplyAsync(m);
            // The install error is attached only when the install failed.
            return new UpdateInstall(ok, ok ? null : _updater.LastInstallError);
        },
        () => CurrentUpdateBlock,
        () =>
        {
            // The show-listener is stopped before the restart, which passes the tray and
            // automation state to the new process.
            Program.StopListeningForShow();
            _updater.RestartForUpdate(App.StartedInTray, IsAutoRunning);
        },
        async () =>
        {
            // Automation is stopped first, then a 700 ms pause passes before exit is requested.
            Post(StopAuto);
            await Task.Delay(700);
            Post(() => ExitRequested?.Invoke());
        },
        ReportUpdateAsync,
        text => Post(() => UpdateStatusText = text),
        text => Post(() => ShowTransientUpdateStatus(text)),
        LogLine,
        CrashLog.Write);

    /// <summary>
    /// Any flight screen or an active link attempt counts as blocking.
    /// </summary>
    private bool UpdateBlocked => ShowInProgress || ShowFinished || ShowReady || IsLinking;

    /// <summary>
    /// Flight wins over Sim. For example, while recording with the sim connected, the result is
    /// Flight.
    /// </summary>
    internal UpdateBlock CurrentUpdateBlock
        => UpdateBlocked ? UpdateBlock.Flight
            : _simConnected ? UpdateBlock.Sim
            : UpdateBlock.None;

    private void NudgeDeferredUpdate()
    {
        // Deferred update work is resumed only when nothing blocks it.
        if (Updates.HasDeferredWork && CurrentUpdateBlock == UpdateBlock.None)
            _ = Updates.NudgeAsync();
    }

    private void StartUpdateChecks()
    {
        _updater.Log += LogLine;
        // Runs a periodic check every 4 hours, plus the one-off check below 5 s after startup on
        // the thread pool.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromHours(4) };
        timer.Tick += (_, _) => Updates.TickAsync();
        timer.Start();
        _ = Task.Run(async () =>
        {
            await Task.Delay(5000);
            await Updates.TickAsync();
        });
    }

    private async Task ReportUpdateAsync(string kind, string toVersion, string? detail)
    {
        // Reports are sent only for linked accounts.
        if (!IsAuthorized) return;
        try
        {
            // Paths are scrubbed before truncation, so the 500-character cap applies to the
            // scrubbed text.
            if (detail != null) detail = UpdateService.ScrubLocalPaths(detail);
            if (detail != null && detail.Length > 500) detail = detail.Substring(0, 500);
            // Each report gets 5 s, and any failure is swallowed so reporting never interrupts the
            // update flow.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _api.ReportUpdateAsync(new UpdateEventReq
            {
                Kind = kind,
                FromVersion = TrackerVersion.CurrentString,
                ToVersion = toVersion,
                Detail = detail,
            }, cts.Token);
        }
        catch
        {
        }
    }

    [RelayCommand]
    private async Task CheckUpdateNow()
    {
        // Blocks re-entry while a manual check is still running.
        if (UpdateChecking) return;
        if (!UpdateService.IsUpdatable)
        {
            ShowTransientUpdateStatus(Loc.T("update.notUpdatable"));
            return;
        }
        UpdateChecking = true;
        try
        {
            await Updates.CheckNowAsync();
        }
        finally
        {
            // The finally block clears the busy flag even when the check throws.
            UpdateChecking = false;
        }
    }

    private void ShowTransientUpdateStatus(string text)
    {
        UpdateStatusText = text;
        // The clear runs off the calling thread and is given the text that was shown.
        _ = Task.Run(() => ClearTransientUpdateStatusAsync(text));
    }

    // ── Startup / auth ───────────────────────────────────────────────────────

    public void MaybeAutoStart()
    {
        if (!IsAuthorized) return;
        // Starts the recovery loop from the stored key straight away, before the server confirms
        // it.
        StartRecoveryLoop();
        _ = ValidateAuthAsync();
        if (ShouldStartSupervisor(_config.AutoStart, Program.Args))
            StartAutoCommand.Execute(null);
    }

    internal static bool ShouldStartSupervisor(bool autoStartSetting, IReadOnlyCollection<string> args)
        => autoStartSetting || args.Contains("--resume-auto");

    private async Task ValidateAuthAsync()
    {
        try
        {
            // The key is captured before the await so the result is dropped if the account changed
            // meanwhile.
            var key = _config.ApiKey;
            var me = await _api.GetMeAsync();
            // Safe to call again, because StartRecoveryLoop returns early when a loop for the same
            // URL and key is alive.
            StartRecoveryLoop();
            Post(() =>
            {
                if (key != _config.ApiKey || !IsAuthorized) return;
                AdoptScreenshotOwner(me.UserId, key);
                PilotName = me.PilotName;
                AdoptAccountLocale(me.Locale);
                // The pilot name is saved only when it changed.
                if (_config.PilotName != me.PilotName)
                {
                    _config.PilotName = me.PilotName;
                    _config.Save();
                }
            });
        }
        catch (ApiException a) when (a.StatusCode == 401)
        {
            HandleAuthLost();
        }
        catch
        {
        }
    }

    // ── Overlay ──────────────────────────────────────────────────────────────

    public double OverlaySecondsMin => Overlay.LandingOverlay.MinTouchdownSec;
    public double OverlaySecondsMax => Overlay.LandingOverlay.MaxTouchdownSec;

    public string OverlaySecondsText
        => Loc.T("settings.overlaySecondsValue", ("count", (int)OverlaySeconds));

    [RelayCommand]
    private void ShowOverlaySample() => _overlay.ShowSample();

    // ── Preview ──────────────────────────────────────────────────────────────

    private void ApplyPreview(PreviewDto? pv)
    {
        // Cleared to null when there is no preview, before the landed pill is refreshed.
        _previewActualIcao = pv?.Diversion?.ActualIcao;
        UpdateLandedPill();
        if (pv == null)
        {
            HasPreview = false;
            PreviewText = "";
            return;
        }
        HasPreview = true;
        ApplyPreviewCells(pv);

        // The fuel line appears only when burned fuel is known, and its cost is appended only when
        // CostFuel is present.
        var fuel = pv.FuelBurnedKg is int kg
            ? "\n" + Loc.T("preview.fuel", ("fuel", Loc.T("units.kg", ("count", kg))))
                + (pv.CostFuel is double cost ? " · " + RubText(cost) : "")
            : "";
        var landingG = pv.LandingLoadFactor is double g
            ? Loc.T("preview.landingG", ("g", g.ToString("0.00", Loc.Numbers)))
            : "";
        // Live recorder minutes are preferred, then the preview's flight time, then 0.
        var minutes = _auto?.Recorder?.FlownMinutes ?? pv.FlightTimeMin ?? 0;

        PreviewText = Loc.T("preview.score", ("score", pv.ScoreTotal), ("grade", pv.Grade ?? ""), ("xp", pv.XpAwarded))
            + "\n"
            + Loc.T("preview.landing", ("fpm", pv.LandingRateFpm))
            + landingG
            + Loc.T("preview.stats",
                ("violations", Loc.T("violations.count", ("count", pv.ViolationsCount))),
                ("minutes", Loc.T("units.min", ("count", minutes))),
                ("distance", Loc.T("units.km", ("count", pv.DistanceKm))))
            + fuel;
    }

    private void OnFlightResult(bool monitor, object source, LandingGroup landing, PreviewDto? preview, GateCall? gate = null)
    {
        // Monitor results without a preview keep the existing preview, while non-monitor results
        // always apply one, and a null clears it.
        if (!monitor || preview != null)
            ApplyPreview(preview);
        if (monitor)
        {
            _overlay.ObserveMonitor(source, landing, preview);
            return;
        }
        _overlay.ObserveFlight(source, landing, preview, gate);
    }

    private void RevertAutostart(Action set)
    {
        // The flag is true only while `set` runs and is reset even if `set` throws.
        _revertingAutostart = true;
        try
        {
            set();
        }
        finally
        {
            _revertingAutostart = false;
        }
    }

    private void UpdateSimNameFromConfig()
    {
        _simName = _config.SimSource switch
        {
            SimSource.Msfs => "MSFS",
            SimSource.XPlane => "X-Plane",
            _ => Loc.T("sim.generic"),
        };
        // The offline pill text is rewritten only when automation is not running.
        if (!IsAutoRunning)
            SimPillText = Loc.T("sim.pill.offline", ("sim", _simName));
    }

    // ── Account link ─────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task StartLink()
    {
        // Only one link attempt can run at a time.
        if (IsLinking) return;
        ApplyConfig();
        IsLinking = true;
        LinkCode = "";
        LinkStatusText = Loc.T("link.connecting");
        // A fresh token per attempt lets CancelLink stop this attempt's polling.
        _linkCts = new CancellationTokenSource();
        try
        {
            var start = await _api.LinkStartAsync(_linkCts.Token);
            _linkVerifyUrl = start.VerifyUrl;
            LinkCode = start.Code;
            LinkStatusText = Loc.T("link.confirmInBrowser");
            OpenBrowser(start.VerifyUrl);
            LogLine(Loc.T("link.openingBrowser"));

            // Falls back to 600 s when the server gives a non-positive expiry. The poll interval
            // is at least 2 s, so an IntervalSec of 0 becomes 2 s.
            var deadline = DateTime.UtcNow.AddSeconds(start.ExpiresInSec > 0 ? start.ExpiresInSec : 600);
            var interval = TimeSpan.FromSeconds(Math.Max(2, start.IntervalSec));
            while (DateTime.UtcNow < deadline)
            {
                // Waits before each poll, including the first.
                await Task.Delay(interval, _linkCts.Token);
                LinkPollDto poll;
                try
                {
                    poll = await _api.LinkPollAsync(start.PollToken, _linkCts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it reaches the outer handler and ends the
                    // attempt.
                    throw;
                }
                catch
                {
                    // Other poll failures are skipped and retried until the deadline.
                    continue;
                }

                // Approval counts only when a non-empty key arrives.
                if (poll.Status == "APPROVED" && !string.IsNullOrEmpty(poll.ApiKey))
                {
                    // Screenshot ownership is reset before the new key is stored, so earlier
                    // ownership does not carry over to the new account.
                    ResetScreenshotsForUnlink();
                    _config.ScreenshotOwnerId = null;
                    _config.ScreenshotOwnerKeyHash = null;
                    _config.ApiKey = poll.ApiKey;
                    _config.PilotName = poll.PilotName ?? "";
                    _config.Save();
                    _api.Configure(_config.EffectiveBaseUrl, _config.ApiKey);
                    PilotName = _config.PilotName;
                    IsAuthorized = true;
                    LinkStatusText = "";
                    ClearError();
                    LogLine(Loc.T("link.linked", ("name", PilotName)));
                    _ = ValidateAuthAsync();
                    if (_config.AutoStart && !IsAutoRunning)
                        StartAutoCommand.Execute(null);
                    return;
                }
                // EXPIRED leaves the loop early and falls through to the timeout message.
                if (poll.Status == "EXPIRED") break;
            }
            LinkStatusText = Loc.T("link.timeout");
        }
        catch (OperationCanceledException)
        {
            // A user cancel clears the status without showing a failure.
            LinkStatusText = "";
        }
        catch (Exception ex)
        {
            LinkStatusText = Loc.T("link.failed");
            LogLine(Loc.T("link.failedLog", ("message", ex.Message)));
        }
        finally
        {
            IsLinking = false;
            _linkCts = null;
        }
    }

    [RelayCommand]
    private void CancelLink() => _linkCts?.Cancel();

    [RelayCommand]
    private void OpenLinkPage()
    {
        if (!string.IsNullOrEmpty(_linkVerifyUrl))
            OpenBrowser(_linkVerifyUrl);
    }

    [RelayCommand]
    private async Task Unlink()
    {
        // Uses a two-step confirm, where the first press only arms and the second performs the
        // unlink.
        if (!UnlinkArmed)
        {
            UnlinkArmed = true;
            return;
        }
        UnlinkArmed = false;
        // Automation stops before the key is revoked.
        StopAuto();
        try
        {
            await _api.UnlinkAsync();
            LogLine(Loc.T("link.keyRevoked"));
        }
        catch (Exception ex)
        {
            LogLine(Loc.T("link.revokeFailed", ("message", ex.Message)));
        }
        // Local auth is cleared whether or not server revocation succeeded.
        ClearAuthLocal();
        LogLine(Loc.T("link.reset"));
    }

    [RelayCommand]
    private void DisarmUnlink() => UnlinkArmed = false;

    private void ClearAuthLocal()
    {
        ResetScreenshotsForUnlink();
        _config.ScreenshotOwnerId = null;
        _config.ScreenshotOwnerKeyHash = null;
        // The recovery loop is cancelled because its key is being discarded.
        _recoveryCts?.Cancel();
        _config.ApiKey = "";
        _config.PilotName = "";
        _config.Save();
        _api.Configure(_config.EffectiveBaseUrl, "");
        PilotName = "";
        IsAuthorized = false;
        ConnCheckText = "";
    }

    // ── Recovery loop ────────────────────────────────────────────────────────

    internal static bool RecoveryLoopRunsFor(bool alive, string? runningKey, string key)
        => alive && runningKey == key;

    private void StartRecoveryLoop()
    {
        // No loop is started without a key.
        if (string.IsNullOrWhiteSpace(_config.ApiKey)) return;
        var key = _config.EffectiveBaseUrl + "|" + _config.ApiKey;
        // Alive means the token is not cancelled and the task has not finished, which covers a
        // loop that crashed.
        var alive = _recoveryCts is { IsCancellationRequested: false }
            && _recoveryTask is { IsCompleted: false };
        if (RecoveryLoopRunsFor(alive, _recoveryKey, key)) return;

        // Any previous loop is cancelled before a new one replaces it.
        _recoveryCts?.Cancel();
        var cts = _recoveryCts = new CancellationTokenSource();
        _recoveryKey = key;
        Post(() => ReloadBookingsQuietAsync());
        Post(LoadUndelivered);

        // The loop gets its own client, configured once, so later `_api` reconfiguration does not
        // affect it.
        var client = new ApiClient();
        client.Configure(_config.EffectiveBaseUrl, _config.ApiKey);
        _recoveryTask = Task.Run(async () =>
        {
            try
            {
                // MinValue forces a cleanup sweep on the first pass, then one per hour.
                var nextSweep = DateTime.MinValue;
                while (!cts.IsCancellationRequested)
                {
                    if (DateTime.UtcNow >= nextSweep)
                    {
                        nextSweep = DateTime.UtcNow.AddHours(1);
                        try
                        {
                            // The size cap is 768 MiB, that is 805,306,368 bytes.
                            await RecoveryCleanup.SweepAsync(FlightBackup.Dir, cts.Token, 768L * 1024 * 1024);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            CrashLog.Write("RecoveryCleanup", ex);
                        }
                    }
                    // Runs one recovery pass, then waits 30 s, and the wait is cancellable.
                    await RecoveryService.RunOnceAsync(client, FlightBackup.Dir, cts.Token, null, OnUndelivered);
                    await Task.Delay(TimeSpan.FromSeconds(30), cts.Token);
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                CrashLog.Write("RecoveryLoop", ex);
            }
        });
    }

    private void HandleAuthLost()
    {
        Post(() =>
        {
            // Guards against handling the loss twice, for example when two 401s are queued.
            if (!IsAuthorized) return;
            StopAuto();
            ClearAuthLocal();
            SetError(Loc.T("link.authLost"));
            LogLine(Loc.T("link.authLostLog"));
        });
    }

    internal static bool IsBrowsableUrl(string? url)
        => !string.IsNullOrWhiteSpace(url)
            && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    private void OpenBrowser(string url)
    {
        if (!IsBrowsableUrl(url))
        {
            LogLine(Loc.T("link.urlNotOpened", ("url", url)));
            return;
        }
        try
        {
            // Shell execution opens the URL with the system handler, and launch failures are
            // ignored.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    // ── Bookings ─────────────────────────────────────────────────────────────

    public bool HasNoBookings => Bookings.Count == 0;

    public bool CanStartBooking
        => IsAutoRunning
            && !(_auto?.HeldWithoutSim ?? false)
            && (_auto?.CanStartByBooking ?? false);

    [RelayCommand]
    private void StartBooking(object? parameter)
    {
        if (parameter is not BookingDto booking || _auto == null) return;
        // Stays on the current page when the booking is refused.
        if (!_auto.StartByBooking(booking)) return;
        Page = Page.Home;
    }

    // ── Phase strip ──────────────────────────────────────────────────────────

    private void SetPhase(int index)
    {
        PhaseIndex = index;
        // PhaseReached is a high-water mark that never moves back.
        if (index > PhaseReached) PhaseReached = index;
    }

    /// <summary>
    /// GoAround maps back to the Approach slot (5), and any unlisted phase maps to 7.
    /// </summary>
    internal static int StripIndex(Phase p) => p switch
    {
        Phase.Preflight or Phase.TaxiOut => 0,
        Phase.Takeoff => 1,
        Phase.InitialClimb or Phase.Climb => 2,
        Phase.Cruise => 3,
        Phase.InitialApproach => 4,
        Phase.Approach => 5,
        Phase.Rollout or Phase.TaxiIn => 6,
        Phase.GoAround => 5,
        _ => 7,
    };

    // ── Log ──────────────────────────────────────────────────────────────────

    internal static string StampLogLine(DateTime now, string s)
        => now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + s;

    private void LogLine(string s)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Newest lines go first, and the oldest are trimmed from the end beyond 200.
            LogLines.Insert(0, StampLogLine(DateTime.Now, s));
            while (LogLines.Count > 200)
                LogLines.RemoveAt(LogLines.Count - 1);
        });
    }

    private void ApplyConfig() => _api.Configure(_config.EffectiveBaseUrl, _config.ApiKey);

    [RelayCommand]
    private async Task RefreshBookings()
    {
        ApplyConfig();
        if (!IsAuthorized)
        {
            LogLine(Loc.T("auto.notLinkedHint"));
            return;
        }
        try
        {
            var list = await _api.GetBookingsAsync();
            // The list is replaced in full rather than merged.
            Bookings.Clear();
            foreach (var b in list)
                Bookings.Add(b);
            // The same list is handed to automation, then the unfiled and pending views refresh.
            _auto?.SetBookings(list);
            RefreshUnfiled();
            _ = LoadPendingAsync(true);
            LogLine(Loc.T("bookings.loaded", ("count", list.Count)));
            ClearError();
        }
        catch (Exception ex)
        {
            LogLine(Loc.T("bookings.loadFailed", ("message", ex.Message)));
            SetError(DescribeError(ex));
        }
    }
}

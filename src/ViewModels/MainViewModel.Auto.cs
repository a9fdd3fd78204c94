using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using ValdaTec.Api;
using ValdaTec.Config;
using ValdaTec.Flight;
using ValdaTec.Localization;
using ValdaTec.Sim;
using ValdaTec.Sim.Traffic;

namespace ValdaTec.ViewModels;

// Auto mode: the supervisor that finds the simulator, keeps the auto controller on it and holds a
// flight when the simulator goes away; filing; the session-less monitor; the start flags.
public partial class MainViewModel
{
    /// <summary>How long the supervisor waits before asking for a simulator again.</summary>
    internal static TimeSpan SimRetryEvery = TimeSpan.FromSeconds(5);

    /// <summary>How often a connected simulator is checked for having gone away.</summary>
    private static readonly TimeSpan SimPollEvery = TimeSpan.FromMilliseconds(500);

    /// <summary>Set by --test-source: auto mode flies the built-in test source once.</summary>
    private bool _testSourceRun;

    /// <summary>
    /// The connect loop of one auto-mode run (<paramref name="gen"/>): connects the simulator the
    /// settings choose (or the test factory's), waits for its first frame, runs the auto
    /// controller and the traffic feed on it, and when it goes away holds a landed flight and
    /// waits for the simulator again.
    /// </summary>
    private async Task SuperviseAsync(CancellationToken ct, int gen)
    {
        bool waitingSaid = false;
        bool once = _testSourceRun || _connectorFactoryForTest is not null;
        while (!ct.IsCancellationRequested && gen == _superGen)
        {
            ISimConnector conn;
            try
            {
                conn = _connectorFactoryForTest is { } make ? await make(ct) : await ConnectSimAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                if (!waitingSaid)
                {
                    waitingSaid = true;
                    LogLine(ex is SimNotRunningException or NotSupportedException
                        ? _config.SimSource == SimSource.Auto ? Loc.T("auto.noSimFound") : Loc.T("auto.simNotRunning", ("sim", _simName))
                        : Loc.T("auto.simConnectFailed", ("sim", _simName), ("message", ex.Message)));
                    Post(ShowSimWaiting);
                }
                if (!await PulseWhileWaitingAsync(ct)) return;
                continue;
            }
            waitingSaid = false;
            try { await RunOnSimAsync(conn, gen, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (SimNotConfirmedException ex)
            {
                // Said once per series: a simulator that keeps answering without frames.
                if (Interlocked.Increment(ref _simNotConfirmed) == 1) LogLine(Loc.T("auto.simConnectFailed", ("sim", _simName), ("message", ex.Message)));
            }
            catch (HeldFlightNotContinuedException ex)
            {
                LogLine(ex.Message);
                TeardownAutoIfCurrent(gen);
            }
            finally
            {
                StopTraffic(conn);
                if (ReferenceEquals(_superConnector, conn)) _superConnector = null;
                try { conn.Dispose(); } catch (Exception ex) { CrashLog.Write("SimDispose", ex); }
            }
            if (ct.IsCancellationRequested || gen != _superGen) return;
            // A one-flight source (the test source, a test's factory) is not flown again: a held
            // flight waits here to be filed until auto mode stops.
            if (once)
            {
                while (await PulseWhileWaitingAsync(ct)) { }
                return;
            }
            if (!await PulseWhileWaitingAsync(ct)) return;
        }
    }

    /// <summary>Waits before the next try, keeping a flight held without the simulator alive.</summary>
    private async Task<bool> PulseWhileWaitingAsync(CancellationToken ct)
    {
        if (_auto is { HeldWithoutSim: true } held)
        {
            held.PulseWithoutSim();
            Post(UpdateAutoView);
        }
        try { await Task.Delay(SimRetryEvery, ct); return true; }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>The connector the settings choose; on Auto the X-Plane interface (this build has no MSFS).</summary>
    private ISimConnector NewSimConnector() => _testSourceRun ? new TestSimConnector()
        : _config.SimSource == SimSource.Msfs ? new MsfsUnavailableConnector()
        : new XPlaneSimConnector(_config);

    /// <summary>The connector the settings choose, connected.</summary>
    private async Task<ISimConnector> ConnectSimAsync(CancellationToken ct)
    {
        var conn = NewSimConnector();
        conn.Status += LogLine;
        try { await conn.ConnectAsync(ct); }
        catch { conn.Dispose(); throw; }
        return conn;
    }

    private void ShowSimWaiting()
    {
        SimOnline = false;
        SimPillText = _config.SimSource == SimSource.Auto && !_testSourceRun
            ? Loc.T("sim.pill.waitingAny") : Loc.T("sim.pill.waiting", ("sim", _simName));
        AutoStateText = _auto is { HeldWithoutSim: true } held ? held.StateText
            : _config.SimSource == SimSource.Auto ? Loc.T("auto.waitingAnySim") : Loc.T("auto.waitingSimNamed", ("sim", _simName));
    }

    /// <summary>One connection: first frame, auto controller, traffic, until the simulator goes away.</summary>
    private async Task RunOnSimAsync(ISimConnector conn, int gen, CancellationToken ct)
    {
        var firstFrame = new TaskCompletionSource<SimFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFirst(SimFrame f) => firstFrame.TrySetResult(f);
        conn.FrameReceived += OnFirst;
        try
        {
            var waited = await Task.WhenAny(firstFrame.Task, Task.Delay(ReconnectFirstFrameWait, ct));
            ct.ThrowIfCancellationRequested();
            var held = _auto is { } a && (a.HeldWithoutSim || a.State == AutoState.Recording) ? a : null;
            if (waited != firstFrame.Task)
            {
                if (held is not null) throw new HeldFlightNotContinuedException(noFrame: true);
                throw new SimNotConfirmedException();
            }
            // A recording interrupted in the air continues only on the same flight: the aircraft
            // must be back where it was.
            if (held is { HeldWithoutSim: false, Latest: { } last }
                && Geo.DistanceKm(last.Lat, last.Lon, firstFrame.Task.Result.Lat, firstFrame.Task.Result.Lon) > 50)
                throw new HeldFlightNotContinuedException(noFrame: false);
        }
        finally { conn.FrameReceived -= OnFirst; }

        Interlocked.Exchange(ref _simNotConfirmed, 0);
        _superConnector = conn;
        if (gen != _superGen) return;
        if (_auto is { } current) current.SimBack(conn);
        else AttachAuto(new AutoFlightController(_api, conn, _config.AutoFreeFlight));
        conn.CrashDetected += OnCrashDetected;
        StartTraffic(conn);
        Post(() =>
        {
            _simConnected = true;
            SimOnline = true;
            SimPillText = Loc.T("sim.pill.online", ("sim", conn.Name));
            RecomputeState();
            RefreshUnfiled();
        });
        LogLine(Loc.T("auto.simConnected"));

        // The flight card follows the frames between the controller's own change notices.
        while (conn.IsConnected && gen == _superGen)
        {
            Post(() => { if (gen == _superGen) UpdateAutoView(); });
            await Task.Delay(SimPollEvery, ct);
        }
        conn.CrashDetected -= OnCrashDetected;
        if (gen != _superGen) return;

        // The simulator went away: a landed flight is held for filing, anything else is put down
        // (its recording stays on disk and on the server to be resumed).
        bool hold = HoldOnSimLost(gen, simWasConnected: true);
        if (!hold) TeardownAutoIfCurrent(gen);
        Post(() =>
        {
            _simConnected = false;
            ShowSimWaiting();
            RecomputeState();
            RefreshUnfiled();
        });
        if (!hold) LogLine(Loc.T("auto.simClosedWaiting"));
    }

    private void AttachAuto(AutoFlightController auto)
    {
        _auto = auto;
        auto.Log += LogLine;
        auto.Changed += () => Post(() => { if (ReferenceEquals(_auto, auto)) UpdateAutoView(); });
        auto.FiledOnItsOwn += (result, free) => Post(() =>
        {
            ResultText = ResultLine(result, free);
            _ = ReloadBookingsQuietAsync();
        });
        auto.SetBookings(Bookings.ToList());
        Post(UpdateAutoView);
    }

    /// <summary>
    /// The simulator of run <paramref name="gen"/> is gone: true when the auto controller holds
    /// the flight for filing without it (a landed or finished flight).
    /// </summary>
    private bool HoldOnSimLost(int gen, bool simWasConnected)
        => gen == _superGen && simWasConnected && _auto is { } a && a.SimLost();

    /// <summary>Puts the auto controller down if it still belongs to run <paramref name="gen"/>.</summary>
    private void TeardownAutoIfCurrent(int gen)
    {
        if (gen != _superGen || _auto is not { } a) return;
        _auto = null;
        a.Dispose();
        Post(() => { ResetMetrics(); RecomputeState(); RefreshUnfiled(); });
    }

    /// <summary>Starts auto mode: the supervisor looks for the simulator and follows each flight.</summary>
    [RelayCommand]
    private void StartAuto()
    {
        if (IsAutoRunning) return;
        if (!IsAuthorized) { LogLine(Loc.T("auto.notLinkedHint")); return; }
        ApplyConfig();
        IsAutoRunning = true;
        ClearError();
        LogLine(Loc.T("auto.started"));
        AutoStateText = Loc.T("auto.waitingSim");
        SimPillText = Loc.T("sim.pill.waiting", ("sim", _simName));
        var cts = _superCts = new CancellationTokenSource();
        _superTask = SuperviseAsync(cts.Token, ++_superGen);
    }

    /// <summary>Stops auto mode; a recording stays on disk and on the server to be resumed.</summary>
    [RelayCommand]
    private void StopAuto()
    {
        _superGen++;
        _superCts?.Cancel();
        _superCts = null;
        if (_superConnector is { } conn)
        {
            StopTraffic(conn);
            try { conn.Disconnect(); } catch (Exception ex) { CrashLog.Write("SimDisconnect", ex); }
        }
        bool sessionOpen = _auto is { IsInSession: true };
        if (_auto is { } a)
        {
            _auto = null;
            a.Dispose();
        }
        // A recording stopped here stays open on the server: the bookings show it as hanging.
        if (sessionOpen) Post(() => ReloadBookingsQuietAsync());
        _simConnected = false;
        IsAutoRunning = false;
        SimOnline = false;
        SimPillText = Loc.T("sim.pill.offline", ("sim", _simName));
        AutoStateText = Loc.T("auto.off");
        ResetMetrics();
        RecomputeState();
    }

    /// <summary>The pilot's file command (also the recovery decisions after approval).</summary>
    private Task SubmitFlight() => SubmitFlightCore(executive: true);

    /// <summary>
    /// Files the flight through the auto controller; <paramref name="executive"/> is the pilot's
    /// own command, false the auto-submit countdown. A recovery gap not yet approved, or a
    /// rejected track, opens its decision first and files nothing.
    /// </summary>
    private async Task SubmitFlightCore(bool executive)
    {
        if (_auto is not { } a) return;
        bool blocked = false;
        InterceptRecoveryGap(ref blocked);
        if (blocked) return;
        bool free = a.IsFree;
        var session = a.Recorder?.SessionId;
        PirepResultDto? result;
        try { result = await a.SubmitAsync(executive); }
        catch (Exception ex)
        {
            CrashLog.Write("Submit", ex);
            SetError(DescribeError(ex));
            return;
        }
        if (result is null) return;
        _autoSubmit.Submitted();
        SetSopFinal(result);
        ResultText = ResultLine(result, free);
        LogLine(ResultText);
        if (session is not null) OnPhotoSessionFiled(session);
        await ReloadBookingsQuietAsync();
    }

    /// <summary>The Home page's line for a filed flight.</summary>
    private static string ResultLine(PirepResultDto result, bool free) => Loc.T(free ? "result.free" : "result.pirep",
        ("score", result.ScoreTotal), ("grade", result.Grade), ("xp", result.XpAwarded));

    /// <summary>Clears the flight card's live figures once auto mode has no flight.</summary>
    private void ResetMetrics()
    {
        FlightNumber = "";
        RouteText = "";
        AircraftText = "";
        FlightKindText = "";
        _gsH.Clear();
        _vsH.Clear();
        GsHist = Array.Empty<double>();
        VsHist = Array.Empty<double>();
        AltHist = Array.Empty<double>();
        ClearProfileForecast();
        _flightStartUtc = default;
        _landedUtc = null;
        ElapsedText = "—";
        DistText = "—";
        EtaText = "—";
        RemainingText = "—";
        ProgressPercent = 0;
        ProgressText = "";
        ProgressLine = "";
        PhaseText = "—";
        ViolationsText = Loc.T("violations.count", ("count", 0));
        FuelBurnedText = "—";
        FuelCostText = "—";
        SetPhase(0);
    }

    /// <summary>
    /// On exit (App): an unfiled flight is kept on the server for later (auto.keptForLater), and
    /// the simulator is let go.
    /// </summary>
    public async Task AbandonActiveOnExitAsync()
    {
        var a = _auto;
        if (a is { IsInSession: true } && a.State != AutoState.AwaitingSubmit)
        {
            try { await a.KeepForLaterAsync(); }
            catch (Exception ex) { CrashLog.Write("ExitKeep", ex); }
        }
        _superGen++;
        _superCts?.Cancel();
        a?.Dispose();
        StopMonitorCore();
    }

    /// <summary>The check screen's input for one source, at the window's current size.</summary>
    private CheckScreenInput BuildCheckInputForView(CheckSource src, CheckBoardView? view, CheckLimits limits, string? flight,
        DateTime? resumed, DateTime? lostAt, IReadOnlyCollection<string>? prior, bool awaiting, DateTime now,
        bool filed, string? type)
        => BuildCheckInput(now, Array.Empty<string>(), _viewH < 900, _viewW < 1180, src, view!, limits, flight,
            resumed, lostAt, prior, awaiting, filed, type);

    // ── Monitoring ───────────────────────────────────────────────────────────

    /// <summary>Reads telemetry without a flight (Monitoring page), or stops reading.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ToggleMonitor()
    {
        if (IsMonitoring) { StopMonitorCore(); return; }
        if (MonitorBusyAuto) { LogLine(Loc.T("monitor.busyAuto")); return; }
        var monitor = new TelemetryMonitor();
        // Stop ends a start that still waits for the simulator's first data.
        var cts = _monitorCts = new CancellationTokenSource();
        ISimConnector? conn = null;
        try
        {
            conn = _connectorFactoryForTest is { } make ? await make(CancellationToken.None) : NewSimConnector();
            monitor.Log += LogLine;
            monitor.Updated += () => Post(() => { if (ReferenceEquals(_monitor, monitor)) ShowMonitor(monitor); });
            _monitor = monitor;
            IsMonitoring = true;
            MonSimName = conn.Name;
            await monitor.StartAsync(conn, cts.Token);
            MonDebugPath = DebugFlightLog.Dir;
        }
        // Stopped while waiting: StopMonitorCore has let the connector go.
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            LogLine(Loc.T("monitor.startFailed", ("error", ex.Message)));
            if (ReferenceEquals(_monitor, monitor)) StopMonitorCore();
            conn?.Dispose();
        }
    }

    private void StopMonitorCore()
    {
        // The demo shows monitoring with no monitor behind it; Stop ends that too.
        if (_monitor is not { } monitor) { IsMonitoring = false; return; }
        _monitor = null;
        _monitorCts?.Cancel();
        // Dispose stops the monitor (one "stopped" line) and lets its connector go.
        try { monitor.Dispose(); } catch (Exception ex) { CrashLog.Write("MonitorStop", ex); }
        IsMonitoring = false;
    }

    private void ShowMonitor(TelemetryMonitor m)
    {
        FrameCountText = Loc.T("monitor.frames", ("count", m.FrameCount));
        PhaseText = PhaseNames.Title(m.CurrentPhase);
        ViolationsText = Loc.T("violations.count", ("count", m.Rules.Violations.Count));
        LandingText = m.LandingFpm is { } fpm
            ? m.LandingG is { } g ? Loc.T("rec.touchdown", ("fpm", fpm), ("g", g.ToString("0.00", Loc.Numbers)))
                : Loc.T("rec.touchdownNoLoad", ("fpm", fpm))
            : "—";
        if (m.Latest is { } f) ShowFrame(f);
        OnFlightResult(true, m, m.LastLanding!, null);
    }

    /// <summary>The landing line of the Monitoring page.</summary>
    public string MonLandingText => LandingText is { Length: > 0 } t && t != "—" ? t : Loc.T("monitor.landingNone");

    /// <summary>The Monitoring page's readout of one frame.</summary>
    private void ShowFrame(SimFrame f)
    {
        static string N(double v, string fmt) => double.IsFinite(v) ? v.ToString(fmt, Loc.Numbers) : "—";
        MonHasFrame = true;
        MonAirborne = !f.OnGround;
        MonLat = f.Lat.ToString("0.0000", CultureInfo.InvariantCulture);
        MonLon = f.Lon.ToString("0.0000", CultureInfo.InvariantCulture);
        MonAlt = N(f.AltitudeIndicatedFt ?? f.AltitudeMslFt, "#,0") + " ft";
        MonAgl = N(f.AltitudeAglFt, "#,0") + " ft";
        MonIas = N(f.IasKt, "0") + " kt";
        MonGs = N(f.GroundSpeedKt, "0") + " kt";
        MonVs = N(f.VerticalSpeedFpm, "+#,0;−#,0;0") + " fpm";
        MonFuel = N(f.FuelKg, "#,0") + " " + Loc.T("monitor.unit.kg");
        MonPitch = N(f.PitchDeg, "0.0") + "°";
        MonBank = N(f.BankDeg, "0.0") + "°";
        MonGear = Loc.T(f.GearDown ? "monitor.gearDown" : "monitor.gearUp");
        MonFlaps = N(f.FlapsPercent, "0") + " %";
        MonGroundText = Loc.T(f.OnGround ? "readout.onGround" : "readout.airborne");
    }

    // ── Start flags ──────────────────────────────────────────────────────────

    /// <summary>--demo: the sections filled with sample data and a flight on the Home card, with no auto mode.</summary>
    public void ApplyDemoState()
    {
        ApplyDemoSections();
        var demo = Bookings.First();
        FlightNumber = demo.FlightNumber;
        RouteText = demo.DepartureIcao + " → " + demo.ArrivalIcao;
        AircraftText = demo.AircraftTypeCode + " · " + demo.AircraftRegistration;
        ElapsedText = "00:42:10";
        ProgressPercent = 46;
        ProgressText = "46%";
        ShowInProgress = true;
        ShowWaiting = false;
        SetPhase(3);
    }

    /// <summary>--test-source: auto mode on the built-in test source, which flies one flight.</summary>
    public void StartTestSourceRun()
    {
        _testSourceRun = true;
        _simName = Loc.T("test.name");
        if (IsAutoRunning) StopAuto();
        StartAuto();
    }

    // ── Traffic ──────────────────────────────────────────────────────────────

    /// <summary>Shows other pilots' aircraft in X-Plane while connected (the sink is X-Plane's plugin).</summary>
    private void StartTraffic(ISimConnector conn)
    {
        if (conn.SimKey != "XPLANE" || _traffic is not null) return;
        var api = _api;
        // Stands and taxi routes from the apt.dat files of the X-Plane installs and the folder chosen in Settings.
        var parking = new AptDatParking(() => XPlaneTrafficPlugin.Roots(LocalAppData, _config.XPlaneRootPath));
        var feed = new TrafficFeed(
            (lat, lon, r, max, shown, ground, ct) => api.GetTrafficAsync(lat, lon, r, max, shown, ground, ct),
            () => new XPlaneTrafficSink(parking: parking), NetworkClients.Running, LogLine,
            api.PostTrafficReportAsync, conn.SimKey, airportLayoutUpload: api.PostAirportLayoutAsync);
        feed.SetOptions(OptSimTraffic, TrafficSettings.RadiusAt(SimTrafficRadiusIndex), TrafficSettings.MaxAt(SimTrafficMaxIndex));
        feed.SetAirportLayoutSharing(OptAirportLayouts);
        if (_models is not null) feed.SetModelCatalog(_models.Catalog);
        conn.FrameReceived += feed.OnFrame;
        _traffic = feed;
        _trafficConn = conn;
        feed.Start();
        EnsureTrafficModels();
    }

    private void StopTraffic(ISimConnector conn)
    {
        if (_traffic is not { } feed || !ReferenceEquals(_trafficConn, conn)) return;
        conn.FrameReceived -= feed.OnFrame;
        _traffic = null;
        _trafficConn = null;
        feed.Dispose();
    }
}

/*
 * Holds the state that the main window binds to, covering stats, the flight card, monitoring,
 * screenshots, scenery, traffic and settings, plus the constructor that builds it. The constructor
 * loads the saved config, copies its options into backing fields, configures the API client and
 * landing overlay, runs each feature's Init helper and starts a clock timer. A language change
 * re-formats every localized text through Post and refetches stats if they were already shown.
 * Stats loading fetches the pilot profile once at a time and formats it into the display strings
 * on the Stats page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ValdaTec.Api;
using ValdaTec.Config;
using ValdaTec.Discord;
using ValdaTec.Flight;
using ValdaTec.Localization;
using ValdaTec.Overlay;
using ValdaTec.Sim;
using ValdaTec.Update;

namespace ValdaTec.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Texts for the auto-submit countdown; _autoSubmit holds the countdown state they are
    /// formatted from.
    /// </summary>
    [ObservableProperty] private string _autoSubmitSecondsText = "";
    [ObservableProperty] private string _autoSubmitStoppedText = "";
    private readonly AutoSubmitCountdown _autoSubmit = new();

    public ChecksViewModel Checks { get; } = new();
    private double _viewW = 1240, _viewH = 900;

    private readonly Api.ApiClient _api = new();
    private readonly LandingOverlay _overlay = new();

    private string _simName = "";
    [ObservableProperty] private string _clockText = "";
    [ObservableProperty] private string _simPillText = "";

    [ObservableProperty] private string _statsError = "";
    [ObservableProperty] private string _statsRank = "";
    [ObservableProperty] private string _statsRankHint = "";
    /// <summary>
    /// Stats strings start as a dash placeholder and keep it until ShowStats fills them from a
    /// successful profile fetch.
    /// </summary>
    [ObservableProperty] private string _statsHours = "—";
    [ObservableProperty] private string _statsFlights = "—";
    [ObservableProperty] private string _statsLandings = "—";
    [ObservableProperty] private string _statsXp = "—";
    [ObservableProperty] private string _statsAvgScore = "—";
    [ObservableProperty] private string _statsAvgLanding = "—";
    [ObservableProperty] private string _statsBestLanding = "—";
    [ObservableProperty] private string _statsFlights30d = "—";
    [ObservableProperty] private string _statsAirline = "—";
    [ObservableProperty] private string _statsMemberSince = "—";

    [ObservableProperty] private bool _showWaiting = true;

    // Flight card values
    [ObservableProperty] private string _flightNumber = "—";
    [ObservableProperty] private string _routeText = "";
    [ObservableProperty] private string _aircraftText = "";
    [ObservableProperty] private string _altText = "—";
    [ObservableProperty] private string _gsText = "—";
    [ObservableProperty] private string _vsText = "—";
    [ObservableProperty] private string _hdgText = "—";
    [ObservableProperty] private string _distText = "—";
    [ObservableProperty] private string _timeUtcText = "—";
    [ObservableProperty] private string _etaText = "—";
    private readonly ArrivalEstimator _eta = new();
    [ObservableProperty] private string _fuelBurnedText = "—";
    [ObservableProperty] private string _fuelCostText = "—";
    [ObservableProperty] private string _progressText = "0%";

    [ObservableProperty] private string _elapsedText = "00:00:00";
    [ObservableProperty] private string _remainingText = "—";
    [ObservableProperty] private string _progressLine = "";

    // Live histories for charts.
    private readonly List<double> _gsH = new();
    private readonly List<double> _vsH = new();
    [ObservableProperty] private IReadOnlyList<double> _altHist = Array.Empty<double>();
    [ObservableProperty] private IReadOnlyList<double> _gsHist = Array.Empty<double>();
    [ObservableProperty] private IReadOnlyList<double> _vsHist = Array.Empty<double>();

    [ObservableProperty] private string _errorText = "";

    // Connection check (Settings page).
    [ObservableProperty] private string _connCheckText = "";

    // Program update (Settings page).
    [ObservableProperty] private string _updateStatusText = "";
    private readonly UpdateService _updater = new();

    // X-Plane host field (Settings page).
    [ObservableProperty] private string _xPlaneHostText = "";

    // Pilot (Settings page).
    [ObservableProperty] private string _pilotName = "";

    [ObservableProperty] private string _linkCode = "";
    [ObservableProperty] private string _linkStatusText = "";
    private string _linkVerifyUrl = "";

    public ObservableCollection<BookingDto> Bookings { get; } = new();

    // Phase tracker.
    [ObservableProperty] private string _phaseText = "—";
    /// <summary>
    /// Both start at -1, below any valid phase index, so the tracker shows no phase reached until
    /// one is set.
    /// </summary>
    [ObservableProperty] private int _phaseIndex = -1;
    [ObservableProperty] private int _phaseReached = -1;

    // Monitoring: live readout + rule violations.
    [ObservableProperty] private string _readout = "";
    [ObservableProperty] private string _violationsText = "";
    [ObservableProperty] private string _landingText = "—";

    // Latest result from the post-flight response.
    [ObservableProperty] private string _resultText = "";
    public ObservableCollection<string> LogLines { get; } = new();

    [ObservableProperty] private string _frameCountText = "";
    [ObservableProperty] private string _autoStateText = "";
    [ObservableProperty] private string _previewText = "";
    [ObservableProperty] private string _offlineText = "";
    private readonly RetryReasonLog _retryLog = new();

    [ObservableProperty] private string _bookingSuggestionText = "";
    [ObservableProperty] private string _unfiledText = "";
    [ObservableProperty] private string _unfiledHint = "";

    [ObservableProperty] private string _discardConfirmText = "";

    [ObservableProperty] private string _restartConfirmText = "";

    [ObservableProperty] private string _diagNote = "";

    [ObservableProperty] private string _diagResultText = "";

    [ObservableProperty] private string _diagTicket = "";

    private readonly DiscordPresence _discord = new("YOUR_DISCORD_APPLICATION_ID", CrashLog.Note);

    [ObservableProperty] private string _hangingText = "";

    /// <summary>
    /// Attempts the user has already answered about a hanging flight, kept as a set so each attempt
    /// counts once.
    /// </summary>
    private readonly HashSet<FlightDiscard.Attempt> _hangingAnswered = new();

    public ObservableCollection<TrackerHistoryFlight> FlightHistory { get; } = new();
    private readonly List<Bitmap> _historyPhotos = new();
    [ObservableProperty] private string _historyMessage = "";
    [ObservableProperty] private string _historyPhotoCounter = "";
    [ObservableProperty] private string _historyPhotoMessage = "";

    [ObservableProperty] private string _routeDep = "";
    [ObservableProperty] private string _routeArr = "";

    [ObservableProperty] private string _flightKindText = "";

    [ObservableProperty] private string _landedText = "";

    [ObservableProperty] private IReadOnlyList<AwaitPill> _awaitedBookings = Array.Empty<AwaitPill>();

    [ObservableProperty] private string _fuelOnboardText = "";
    [ObservableProperty] private string _fuelCostLine = "";
    private readonly FuelFlowMeter _fuelFlow = new();
    /// <summary>
    /// NaN means no rest-end value has been set yet.
    /// </summary>
    [ObservableProperty] private double _profileRestEnd = double.NaN;
    [ObservableProperty] private string _profileLine = "";

    [ObservableProperty] private string _previewGrade = "";
    [ObservableProperty] private string _previewScore = "";
    [ObservableProperty] private string _previewXp = "";
    [ObservableProperty] private string _previewLanding = "";
    [ObservableProperty] private string _previewViolations = "";
    [ObservableProperty] private string _previewTrip = "";

    [ObservableProperty] private string _overlaySimStatus = "";

    public ObservableCollection<UnfiledFlightDto> PendingFlights { get; } = new();
    [ObservableProperty] private string _pendingMessage = "";

    private string _screenshotsRoot = "";

    /// <summary>
    /// Screenshot ids kept in a set, so adding the same id twice has no effect.
    /// </summary>
    private readonly HashSet<Guid> _screenshotBlocked = new();
    public ObservableCollection<ScreenshotChoice> ScreenshotChoices { get; } = new();
    public ObservableCollection<ScreenshotFlight> ScreenshotFlights { get; } = new();
    [ObservableProperty] private string _screenshotStatus = "";
    [ObservableProperty] private string _screenshotHotkeyText = "";
    [ObservableProperty] private string _screenshotHotkeyStatus = "";
    /// <summary>
    /// MinValue makes the first time comparison treat the owner question as asked long ago.
    /// </summary>
    private DateTime _ownerAskedUtc = DateTime.MinValue;

    // Injectable thumbnail decode; tests pass a fake.
    internal Func<string, ScreenshotChoice.Thumbnail> ThumbnailDecoder
    {
        get; set;
    } = ScreenshotChoice.DecodeThumbnail;

    [ObservableProperty] private string _sceneryCurrentText = "";
    [ObservableProperty] private string _sceneryProgressText = "";
    [ObservableProperty] private string _sceneryWaitingText = "";
    [ObservableProperty] private string _xPlanePathText = "";
    [ObservableProperty] private string _xPlaneStatusText = "";
    public ObservableCollection<SceneryHistoryItem> SceneryHistory { get; } = new();

    /// <summary>
    /// Changing the airline also raises a change for AccountLine, so anything bound to that line
    /// updates with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountLine))]
    private string _accountAirline = "";
    [ObservableProperty] private string _statsSubtitle = "";
    [ObservableProperty] private string _statsScaleFrom = "";
    [ObservableProperty] private string _statsScaleTo = "";
    [ObservableProperty] private string _statsFlights30dUnit = "";
    public ObservableCollection<ScoreBar> ScoreBars { get; } = new();

    [ObservableProperty] private string _monLat = "—";
    [ObservableProperty] private string _monLon = "—";
    [ObservableProperty] private string _monAlt = "—";
    [ObservableProperty] private string _monAgl = "—";
    [ObservableProperty] private string _monIas = "—";
    [ObservableProperty] private string _monGs = "—";
    [ObservableProperty] private string _monVs = "—";
    [ObservableProperty] private string _monFuel = "—";
    [ObservableProperty] private string _monPitch = "—";
    [ObservableProperty] private string _monBank = "—";
    [ObservableProperty] private string _monGear = "—";
    [ObservableProperty] private string _monFlaps = "—";
    [ObservableProperty] private string _monGroundText = "";
    [ObservableProperty] private string _monSimName = "";
    [ObservableProperty] private string _monDebugPath = "";

    [ObservableProperty] private string _sessionClosedText = "";

    public ObservableCollection<TrafficModelSourceRow> TrafficModelSources { get; } = new();

    [ObservableProperty] private string _trafficModelsStatus = "";

    [ObservableProperty] private string _trafficXPlaneModels = "";

    [ObservableProperty] private string _trafficLiveries = "";

    [ObservableProperty] private string _trafficLiveriesHint = "";

    private readonly List<UndeliveredEntry> _undelivered = new();

    [ObservableProperty] private string _undeliveredText = "";

    [ObservableProperty] private string _communityPathText = "";

    [ObservableProperty] private string _wasmStatusText = "";

    /// <summary>
    /// Starts as an empty list instead of null, so code can enumerate it before any installs are
    /// found.
    /// </summary>
    private IReadOnlyList<Msfs.MsfsInstall> _msfsInstalls = Array.Empty<Msfs.MsfsInstall>();

    public MainViewModel()
    {
        // Config is loaded first because nearly every following step reads from it.
        _config = AppConfig.Load();
        // A failed load is only logged; construction goes on with whatever AppConfig.Load
        // returned.
        if (_config.LoadFailed)
            LogLine(Loc.T("cfg.loadFailed"));
        // The pilot counts as authorized whenever a non-blank API key is stored. Backing fields
        // are assigned directly here, so no change notifications fire during construction.
        _isAuthorized = !string.IsNullOrWhiteSpace(_config.ApiKey);
        _pilotName = _config.PilotName;
        // Manual language "ru" maps to index 1 and "en" to 2; any other value, including none,
        // maps to 0.
        _languageIndex = Loc.Manual switch { "ru" => 1, "en" => 2, _ => 0 };
        _themeIndex = ThemeChoice.ToIndex(_config.Theme);
        Loc.Changed += OnLanguageChanged;
        // The API client gets its base URL and key before the Init helpers below run, because
        // those helpers may use it.
        _api.Configure(_config.EffectiveBaseUrl, _config.ApiKey);
        InitScreenshots();
        _optAutoStart = _config.AutoStart;
        _optStartMinimized = _config.StartMinimized;
        _optLaunchWithMsfs = _config.LaunchWithMsfs;
        _optStartWithWindows = Config.Autostart.GetStartWithWindows(_config.StartWithWindows);
        _optAutoFreeFlight = _config.AutoFreeFlight;
        _optDiscordPresence = _config.DiscordPresence;
        _optDiscordHideRoute = _config.DiscordHideRoute;
        _optLandingOverlay = _config.LandingOverlay;
        // Stored opacity is forced into 0..2, so a saved 5 becomes 2 and -1 becomes 0.
        _overlayOpacityIndex =
            Math.Clamp(_config.LandingOverlayOpacity, 0, 2);
        _overlaySeconds = LandingOverlay.ClampSeconds(_config.LandingOverlaySeconds);
        // The overlay gets the clamped values; the int cast drops any fractional part of the
        // seconds.
        _overlay.Configure(_optLandingOverlay, _overlayOpacityIndex, (int)_overlaySeconds);
        _optGateOverlay = _config.StabilizedGateOverlay;
        _overlay.SetGateEnabled(_optGateOverlay);
        InitInSimPlate();
        InitAutoSubmit();
        InitDiscord();
        InitSimTraffic();
        // Msfs maps to index 1, XPlane to 2, and any other source to 0.
        _simSourceIndex =
            _config.SimSource == SimSource.Msfs ? 1 : _config.SimSource == SimSource.XPlane ? 2 : 0;
        // A missing host is shown as an empty field instead of null.
        _xPlaneHostText = _config.XPlaneHost ?? "";

        // The clock is filled once before the timer starts, so it is not blank during the first 5
        // seconds. The DispatcherTimer ticks on the UI thread, so the shown minute can lag by up
        // to 5 seconds. Each tick also refreshes the server link.
        _clockText = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        clock.Tick += (_, _) =>
        {
            ClockText = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            RefreshServerLink();
        };
        clock.Start();

        // Any add, remove or reset of Bookings raises HasNoBookings by name and rebuilds the
        // awaited-booking pills.
        Bookings.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged("HasNoBookings");
            RefreshAwaitedBookings();
        };

        InitSections();

        // With Auto or any other source, the label is the localized generic name until a sim is
        // identified.
        _simName = _config.SimSource == SimSource.Msfs ? "MSFS"
                  : _config.SimSource == SimSource.XPlane ? "X-Plane" : Loc.T("sim.generic");
        _simPillText = Loc.T("sim.pill.offline", ("sim", _simName));
        _autoStateText = Loc.T("auto.off");
        _readout = Loc.T("readout.none");
        _violationsText = Loc.T("violations.count", ("count", 0));

        // These four Init calls run last, after the sections and initial texts are in place.
        StartUpdateChecks();
        InitWasm();
        InitScenery();
        InitChecks();
    }

    /// <summary>Test ctor: wires the given API client and sim connector factory.</summary>
    internal MainViewModel(Api.ApiClient api,
        Func<CancellationToken, Task<ISimConnector>> connectorFactory) : this()
    {
        // The injected client replaces the one the chained constructor already configured, so it
        // keeps whatever setup the caller gave it.
        _api = api;
        _connectorFactoryForTest = connectorFactory;
    }

    internal AutoFlightController? AutoForTest => _auto;

    /// <summary>
    /// The generation counter is increased before supervising, so this run gets a new generation
    /// number.
    /// </summary>
    internal Task RunSupervisorForTestAsync(CancellationToken ct)
        => SuperviseAsync(ct, ++_superGen);

    internal bool SimConnectedForTest => _simConnected;

    /// <summary>
    /// Follows the sim-lost path: if HoldOnSimLost says not to hold, the auto controller for the
    /// current generation is torn down, and the hold decision is returned.
    /// </summary>
    internal bool SimLostForTest(bool simWasConnected = true)
    {
        bool hold = HoldOnSimLost(_superGen, simWasConnected);
        if (!hold) TeardownAutoIfCurrent(_superGen);
        return hold;
    }

    internal void TickAutoSubmitForTest() => TickAutoSubmit();

    private void OnLanguageChanged()
    {
        // All relocalization is routed through Post, so the handler's work runs in one posted
        // block whatever thread raised Loc.Changed.
        Post(() =>
        {
            _api.SetLanguage(Loc.Language);
            OnPropertyChanged("OverlaySecondsText");
            RelocalizeAutoSubmit();
            RelocalizeScreenshotText();
            RelocalizeHistoryText();
            RelocalizePending();
            RelocalizeScenery();
            RefreshTrafficModelRows();
            RelocalizeXPlaneModels();
            // Only the generic label is replaced; a name that already reads "MSFS" or "X-Plane" is
            // kept as is.
            if (_config.SimSource == SimSource.Auto && _simName != "MSFS" && _simName != "X-Plane")
                _simName = Loc.T("sim.generic");
            // When auto is not running, the idle state and offline pill are re-rendered. Otherwise
            // the controller's own state text is reused.
            if (!IsAutoRunning)
            {
                AutoStateText = Loc.T("auto.off");
                SimPillText = Loc.T("sim.pill.offline", ("sim", _simName));
            }
            else if (_auto != null)
            {
                AutoStateText = _auto.StateText;
            }
            UpdateProgressLine();
            // Bookings are re-shown from a copy of the current list, so ApplyBookings can rebuild
            // the collection while this reads from the copy.
            if (Bookings.Count > 0)
                ApplyBookings(Bookings.ToList());
            // The WASM status is left alone while a WASM operation is busy.
            if (WasmSupported && !WasmBusy)
                RefreshWasmStatus();
            // Idle readout and violation texts are reset only when nothing is being monitored or
            // shown, so live values are not overwritten.
            if (!IsMonitoring && !ShowInProgress)
            {
                Readout = Loc.T("readout.none");
                ViolationsText = Loc.T("violations.count", ("count", 0));
            }
            // Stats are refetched only if they were shown before, so ShowStats reformats them with
            // the new language and culture.
            if (StatsLoaded)
                _ = LoadStatsAsync();
            RefreshChecks();
        });
    }

    // ------------------------------------------------------------------
    // Stats page.
    // ------------------------------------------------------------------

    public bool IsHome => Page == ViewModels.Page.Home;
    public bool IsFlights => Page == ViewModels.Page.Flights;
    public bool IsStats => Page == ViewModels.Page.Stats;
    public bool IsMonitorPage => Page == ViewModels.Page.Monitoring;
    public bool IsSettings => Page == ViewModels.Page.Settings;
    public bool IsAbout => Page == ViewModels.Page.About;

    /// <summary>
    /// Formats with group separators and a fixed number of decimals from Loc.Numbers; for example,
    /// Grp(1234.56, 1) gives "1,234.6" where the group separator is a comma.
    /// </summary>
    private static string Grp(double v, int dec = 0) => v.ToString("N" + dec, Loc.Numbers);

    private async Task LoadStatsAsync()
    {
        // A second call while one is in flight returns at once. The flag is set before the first
        // await.
        if (StatsLoading) return;
        StatsLoading = true;
        StatsError = "";
        try
        {
            // Any failure of the profile request becomes a readable StatsError, and the previous
            // stat values stay on screen.
            try
            {
                var me = await _api.GetMeAsync();
                Post(() => { PilotName = me.PilotName; ShowStats(me); });
            }
            catch (Exception ex)
            {
                Post(() => StatsError = DescribeError(ex));
            }
        }
        finally
        {
            // The flag is cleared in finally, so a failed fetch does not block later loads.
            Post(() => StatsLoading = false);
        }
    }

    private void ShowStats(TrackerMeDto me)
    {
        // The account locale is applied before any text below is formatted.
        AdoptAccountLocale(me.Locale);
        StatsRank = me.Rank?.Title ?? "—";
        // Progress is kept within 0..1 for the rank bar.
        StatsRankProgress = Math.Clamp(me.RankProgress, 0, 1);
        var next = me.NextRank;
        // Remaining XP is floored at zero. For example, MinXp 5000 with TotalXp 4200 gives "800",
        // while a total already above the minimum shows "0". With no next rank, the max-rank text
        // is used.
        StatsRankHint = next != null
            ? Loc.T("stats.rankHint", ("next", next.Title),
                ("xp", Grp(Math.Max(0, next.MinXp - me.TotalXp))))
            : Loc.T("stats.rankMax");
        StatsHours = Grp(me.TotalHours, 1);
        StatsFlights = Grp(me.TotalFlights);
        StatsLandings = Grp(me.TotalLandings);
        StatsXp = Grp(me.TotalXp);
        // A missing average score shows the dash placeholder.
        StatsAvgScore = me.AvgScore?.ToString() ?? "—";
        // Landing rates are shown with a leading minus sign, so a stored 180 displays as "−180"; a
        // null rate shows a dash.
        StatsAvgLanding = me.AvgLandingFpm is int a ? $"−{a}" : "—";
        StatsBestLanding = me.BestLandingFpm is int b ? $"−{b}" : "—";
        StatsFlights30d = me.Flights30d.ToString();
        var al = me.Airline;
        // With no airline, a localized no-airline text is shown. A blank ICAO shows the name
        // alone; otherwise the result reads "Name · ICAO".
        StatsAirline = al is null ? Loc.T("stats.noAirline")
            : string.IsNullOrWhiteSpace(al.Icao) ? al.Name : $"{al.Name} · {al.Icao}";
        // The join date is converted to local time and written as day, full month name and year in
        // the current culture.
        StatsMemberSince = me.MemberSince?.ToLocalTime().ToString("d MMMM yyyy", Loc.Culture) ?? "—";
        ApplyStatsSections(me);
        // The loaded flag is set last, after the sections are applied, and OnLanguageChanged uses
        // it to decide whether to refetch.
        StatsLoaded = true;
    }
}

/*
 * Declares the view model's state as a flat set of fields and constants. Fields tagged
 * [ObservableProperty] are turned by the CommunityToolkit.Mvvm source generator into public
 * properties. Their setters raise PropertyChanging and PropertyChanged through ObservableObject,
 * so views bind to the generated names rather than to the fields. Untagged fields stay private and
 * raise nothing when assigned, so no binding can observe them. Every field without an initializer
 * starts at its type's default: false, zero, null, or an enum's zero-valued member. The class is
 * declared partial because the generator requires that to add the properties to it.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValdaTec.Api;
using ValdaTec.Config;
using ValdaTec.Flight;
using ValdaTec.Overlay;
using ValdaTec.Overlay.InSim;
using ValdaTec.Photos;
using ValdaTec.Scenery;
using ValdaTec.Sim;
using ValdaTec.Sim.Traffic;
using ValdaTec.Update;

namespace ValdaTec.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Plain enum field, not observable: it holds AutoSubmitPhase's zero-valued member until
    /// assigned, and changing it notifies no binding.
    /// </summary>
    private AutoSubmitPhase _autoSubmitShown;
    /// <summary>
    /// The generator names each property by dropping the leading underscore and upper-casing the
    /// next letter, so _optAutoSubmit becomes OptAutoSubmit. It also emits partial
    /// OnOptAutoSubmitChanging and OnOptAutoSubmitChanged hooks. The setter raises events only when
    /// EqualityComparer&lt;bool&gt;.Default reports a difference, so assigning true twice in a row
    /// notifies once.
    /// </summary>
    [ObservableProperty] private bool _optAutoSubmit;
    [ObservableProperty] private int _autoSubmitDelayIndex;
    [ObservableProperty] private bool _optAutoSubmitSkipMoved;
    [ObservableProperty] private bool _optAutoSubmitSkipDiverted;
    [ObservableProperty] private bool _optAutoSubmitSkipRemarks;
    [ObservableProperty] private bool _optAutoSubmitSkipFree;
    [ObservableProperty] private bool _optShowPreviewScore;
    [ObservableProperty] private bool _showAutoSubmitCountdown;
    [ObservableProperty] private int _autoSubmitSecondsLeft;
    /// <summary>
    /// A double compares by value in the generated setter, so writing the same number again raises
    /// no event; only a changed value reaches bindings.
    /// </summary>
    [ObservableProperty] private double _autoSubmitSweep;
    [ObservableProperty] private bool _showAutoSubmitStopped;

    private RuleEvaluator _previewRules;
    private CheckBoard _previewBoard;
    private CheckBoardView _lostView;
    /// <summary>
    /// Nullable timestamp: null and any real DateTime are separate states, so a reader has to check
    /// HasValue first. Reading Value while it is null throws InvalidOperationException.
    /// </summary>
    private DateTime? _lostAt;
    private string _lostFlightLine;
    private bool _checksInit;

    [ObservableProperty] private bool _stripVisible;
    [ObservableProperty] private StripKind _stripKind;
    [ObservableProperty] private string _stripWord;
    [ObservableProperty] private string _stripText;
    [ObservableProperty] private string _stripChipNumber;
    [ObservableProperty] private string _stripChipUnit;
    [ObservableProperty] private bool _stripHasChip;
    [ObservableProperty] private bool _stripHasButton;
    [ObservableProperty] private bool _stripIsMonitoring;
    [ObservableProperty] private CheckIconKind _stripIcon;
    [ObservableProperty] private Tone _stripTone;
    /// <summary>
    /// Brush properties are interface-typed references; the setter compares them with the default
    /// equality comparer, so a different instance that is not Equal to the old one always notifies.
    /// </summary>
    [ObservableProperty] private IBrush _stripBackground;
    [ObservableProperty] private IBrush _stripBorder;
    [ObservableProperty] private bool _badgeDeviation;
    [ObservableProperty] private string _badgeSecondsNumber;
    [ObservableProperty] private string _badgeSecondsUnit;
    [ObservableProperty] private bool _badgeRemarks;
    [ObservableProperty] private string _badgeRemarksCount;

    /// <summary>
    /// Being readonly, this can be set only in an initializer or constructor. The delegate takes a
    /// CancellationToken and asynchronously yields an ISimConnector.
    /// </summary>
    private readonly Func<CancellationToken, Task<ISimConnector>> _connectorFactoryForTest;
    /// <summary>
    /// readonly stops the reference from being replaced after construction, but the AppConfig
    /// object it points to can still be changed through it.
    /// </summary>
    private readonly AppConfig _config;
    private TelemetryMonitor _monitor;
    /// <summary>
    /// CancellationTokenSource implements IDisposable; overwriting this field only drops the old
    /// reference and neither cancels nor disposes the earlier source.
    /// </summary>
    private CancellationTokenSource _monitorCts;
    private AutoFlightController _auto;

    [ObservableProperty] private bool _simOnline;
    [ObservableProperty] private int _languageIndex;
    [ObservableProperty] private int _themeIndex;
    [ObservableProperty] private bool _isLowWindow;
    [ObservableProperty] private Page _page;
    [ObservableProperty] private bool _statsLoading;
    [ObservableProperty] private bool _statsLoaded;
    [ObservableProperty] private double _statsRankProgress;
    [ObservableProperty] private bool _showReady;
    [ObservableProperty] private bool _showInProgress;
    [ObservableProperty] private bool _showFinished;

    /// <summary>
    /// volatile makes each read see the most recent write from any thread instead of a cached copy;
    /// it does not make a read followed by a write atomic.
    /// </summary>
    private volatile bool _simConnected;
    /// <summary>
    /// Private constant fixed at compile time; at 120 seconds it amounts to two minutes.
    /// </summary>
    private const int BookingsRefreshSec = 120;

    [ObservableProperty] private double _progressPercent;
    private DateTime _flightStartUtc;
    private AutoState _prevState;
    [ObservableProperty] private bool _hasError;
    private int _internalErrorShown;
    [ObservableProperty] private bool _serverOk;
    [ObservableProperty] private bool _serverDown;
    private UpdateFlow _updateFlow;
    [ObservableProperty] private bool _updateChecking;

    [ObservableProperty] private bool _optAutoStart;
    [ObservableProperty] private bool _optStartMinimized;
    [ObservableProperty] private bool _optLaunchWithMsfs;
    [ObservableProperty] private bool _optStartWithWindows;
    [ObservableProperty] private bool _optAutoFreeFlight;
    [ObservableProperty] private bool _optLandingOverlay;
    [ObservableProperty] private int _overlayOpacityIndex;
    [ObservableProperty] private double _overlaySeconds;
    [ObservableProperty] private bool _optGateOverlay;
    private bool _revertingAutostart;
    [ObservableProperty] private int _simSourceIndex;

    [ObservableProperty] private bool _isAuthorized;
    [ObservableProperty] private bool _isLinking;
    [ObservableProperty] private bool _unlinkArmed;
    private CancellationTokenSource _linkCts;
    private CancellationTokenSource _recoveryCts;
    private string _recoveryKey;
    /// <summary>
    /// Null until assigned, and awaiting a null Task throws NullReferenceException, so it has to
    /// hold a task before anything awaits it.
    /// </summary>
    private Task _recoveryTask;

    /// <summary>
    /// [NotifyPropertyChangedFor] makes the generated IsMonitoring setter also raise
    /// PropertyChanged for MonitorIdleShown and MonitorBusyShown, so bindings on those two names
    /// re-read them. When the assigned value equals the current one, none of the three events
    /// fires.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("MonitorIdleShown", "MonitorBusyShown")]
    private bool _isMonitoring;

    /// <summary>
    /// Paired with IsMonitoring: a change here re-announces the same two names, so whichever input
    /// changes, MonitorIdleShown and MonitorBusyShown stay current for the view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("MonitorIdleShown", "MonitorBusyShown")]
    private bool _monitorBusyAuto;

    [ObservableProperty] private bool _isAutoRunning;
    [ObservableProperty] private bool _canSubmit;
    [ObservableProperty] private bool _hasPreview;
    [ObservableProperty] private bool _hasOfflineText;
    /// <summary>The offline text is about the server, not the closed simulator: the banner gets its title.</summary>
    [ObservableProperty] private bool _offlineAboutServer;

    private CancellationTokenSource _superCts;
    private ISimConnector _superConnector;
    /// <summary>
    /// Plain int that starts at 0; it is not volatile and nothing in its declaration makes
    /// increments atomic across threads.
    /// </summary>
    private int _superGen;
    private Task _superTask;
    private int _simNotConfirmed;

    [ObservableProperty] private bool _showBookingSuggestion;
    [ObservableProperty] private bool _showUnfiled;
    [ObservableProperty] private bool _unfiledCanFile;
    private string _unfiledSessionId;
    private AutoFlightController.UnfiledSelection _shownUnfiledSelection;
    private AutoFlightController.UnfiledSelection _armedUnfiledSelection;
    private AutoFlightController _armedUnfiledController;
    private DiscardTarget _discardTarget;
    [ObservableProperty] private bool _discardArmed;
    [ObservableProperty] private bool _restartArmed;
    [ObservableProperty] private bool _diagSending;
    private DateTime? _etaUtc;

    [ObservableProperty] private bool _optDiscordPresence;
    [ObservableProperty] private bool _optDiscordHideRoute;

    [ObservableProperty] private bool _showHanging;
    private FlightDiscard.Attempt _shownHanging;
    private FlightDiscard.Attempt _armedHanging;
    private FlightDiscard.Attempt _hangingDiscarding;

    private string _historyMessageKey;
    private string _historyPhotoMessageKey;
    private string _historyNext;
    private int _historyGeneration;
    private int _historyPhotoIndex;
    [ObservableProperty] private bool _showFlightHistory;
    [ObservableProperty] private bool _historyBusy;
    [ObservableProperty] private bool _historyHasMore;
    [ObservableProperty] private bool _showHistoryPhotos;
    /// <summary>
    /// Assigning a new Bitmap only swaps the reference held by the property; the generated setter
    /// does not dispose the image it replaces.
    /// </summary>
    [ObservableProperty] private Bitmap _historyPhoto;
    [ObservableProperty] private bool _historyPhotoHasPrevious;
    [ObservableProperty] private bool _historyPhotoHasNext;

    [ObservableProperty] private ConfirmPrompt _confirm;
    [ObservableProperty] private bool _stripSummaryIdle;
    private DateTime? _landedUtc;
    [ObservableProperty] private bool _landedDiverted;
    private string _previewActualIcao;
    private SimFrame _fuelFlowFrame;
    private DateTime _fuelFlowUtc;
    private double _fuelFlowSimSec;
    [ObservableProperty] private double _profileRestCruise;
    private int? _tripNm;
    [ObservableProperty] private bool _previewHasViolations;
    [ObservableProperty] private int _overlayTargetIndex;
    private InSimPlateHost _inSimHost;

    [ObservableProperty] private bool _showPendingFlights;
    private string _pendingMessageKey;
    private UnfiledFlightDto _armedPending;
    private int _pendingGeneration;

    private ScreenshotStore _screenshotStore;
    private ScreenshotUploader _screenshotUploader;
    private GlobalScreenshotHotkey _screenshotHotkey;
    private bool _screenshotCapturing;
    private bool _screenshotRetrying;
    private int _screenshotLoadGeneration;
    private string _screenshotStatusKey;
    private bool _screenshotReady;
    private bool _screenshotBatchLocked;
    private bool _screenshotUploadFailed;
    private bool _screenshotUploaded;
    [ObservableProperty] private bool _screenshotLoading;
    private ScreenshotStore _countedStore;
    private Guid? _countedSession;
    private int _countedPhotos;
    [ObservableProperty] private int _screenshotLocalCount;
    /// <summary>
    /// The generated property is int?, so null stays distinct from a count of 0 in bindings and
    /// comparisons.
    /// </summary>
    [ObservableProperty] private int? _screenshotServerCount;
    [ObservableProperty] private int _screenshotSelectedCount;
    private Guid? _lastFiledScreenshotSession;
    private string _screenshotResultKind;
    private string _screenshotResultId;
    [ObservableProperty] private ScreenshotFlight _screenshotFlight;
    [ObservableProperty] private bool _showScreenshotDialog;
    [ObservableProperty] private bool _screenshotBusy;
    [ObservableProperty] private bool _screenshotCanUpload;
    [ObservableProperty] private bool _screenshotHasResult;
    [ObservableProperty] private bool _screenshotAwaitingKey;
    private bool _screenshotWindowShown;

    private FlightRecorder _recoveryDecisionRecorder;
    private string _recoveryDecisionProof;
    private FlightRecorder _recoverySkipRecorder;
    private TrackUploader.SkipOffer _recoverySkipOffer;
    private bool _recoveryDecisionBusy;
    [ObservableProperty] private bool _showRecoveryDecision;
    [ObservableProperty] private bool _showRecoverySkipDecision;
    [ObservableProperty] private bool _showRecoveryTrackLossDecision;
    private FlightRecorder _recoveryTrackLossRecorder;
    private FlightRecorder _noticeRecorder;
    private string _dismissedGapProof;
    private bool _gapNoticeDismissed;
    private CancellationTokenSource _recoveryActionCancellation;
    [ObservableProperty] private bool _showRecoveryGapNotice;
    [ObservableProperty] private bool _showRecoveryStorageNotice;
    [ObservableProperty] private bool _showRecoveryIdentityNotice;
    [ObservableProperty] private bool _showRecoveryRejectedNotice;
    [ObservableProperty] private bool _recoveryActionBusy;
    [ObservableProperty] private bool _showRecoveryActionError;
    [ObservableProperty] private bool _recoverySkipConflict;

    private SceneryQueue _sceneryQueue;
    [ObservableProperty] private bool _sceneryActive;
    [ObservableProperty] private double _sceneryPercent;

    [ObservableProperty] private bool _hasScoreChart;
    /// <summary>
    /// A public const is copied into every assembly that references it when that assembly compiles,
    /// so a new value here reaches callers only after they are rebuilt. The d suffix makes 56 a
    /// double literal.
    /// </summary>
    public const double ScoreChartHeight = 56d;
    /// <summary>
    /// Same compile-time copying applies to this int constant of 60.
    /// </summary>
    public const int LowScore = 60;

    [ObservableProperty] private bool _monHasFrame;
    [ObservableProperty] private bool _monAirborne;

    /// <summary>
    /// internal limits the constant to this assembly, and the string is embedded at each place that
    /// uses it.
    /// </summary>
    internal const string SiteUrl = "https://tracker-site.example";

    [ObservableProperty] private bool _hasSessionClosed;
    private SopSnapshotDto _shownSopSnapshot;
    private string _shownSopCompany;
    private SopAssessmentDto _sopFinal;

    [ObservableProperty] private bool _optSimTraffic;
    [ObservableProperty] private int _simTrafficRadiusIndex;
    [ObservableProperty] private int _simTrafficMaxIndex;
    [ObservableProperty] private bool _optXPlaneLabels;
    [ObservableProperty] private bool _optAirportLayouts;
    private TrafficFeed _traffic;
    private ISimConnector _trafficConn;
    private bool _trafficAutoChange;
    private bool _xpCslWarned;
    [ObservableProperty] private bool _trafficModelsBusy;
    [ObservableProperty] private bool _trafficXPlaneNoCsl;
    private string _xplaneCslDir;
    private ModelLibrary _models;
    private bool _modelsStarted;
    [ObservableProperty] private string _trafficLiveriesTip;
    private TrafficLiveryStats _liveryStats;
    private int _liveryRefreshQueued;
    private XPlaneCslState _xplaneCslState;
    private int _xplaneCslGen;
    private string _xplaneCslSource;

    /// <summary>
    /// Like the other internal constant, this string is visible only within this assembly and fixed
    /// at compile time.
    /// </summary>
    internal const string XPlaneCslGuideUrl = "https://tracker-site.example/guide/tracker#hSimTraffic";

    /// <summary>
    /// Private int constant of 10, fixed at compile time and not adjustable at run time.
    /// </summary>
    private const int UndeliveredKeep = 10;
    private bool _undeliveredLoaded;
    [ObservableProperty] private bool _showUndelivered;

    /// <summary>
    /// The constant holds the name of an environment variable, not the variable's value.
    /// </summary>
    internal const string NoSimWritesEnv = "VAT_NO_SIM_WRITES";

    [ObservableProperty] private bool _wasmInstalled;
    [ObservableProperty] private bool _wasmBusy;
    /// <summary>
    /// These three flags are independent booleans with no declared link, so nothing in their
    /// declarations prevents several from being true together.
    /// </summary>
    [ObservableProperty] private bool _showWasmPrompt;
}

/*
 * Judges a flight's checks frame by frame and settles their final verdicts when the flight ends.
 * Feed is the entry point for each simulator frame. It refreshes the aircraft profile and the
 * signal-seen flags, removes paused time from the timeline and tracks touchdowns, re-takeoffs and
 * go-arounds. It then runs the rules for the current phase through Limit, State, SustainedOver and
 * GateSample, which record violations, debounce clocks and gate samples. ReconcileLive turns those
 * records into live statuses through SetStatus, which raises CheckChanged. FinalizeNotApplicable
 * runs FinalizeVerdicts and then ReconcileFinal, and each of them runs only once.
 */
using ValdaTec.Localization;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>
/// Judges the per-flight checks from simulator frames: keeps the live status of every check,
/// the cockpit readout and the diagnostic trace, and settles the final verdicts at flight end.
/// </summary>
public sealed partial class RuleEvaluator
{
    /// <summary>
    /// Phase seen by the previous ReconcileLive. Comparing against it lets the approach-scoped
    /// statuses be reset once on entering GoAround, not on every go-around frame.
    /// </summary>
    private Phase? _livePhase;
    private bool _afterLandingReminded;
    private bool _checksFinalized;
    /// <summary>
    /// Delay before a failing light-switch check shows Warning. WarnHold gives every other key
    /// zero, so those keys warn on the first bad frame.
    /// </summary>
    private const double WarnHoldSeconds = 1.5;
    /// <summary>
    /// Time from the first reconciled frame before the first cockpit readout is published as a
    /// baseline.
    /// </summary>
    private const double CockpitBaselineSeconds = 5;
    private const double CockpitHoldSeconds = 2;
    /// <summary>
    /// Smallest flaps difference from the shown value that counts as a change. A flaps candidate
    /// must then stay within 1 % of its first reading for the hold time.
    /// </summary>
    private const double FlapsStepPct = 3;
    private double? _cockpitSince;
    private bool _cockpitBaselineDone;
    /// <summary>
    /// How long after its last judgment a check still shows as being observed now.
    /// </summary>
    private const double JudgedNowSeconds = 1.5;
    /// <summary>
    /// Default debounce for State. It is also the countdown window ReconcileLive falls back to when
    /// no arm window is stored.
    /// </summary>
    private const double StateSeconds = 5;
    /// <summary>
    /// Taxi-in speed and lights are judged only once this many seconds have passed since the
    /// after-landing start.
    /// </summary>
    internal const double TaxiInGraceSeconds = 20;
    /// <summary>
    /// Deadline for stowing flaps and spoilers after landing, and the delay before taxiin_lights is
    /// judged. CheckTitle shows it in minutes: 180 / 60 = 3.
    /// </summary>
    private const double AfterLandingGraceSeconds = 180;
    private const double AttitudeSeconds = 3;
    private const double OverspeedSeconds = 1;
    /// <summary>
    /// G samples at or below this AGL height are neither judged nor counted toward the flight
    /// peaks.
    /// </summary>
    private const double GForceIgnoreAgl = 50;
    /// <summary>
    /// Flaps or spoilers below this percentage count as stowed. Flaps at or above it bring in the
    /// flaps G limit.
    /// </summary>
    private const double StowedPct = 5;
    private const double TaxiSpeedSeconds = 8;
    private const double LandingLightOffSeconds = 30;
    private const double GateSeconds = 20;
    private const double LandingLightGateAgl = 1500;
    private const double SlewSeconds = 1;
    private const double SpeedBelowGateMaxKt = 260;
    private const double SpeedBelowGateHeavyMaxKt = 290;
    private const double SpeedGateMsl = 10000;
    /// <summary>
    /// The two landing-light-off tiers. LandingLightOffMslFor chooses between them by departure
    /// code.
    /// </summary>
    public const double LandingLightOffMslDefault = 10500;
    public const double LandingLightOffMslNorthAmerica = 18500;
    /// <summary>
    /// Set only through DepartureIcao, which also re-resolves the landing-light threshold and the
    /// criterion texts.
    /// </summary>
    private string _departureIcao;
    private double? _arrivalElevationFt;
    private const double ReTakeoffHoldSeconds = 3;
    /// <summary>
    /// Start of the current airborne stretch in Rollout or TaxiIn. A re-takeoff counts once this
    /// stretch lasts ReTakeoffHoldSeconds.
    /// </summary>
    private double? _reTakeoffSince;
    /// <summary>
    /// Latches after a taxi-in reset so that it runs once per airborne stretch. A ground frame
    /// clears it.
    /// </summary>
    private bool _reTakeoffDone;
    /// <summary>
    /// Set by ResetTaxiInScoped and consumed by the next ReconcileLive. There the taxi-in statuses
    /// that were not violated return to Pending.
    /// </summary>
    private bool _taxiInChecksReset;
    /// <summary>
    /// After a recovery gap, the next Feed takes its on-ground value from that frame. This keeps
    /// the gap from looking like a touchdown or a liftoff.
    /// </summary>
    private bool _recoveryGroundBaseline;
    private const double AfterMoveHoldSeconds = 3;
    /// <summary>
    /// Set while slew frames arrive. The first judged frame after slew then treats the aircraft as
    /// moved.
    /// </summary>
    private bool _slewFramesSeen;
    /// <summary>
    /// Vertical speed of the last airborne frame. CaptureTouchdown prefers it to the sink estimate
    /// when it is nonzero.
    /// </summary>
    private double _lastAirborneVs;
    /// <summary>
    /// Time of the last raise of _recentPeakG. The recent peak falls back to 1 G once more than 1.5
    /// s pass without a higher sample.
    /// </summary>
    private double _peakGT;
    private double _flightPeakG;
    private double _flightPeakGT;
    private double _flightPeakFlapsG;
    private double _flightPeakFlapsGT;
    private double _flightPeakFlapsPct;
    /// <summary>
    /// Total paused or slewed time. It is subtracted from raw time to get the timeline, and added
    /// back on events and trace lines.
    /// </summary>
    private double _pausedSec;
    /// <summary>
    /// Raw time the current pause or slew began; null while running. IsPaused reads it.
    /// </summary>
    private double? _pausedAtRaw;
    private bool _lvarBridge;
    /// <summary>
    /// Last bridge state written to the trace. Null until the first trace, so the first known state
    /// is traced.
    /// </summary>
    private bool? _lvarBridgeTraced;
    private string _profiledTitle;
    private string _profiledIcao;
    /// <summary>
    /// Criterion text for each check, quoting the limits in force. It is rebuilt whenever a
    /// threshold source changes.
    /// </summary>
    private Dictionary<string, string> _expected;
    /// <summary>
    /// Null means the matched profile's own category applies (see EffectiveCategory).
    /// </summary>
    private AircraftCategory _categoryOverride;
    private bool _heavyWake;
    /// <summary>
    /// Overspeed limit tied to the aircraft title it was given for. It takes effect only while that
    /// title is the current one.
    /// </summary>
    private (string Title, double Kt)? _overspeedLimit;
    /// <summary>
    /// Becomes true on any frame with flaps above 0. Without it the flaps rules go to ChannelSilent
    /// at finalize.
    /// </summary>
    private bool _flapsSignal;
    private bool _spoilersStowedSeen;
    private bool _gearRetractableSeen;
    private bool _gearFixedSeen;
    private bool _gearUpSeen;
    /// <summary>
    /// Latches once the gear is seen up in InitialClimb, which stops gear_up being asked again. Any
    /// ground frame clears it.
    /// </summary>
    private bool _gearUpAfterLiftoff;
    /// <summary>
    /// True once a frame looked airborne since the last ground contact. A ground contact without
    /// it, at or before Takeoff, is not a touchdown.
    /// </summary>
    private bool _flewSinceGround;
    private bool _afterLandingDeadlinePassed;
    private bool _taxiInLightsJudged;
    private bool _taxiInLightsSeenOk;
    /// <summary>
    /// Set by a recovery gap that falls after touchdown and before the deadline. The next on-ground
    /// SampleAfterLandingConfig consumes it.
    /// </summary>
    private bool _afterLandingGapOpen;
    private bool _wasAirborne;
    private double? _taxiInSince;
    private bool _taxiLightSeen;
    private bool _taxiLightEverSeen;
    private bool _landingLightOnSeen;
    private bool _otherLightToggled;
    /// <summary>
    /// Light switches of the previous frame. Any difference marks _otherLightToggled, which is
    /// evidence that light channels report at all.
    /// </summary>
    private (bool Nav, bool Beacon, bool Taxi, bool Strobe)? _prevLights;
    private bool _vacatedLogged;
    private double? _slewSince;
    private const double FlapsForgottenSeconds = 30;
    private const double SettingHoldSeconds = 10;
    private const double PrevSettingValidSeconds = 180;
    private const double SettingSameInHg = 0.005;
    private const double StdInHg = 29.9213;
    /// <summary>
    /// Latest altimeter reading that differs from the previous candidate by more than
    /// SettingSameInHg, and when it first appeared.
    /// </summary>
    private double? _settingCandidate;
    private double _settingCandidateSince;
    /// <summary>
    /// The setting held in use, and the setting replaced by an in-flight change. The replaced one
    /// stays usable until _settingPrevUntil.
    /// </summary>
    private double? _settingHeld;
    private double? _settingPrevHeld;
    private double _settingPrevUntil;
    private bool _finalized;
    /// <summary>
    /// Bits of the frame's light mask. A set bit shows the light on even when the switch feature
    /// reads off or cannot be read.
    /// </summary>
    private const int LightMaskLanding = 4;
    private const int LightMaskNav = 1;
    private const int LightMaskBeacon = 2;
    /// <summary>
    /// Frame, phase and timeline time of the last judged frame. Helpers and Snapshot read them
    /// instead of taking parameters.
    /// </summary>
    private ValdaTec.Sim.SimFrame _cur;
    private Phase _curPhase;
    private double _curT;
    /// <summary>
    /// Current run of taxi-out samples over the speed limit, collected while the departure runway
    /// is not yet known.
    /// </summary>
    private List<(double T, double Lat, double Lon, double Gs)> _taxiOutRun;
    /// <summary>
    /// Ensures the held-too-long trace for the current run is written once.
    /// </summary>
    private bool _taxiOutRunTraced;
    /// <summary>
    /// Set once taxi-out speed has been resolved at liftoff or at finalize. From then on taxi-out
    /// speed is judged directly.
    /// </summary>
    private bool _departureResolved;
    /// <summary>
    /// A run exceeded the hold before the runway was known. ReconcileLive shows a soft warning
    /// until liftoff resolves it.
    /// </summary>
    private bool _taxiOutAwaiting;
    /// <summary>
    /// Latches when a Takeoff frame that looks airborne shows the landing light on. It clears when
    /// the aircraft is back on the ground in Takeoff, or when no Takeoff frame has come for
    /// TakeoffLightSampleGapSeconds.
    /// </summary>
    private bool _takeoffLightAtLiftoff;
    private double? _takeoffLightFrameAt;
    private const double TakeoffLightSampleGapSeconds = 10;
    /// <summary>
    /// Window for gates that never close by time. A start time of NoWindow makes the elapsed time
    /// negative infinity, so no grace is ever exceeded.
    /// </summary>
    private const double NoWindow = double.PositiveInfinity;

    /// <summary>
    /// Live status for each key. SetStatus writes it, apart from the direct warning rollbacks after
    /// holes and dropped timers.
    /// </summary>
    private readonly Dictionary<string, CheckStatus> _live = new();
    /// <summary>
    /// Timeline time each key was last judged. ReconcileLive reconciles only keys judged in the
    /// current frame.
    /// </summary>
    private readonly Dictionary<string, double> _judgedAt = new();
    /// <summary>
    /// Debounce length each armed State clock was started with. It feeds the warning countdown.
    /// </summary>
    private readonly Dictionary<string, double> _armWindow = new();
    /// <summary>
    /// Keys whose Warning was raised by SoftWarn, with no running clock behind it. The debounce
    /// reconciliation and the countdown skip them.
    /// </summary>
    private readonly HashSet<string> _softWarn = new();
    /// <summary>
    /// Status each key held just before turning Warning. A cleared or rolled-back warning returns
    /// to it.
    /// </summary>
    private readonly Dictionary<string, CheckStatus> _beforeWarn = new();
    /// <summary>
    /// Highest phase value, by enum order, reached outside GoAround. The promotion of pending
    /// checks runs only when a higher phase is first entered.
    /// </summary>
    private int _livePhaseMax = -1;
    /// <summary>
    /// Cockpit readout last published to listeners, and the change waiting out its hold time for
    /// each item.
    /// </summary>
    private readonly Dictionary<CockpitItem, (bool? State, double? Value)> _cockpitShown = new();
    private readonly Dictionary<CockpitItem, (bool? State, double? Value, double Since)> _cockpitCandidate = new();
    /// <summary>
    /// Keys recorded as violated. A key is added once, so each violation is traced once.
    /// </summary>
    private readonly HashSet<string> _violations = new();
    /// <summary>
    /// Keys judged not applicable at finalize. Their reason is kept in _naWhy.
    /// </summary>
    private readonly HashSet<string> _notApplicable = new();
    /// <summary>
    /// Start of the bad state for each armed State clock.
    /// </summary>
    private readonly Dictionary<string, double> _badSince = new();
    private double _landingLightOffMsl = LandingLightOffMslDefault;
    private readonly StabilizedGate _gate = new();
    private bool _prevOnGround = true;
    /// <summary>
    /// Timeline time before which the G and stall limits are skipped. Moving the aircraft sets it.
    /// </summary>
    private double _instantLimitsFrom = double.NegativeInfinity;
    private readonly AglSinkWindow _sink = new(3);
    /// <summary>
    /// Peak G of the recent window. It starts at 1 G so that a touchdown reads at least the frame's
    /// own G.
    /// </summary>
    private double _recentPeakG = 1;
    /// <summary>
    /// Wall-clock origin for Feed calls without a frame time.
    /// </summary>
    private readonly DateTime _t0 = DateTime.UtcNow;
    private AircraftProfile _profile = AircraftProfiles.Default;
    /// <summary>
    /// Thresholds resolved from the profile and category, read through the private limit
    /// properties.
    /// </summary>
    private IReadOnlyDictionary<Threshold, double> _th = AircraftProfiles.ResolveThresholds(AircraftProfiles.Default, null);
    /// <summary>
    /// Features that have read a nonzero value at least once. Zero readings never add a feature.
    /// </summary>
    private readonly HashSet<Feature> _featureSignal = new();
    /// <summary>
    /// After-landing keys whose stowing happened inside a recovery gap. They end as RecordingEnded
    /// instead of Failed.
    /// </summary>
    private readonly HashSet<string> _afterLandingTimingUnseen = new();
    private readonly Dictionary<string, NaReason> _naWhy = new();
    /// <summary>
    /// Keys whose rule ran in the current frame. DropUnaskedTimers drops the clocks of all others.
    /// </summary>
    private readonly HashSet<string> _askedThisFrame = new();
    /// <summary>
    /// Start of the current exceedance for each SustainedOver key.
    /// </summary>
    private readonly Dictionary<string, double> _fastSince = new();
    /// <summary>
    /// Finished taxi-out runs of at least TaxiSpeedSeconds, waiting for the departure runway
    /// verdict.
    /// </summary>
    private readonly List<List<(double T, double Lat, double Lon, double Gs)>> _taxiOutRuns = new();
    /// <summary>
    /// Windowed gates by check key. Each gate opens on its first sample.
    /// </summary>
    private readonly Dictionary<string, Gate> _gates = new();
    /// <summary>
    /// Every phase that reached rule dispatch. Finalize uses it to tell a missed stage from a
    /// silent channel.
    /// </summary>
    private readonly HashSet<Phase> _phasesSeen = new();

    /// <summary>
    /// CheckChanged reports each status change with its old and new status. ChecksFinalized fires
    /// once with the summary. CockpitChanged sends settled cockpit changes. LiveTick asks the live
    /// view to redraw.
    /// </summary>
    public event Action<CheckChange> CheckChanged;
    public event Action<CheckSummary> ChecksFinalized;
    public event Action<IReadOnlyList<CockpitChange>> CockpitChanged;
    public event Action LiveTick;

    /// <summary>Departure runway corridor learned from the takeoff roll.</summary>
    public DepartureRunwayCorridor DepartureRunway { get; } = new();

    /// <summary>
    /// Builds the criterion texts from the default thresholds, so Detail has them before the first
    /// frame.
    /// </summary>
    public RuleEvaluator()
    {
        _expected = BuildExpected();
    }

    /// <summary>Checklist stage a detector key belongs to.</summary>
    public static CheckStage StageOf(string key) => Stages[key];

    /// <summary>Current live status of a detector key. <see cref="CheckStatus.Pending"/>
    /// for keys the tracker has no verdict for.</summary>
    public CheckStatus StatusOf(string key) =>
        _live.TryGetValue(key, out var s) ? s : CheckStatus.Pending;

    /// <summary>Records that <paramref name="key"/> was judged by a live evaluation at
    /// <paramref name="t"/>.</summary>
    private void NoteJudged(string key, double t) => _judgedAt[key] = t;

    /// <summary>The sole write path for <see cref="StatusOf"/>: any status change stores the
    /// status held before a warning and emits a change event with both the old and new status.
    /// <paramref name="observed"/> is the live "currently observed" text.</summary>
    private void SetStatus(string key, CheckStatus to, double t, string observed = null,
        double? left = null, bool final = false, bool reset = false)
    {
        // Nothing is emitted when the status does not change, so repeated calls from every frame
        // stay silent.
        var from = StatusOf(key);
        if (from == to) return;
        // The pre-warning status is stored so that a cleared warning can return to it. Any status
        // other than Warning also ends a soft warning.
        if (to == CheckStatus.Warning) _beforeWarn[key] = from;
        else _softWarn.Remove(key);
        _live[key] = to;
        // The emitted time adds back paused time, so events sit on the raw timeline like trace
        // lines.
        CheckChanged?.Invoke(new CheckChange(key, to, from, t + _pausedSec, observed, left,
            final, reset));
    }

    /// <summary>
    /// Raises a warning that is not backed by a running debounce clock.
    /// </summary>
    private void SoftWarn(string key, double t, string observed)
    {
        if (StatusOf(key) == CheckStatus.Warning) return; // anything written this frame already wins
        SetStatus(key, CheckStatus.Warning, t, observed);
        // Marks the warning as soft, so ReconcileLive's debounce loop leaves it alone and
        // DebounceLeft shows no countdown.
        _softWarn.Add(key);
    }

    /// <summary>
    /// Reconciles live statuses against the tracker's sets after a frame has been fully judged.
    /// </summary>
    private void ReconcileLive(Phase phase, ValdaTec.Sim.SimFrame f, double t)
    {
        // Runs once on entering GoAround. The approach checks go back to Pending with the reset
        // flag, after ResetApproachScoped has already dropped their violations and clocks in Feed.
        if (phase == Phase.GoAround && _livePhase != Phase.GoAround)
        {
            foreach (var key in ApproachScopedKeys) SetStatus(key, CheckStatus.Pending, t, reset: true);
        }
        _livePhase = phase;
        // Set by a re-takeoff or a go-around from Rollout or TaxiIn. Taxi-in keys already violated
        // keep their status.
        if (_taxiInChecksReset)
        {
            _taxiInChecksReset = false;
            foreach (var key in TaxiInScopedKeys)
                if (!_violations.Contains(key))
                    SetStatus(key, CheckStatus.Pending, t, reset: true);
        }
        // Settled statuses are skipped. Exemption is tested before the unmeasured case, so a
        // fixed-gear gear_up shows NotApplicable, not Failed.
        foreach (var v in _violations)
        {
            var s0 = StatusOf(v);
            if (s0 == CheckStatus.Failed || s0 == CheckStatus.NotApplicable) continue;
            if (LiveExempt(v)) SetStatus(v, CheckStatus.NotApplicable, t);
            else if (LiveUnmeasured(v)) SoftWarn(v, t, Loc.T("check.obs.unsure"));
            else SetStatus(v, CheckStatus.Failed, t, observed: ObservedText(v, f));
        }
        // Taxi-out speed has held over the limit before the departure runway is known. It stays a
        // soft warning until liftoff rules on it.
        if (_taxiOutAwaiting && StatusOf("taxi_speed_out") != CheckStatus.Failed
            && StatusOf("taxi_speed_out") != CheckStatus.NotApplicable)
            SoftWarn("taxi_speed_out", t,
                Loc.T("check.obs.taxiAwaitLiftoff", ("max", (int)Math.Round(TaxiSpeedMaxKt))));
        // Maps debounce clocks onto statuses for keys judged in this frame. A running clock turns
        // the key to Warning, and a cleared clock restores the status held before the warning.
        foreach (var key in CheckKeys)
        {
            var s0 = StatusOf(key);
            if (s0 == CheckStatus.Failed || s0 == CheckStatus.NotApplicable) continue;
            if (_softWarn.Contains(key)) continue;
            // Only a check judged in this very evaluation is reconciled here; an older judgment
            // owns its own status.
            if (!_judgedAt.TryGetValue(key, out var at) || at != t) continue;
            var watched = _badSince.TryGetValue(key, out var since);
            if (watched && LiveExempt(key)) SetStatus(key, CheckStatus.NotApplicable, t);
            else if (watched && LiveUnmeasured(key)) SoftWarn(key, t, Loc.T("check.obs.unsure"));
            else if (watched)
            {
                // Worked case: taxi_lights goes bad at t = 10 with a 5 s window. At t = 11.5 the
                // warning shows with 10 + 5 − 11.5 = 3.5 s left. Other keys warn on the first bad
                // frame.
                if (s0 == CheckStatus.Warning || t - since < WarnHold(key)) continue;
                var window = _armWindow.TryGetValue(key, out var w) ? w : StateSeconds;
                SetStatus(key, CheckStatus.Warning, t, observed: ObservedText(key, f),
                    left: Math.Max(0, since + window - t));
            }
            else if (s0 == CheckStatus.Warning)
                SetStatus(key, _beforeWarn.TryGetValue(key, out var before) ? before : CheckStatus.Pending, t);
        }
        // Gate verdicts. A true sample passes at once. A stage-wide gate fails only after its
        // carrier phase is passed. Any other gate fails once its 20 s window since opening runs
        // out with false samples only.
        foreach (var (key, g) in _gates)
        {
            var s0 = StatusOf(key);
            if (s0 is CheckStatus.Passed or CheckStatus.Failed or CheckStatus.NotApplicable) continue;
            if (g.SawTrue) SetStatus(key, CheckStatus.Passed, t); // a true gate sample passes at once
            else if (Array.IndexOf(AfterLandingKeys, key) >= 0) { } // own grace machinery just below
            else if (IsStageWide(key))
            {
                // A stage-wide gate fails only once a later phase has been seen and only false
                // samples were recorded.
                if (g.SawFalse && CarrierPassed(key))
                {
                    if (GateVerdictDoubtful(key)) SoftWarn(key, t, Loc.T("check.obs.unsure"));
                    else SetStatus(key, CheckStatus.Failed, t, observed: Loc.T("check.obs.gateStageMissed"));
                }
            }
            else if (g.OpenedAt is { } gapGate && t - gapGate > GateSeconds)
            {
                if (!g.SawFalse) continue; // no value ever read → finalize's uncheckable path
                if (GateVerdictDoubtful(key)) SoftWarn(key, t, Loc.T("check.obs.unsure"));
                else SetStatus(key, CheckStatus.Failed, t,
                    observed: Loc.T("check.obs.gateMissed", ("sec", 20)));
            }
        }
        // After the aircraft vacates the runway, each after-landing check still pending and not
        // yet stowed gets one soft reminder quoting the current reading.
        if (!_afterLandingReminded && Runway is { } reminder && reminder.Vacated)
        {
            _afterLandingReminded = true;
            foreach (var key in AfterLandingKeys)
            {
                if (StatusOf(key) != CheckStatus.Pending) continue;
                if (_gates.TryGetValue(key, out var gate) && gate.SawTrue) continue; // already retracted: nothing to ask any more
                SoftWarn(key, t, Loc.T("check.obs.afterLandingDue", ("now", ObservedText(key, f) ?? "")));
            }
        }
        // After the deadline, an unstowed after-landing check fails live only if its channel was
        // ever seen. Otherwise finalize decides.
        if (_afterLandingDeadlinePassed)
            foreach (var key in AfterLandingKeys)
            {
                var s0 = StatusOf(key);
                if (s0 is CheckStatus.Passed or CheckStatus.Failed or CheckStatus.NotApplicable) continue;
                if (_gates.TryGetValue(key, out var g) && g.SawTrue) continue; // retracted before the limit
                // Flaps count as measured by any nonzero flaps reading. Spoilers count as measured
                // by any stowed spoiler reading.
                var channelSeen = key == "taxiin_config" ? _flapsSignal : _spoilersStowedSeen;
                if (!channelSeen) continue; // channel never measured: finalize judges it
                SetStatus(key, CheckStatus.Failed, t, observed: ObservedText(key, f));
            }
        // On first entering a higher phase, checks whose pass-from phase is reached are promoted
        // to Passed, provided they were judged and not violated. GoAround is excluded from this.
        if (phase != Phase.GoAround && (int)phase > _livePhaseMax)
        {
            _livePhaseMax = (int)phase;
            foreach (var (key, stage) in CheckWindows)
            {
                // Keys with no pass-from phase in CheckWindows are never promoted here. Their
                // verdicts come from gates, violations or finalize.
                if (stage is not { } c || phase < c) continue;
                var s0 = StatusOf(key);
                if (s0 is CheckStatus.Passed or CheckStatus.Failed or CheckStatus.NotApplicable) continue;
                if (!_judgedAt.ContainsKey(key) || _violations.Contains(key)) continue; // judged rules own their status
                // A taxi light the profile can read but that never showed on is not a pass.
                if (key == "taxi_lights" && !_taxiLightSeen
                    && AircraftProfiles.Resolve(_profile, Feature.TaxiLight, _lvarBridge) != null)
                    SoftWarn(key, t, Loc.T(_taxiLightEverSeen
                        ? "check.obs.taxiLightNotSeen" : "check.obs.taxiLightUnread"));
                else SetStatus(key, CheckStatus.Passed, t);
            }
        }
        // Runs every reconciled frame. WatchCockpit keeps its own hold clocks.
        WatchCockpit(f, t);
        LiveTick?.Invoke(); // readouts between value changes must not freeze
    }

    /// <summary>
    /// Only the light-switch keys get the 1.5 s delay before a warning shows.
    /// </summary>
    private static double WarnHold(string key) =>
        LightSwitchKeys.Contains(key) ? WarnHoldSeconds : 0;

    /// <summary>
    /// Whether a missed gate is better shown as a doubtful warning than a failure: its signal
    /// channel may simply never have reported the value.
    /// </summary>
    private bool GateVerdictDoubtful(string key) => key switch
    {
        "flaps_set" => !_flapsSignal,
        "takeoff_lights" or "landing_light_on" => !_landingLightOnSeen && _otherLightToggled,
        _ => false,
    };

    /// <summary>
    /// Live exemptions, which NotApplicableReason also reports. gear_up is exempt when the sim
    /// reported fixed gear, never retractable gear, and the gear never read up. flaps_set is exempt
    /// when the category leaves takeoff flaps to the pilot.
    /// </summary>
    private bool LiveExempt(string key) =>
        (key == "gear_up" && _gearFixedSeen && !_gearRetractableSeen && !_gearUpSeen)
        || (key == "flaps_set" && FlapsAsDesired);
    /// <summary>
    /// app_spoilers is treated as unmeasured while the armed-spoilers feature has never read
    /// nonzero.
    /// </summary>
    private bool LiveUnmeasured(string key) => key == "app_spoilers"
        && !_featureSignal.Contains(Feature.SpoilersArmed);

    /// <summary>
    /// The single finalize sink — runs once and turns violations and not-applicable marks into
    /// final statuses and the summary notification.
    /// </summary>
    private void ReconcileFinal()
    {
        // Runs once. Any later call, including a second FinalizeNotApplicable, returns at once.
        if (_checksFinalized) return;
        _checksFinalized = true;
        var passed = new List<string>();
        var failed = new List<string>();
        var uncheckable = new List<string>();
        foreach (var key in CheckKeys)
        {
            // Precedence is not applicable, then violated, then passed. A key with no violation
            // and no NA mark ends Passed even if it was never judged.
            var s = _notApplicable.Contains(key) ? CheckStatus.NotApplicable
                : _violations.Contains(key) ? CheckStatus.Failed : CheckStatus.Passed;
            (s == CheckStatus.Failed ? failed : s == CheckStatus.Passed ? passed : uncheckable)
                .Add(key);
            // Final statuses go through SetStatus with the final flag. Keys already at their final
            // status emit nothing.
            SetStatus(key, s, _curT, final: true);
        }
        ChecksFinalized?.Invoke(new CheckSummary(passed, failed, uncheckable));
        LiveTick?.Invoke(); // last readout: the run is closed now
    }

    /// <summary>The live-screen label for one rule, quoting the limits in force.</summary>
    public string CheckTitle(string key) => CheckTitle(key, Limits);

    /// <summary>Threshold-aware label — every rule that quotes a limit words the given
    /// resolved value.</summary>
    public static string CheckTitle(string key, CheckLimits l) => key switch
    {
        "pitch_max" => Loc.T("check.t.pitch_max",
            ("min", R(l.PitchMinDeg)), ("max", R(l.PitchMaxDeg))),
        "bank_max" => Loc.T("check.t.bank_max", ("max", R(l.BankMaxDeg))),
        // Overspeed against the model's limit when one is known; otherwise the sim alarm wording
        "no_overspeed" when l.OverspeedIasKt is { } ob =>
            Loc.T("check.t.no_overspeed_ias", ("kt", R(ob))),
        "gforce_max" => Loc.T("check.t.gforce_max",
            ("max", Math.Round(l.GForceMax, 1)), ("flaps", Math.Round(l.GForceFlapsLimit, 1))),
        "taxiin_speed" or "taxi_speed_out" => Loc.T($"check.t.{key}", ("max", R(l.TaxiSpeedMaxKt))),
        "takeoff_pitch" => Loc.T("check.t.takeoff_pitch", ("max", R(l.TakeoffPitchMaxDeg))),
        "gear_up" => Loc.T("check.t.gear_up", ("agl", R(l.GearUpAgl))),
        "iapp_speed" or "climb_speed_low" =>
            Loc.T($"check.t.{key}", ("kt", R(l.SpeedBelowGateLimitKt)), ("alt", R(l.SpeedGateMsl))),
        "flaps_up" => Loc.T("check.t.flaps_up", ("agl", R(l.FlapsUpAgl))),
        "landing_light_off" => Loc.T("check.t.landing_light_off", ("alt", R(l.LandingLightOffMsl))),
        "app_pitch" or "iapp_pitch" => Loc.T($"check.t.{key}",
            ("min", R(l.AppPitchMinDeg)), ("max", R(l.AppPitchMaxDeg))),
        "landing_light_on" => Loc.T("check.t.landing_light_on", ("agl", R(l.LandingLightGateAgl))),
        "app_config" when l.FlapsAsDesired => Loc.T("check.t.app_config_gear",
            ("ft", R(l.AppConfigGateFt))),
        "app_config" or "app_spoilers" => Loc.T($"check.t.{key}", ("ft", R(l.AppConfigGateFt))),
        "taxiin_config" or "taxiin_spoilers" => Loc.T($"check.t.{key}",
            ("min", (int)(l.AfterLandingGraceSeconds / 60))),
        _ => Loc.T($"check.t.{key}"),
    };

    /// <summary>
    /// The live "currently observed" cell for a missed check; null for keys without one.
    /// </summary>
    private string ObservedText(string key, ValdaTec.Sim.SimFrame f) => key switch
    {
        "pitch_max" => Loc.T("check.obs.pitch", ("v", Near(f.PitchDeg, PitchMinDeg, PitchMaxDeg))),
        "takeoff_pitch" => Loc.T("check.obs.pitch", ("v", Near(f.PitchDeg, TakeoffPitchMaxDeg))),
        "app_pitch" or "iapp_pitch" => Loc.T("check.obs.pitch", ("v", Near(f.PitchDeg, AppPitchMinDeg, AppPitchMaxDeg))),
        "bank_max" => Loc.T("check.obs.bank", ("v", Near(f.BankDeg, BankMaxDeg))),
        "gforce_max" => Loc.T("check.obs.g",
            ("v", f.GForce.ToString(Math.Abs(f.GForce - GForceLimitNow(f)) < 0.05 ? "0.00" : "0.0", Loc.Numbers))),
        "no_overspeed" when OverspeedLimitKt is not null =>
            Loc.T("check.obs.iasAt", ("ias", R(f.IasKt)), ("alt", R(f.AltitudeBaroFt))),
        "no_overspeed" or "no_stall" => Loc.T("check.obs.alarmAt", ("ias", R(f.IasKt))),
        "taxi_lights" => Loc.T("check.obs.navBeacon",
            ("nav", OnOff(LitBySwitchOrMask(Feature.NavLight, LightMaskNav, f))),
            ("beacon", OnOff(LitBySwitchOrMask(Feature.BeaconLight, LightMaskBeacon, f)))),
        "xpdr_code_set" => Loc.T("check.obs.xpdrCode"),
        "taxiin_speed" or "taxi_speed_out" => Loc.T("check.obs.gs", ("v", Near(f.GroundSpeedKt, TaxiSpeedMaxKt))),
        "flaps_set" or "taxiin_config" => Loc.T("check.obs.flaps", ("v", R(f.FlapsPercent))),
        "takeoff_lights" or "landing_light_on" => Loc.T("check.obs.landingOff"),
        "gear_up" => Loc.T("check.obs.gearDownAt", ("agl", R(f.AltitudeAglFt))),
        "transponder_on" => Loc.T("check.obs.xpdrOff"),
        "iapp_speed" or "climb_speed_low" =>
            Loc.T("check.obs.iasAt", ("ias", Near(f.IasKt, SpeedBelowGateLimitKt)), ("alt", R(f.AltitudeBaroFt))),
        "flaps_up" => Loc.T("check.obs.flapsAt", ("v", R(f.FlapsPercent)), ("agl", (int)Math.Round(f.AltitudeAglFt))),
        "landing_light_off" => Loc.T("check.obs.landingOnAt", ("alt", (int)Math.Round(f.AltitudeBaroFt))),
        "app_config" => Loc.T("check.obs.config",
            ("flaps", (int)Math.Round(f.FlapsPercent)), ("gear", Loc.T(f.GearDown ? "check.obs.gearDown" : "check.obs.gearUp"))),
        "app_spoilers" => Loc.T("check.obs.spoilersNotArmed"),
        "taxiin_lights" => Loc.T("check.obs.landingNav",
            ("landing", OnOff(FeatureState(Feature.LandingLight, f))),
            ("nav", OnOff(LitBySwitchOrMask(Feature.NavLight, LightMaskNav, f)))),
        "taxiin_spoilers" => Loc.T("check.obs.spoilers", ("v", R(f.SpoilersPercent))),
        _ => null,
    };

    /// <summary>
    /// Rounds to the nearest integer, with .NET's default midpoint rounding.
    /// </summary>
    private static int R(double v) => (int)Math.Round(v);
    /// <summary>
    /// A value that rounds to the same integer as one of its limits, without equalling it, gets
    /// decimals so it does not look like the limit. Pitch 25.3 against max 25 gives "25.3"; 25.02
    /// gives "25.02"; 27.4 gives 27.
    /// </summary>
    private static object Near(double v, params double[] limits)
    {
        foreach (var lim in limits)
            if (Math.Round(v) == Math.Round(lim) && v != lim)
                return v.ToString(Math.Abs(v - lim) >= 0.05 ? "0.0" : "0.00", Loc.Numbers);
        return R(v);
    }
    /// <summary>
    /// Null means the feature could not be read, and it is shown as no data rather than off.
    /// </summary>
    private static string OnOff(bool? v) => Loc.T(v is null ? "check.obs.noData"
        : (v.Value ? "check.obs.on" : "check.obs.off"));

    /// <summary>
    /// Yields the nine cockpit items in a fixed order. Flaps carry only a value, and every other
    /// item only an on/off state, which is null when unreadable.
    /// </summary>
    private IEnumerable<(CockpitItem Item, bool? State, double? Value)> CockpitNow(ValdaTec.Sim.SimFrame f)
    {
        yield return (CockpitItem.NavLight, LitBySwitchOrMask(Feature.NavLight, LightMaskNav, f), null);
        yield return (CockpitItem.BeaconLight, LitBySwitchOrMask(Feature.BeaconLight, LightMaskBeacon, f), null);
        yield return (CockpitItem.TaxiLight, FeatureState(Feature.TaxiLight, f), null);
        yield return (CockpitItem.LandingLight, LandingLightOn(f), null);
        yield return (CockpitItem.StrobeLight, FeatureState(Feature.StrobeLight, f), null);
        yield return (CockpitItem.Flaps, null, f.FlapsPercent);
        yield return (CockpitItem.Gear, f.GearDown, null);
        yield return (CockpitItem.SpoilersArmed, FeatureState(Feature.SpoilersArmed, f), null);
        yield return (CockpitItem.Transponder, FeatureState(Feature.XpdrModeOn, f), null);
    }

    private void WatchCockpit(ValdaTec.Sim.SimFrame f, double t)
    {
        // The baseline clock starts on the first call and again after a hole or a recovery gap
        // clears it.
        _cockpitSince ??= t;
        // The first readout is published as a baseline once the cockpit has settled
        if (!_cockpitBaselineDone)
        {
            // No readout is published until 5 s have passed. After that, the first readout is sent
            // with Initial set, skipping items with no data.
            if (t - _cockpitSince.Value < CockpitBaselineSeconds) return;
            _cockpitBaselineDone = true;
            var initial = new List<CockpitChange>();
            foreach (var (i, s, v) in CockpitNow(f))
            {
                _cockpitShown[i] = (s, v);
                if (s is not null || v is not null) initial.Add(new CockpitChange(i, s, v, Initial: true));
            }
            if (initial.Count > 0) CockpitChanged?.Invoke(initial);
            return;
        }
        List<CockpitChange>? changed = null;
        foreach (var (i, s, v) in CockpitNow(f))
        {
            // A frame where the condition cannot be read is never a transition: neither a change
            // to publish nor a jump to judge, and the pending candidate is dropped.
            if (s is null && v is null) { _cockpitCandidate.Remove(i); continue; }
            _cockpitShown.TryGetValue(i, out var shown);
            // Flaps count as a jump when nothing was shown yet or the reading differs by 3 % or
            // more. On/off items count as a jump when the state differs from the one shown.
            var jump = v is not null
                ? shown.Value is null || Math.Abs(v.Value - shown.Value.Value) >= FlapsStepPct
                : s != shown.State;
            if (!jump) { _cockpitCandidate.Remove(i); continue; }
            // A change is published only once the new reading has held for the hold time.
            if (_cockpitCandidate.TryGetValue(i, out var cand)
                && cand.State == s
                && (v is null || cand.Value is not { } cv || Math.Abs(v.Value - cv) < 1))
            { if (t - cand.Since >= CockpitHoldSeconds) { _cockpitCandidate.Remove(i); _cockpitShown[i] = (s, v); (changed ??= []).Add(new CockpitChange(i, s, v)); } }
            else _cockpitCandidate[i] = (s, v, t);
        }
        if (changed is { } c) CockpitChanged?.Invoke(c);
    }

    /// <summary>
    /// Timeline time of the last judged frame, with paused time excluded.
    /// </summary>
    public double LiveTime => _curT;
    /// <summary>The sim is paused or slewing: frames arrive but are not judged.</summary>
    public bool IsPaused => _pausedAtRaw is not null;
    /// <summary>
    /// True once ReconcileFinal has run.
    /// </summary>
    public bool IsFinalized => _checksFinalized;

    /// <summary>Why a check holds NotApplicable — null when it does not.</summary>
    public NaReason? NotApplicableReason(string key) =>
        _naWhy.TryGetValue(key, out var why) ? why
            : LiveExempt(key) ? (key == "flaps_set" ? NaReason.FlapsAsDesired : NaReason.GearFixed)
            : null;

    /// <summary>The in-force threshold values (pitch/bank deg, G, gate heights ft, speeds kt,
    /// time windows s).</summary>
    public CheckLimits Limits => new(
        PitchMinDeg, PitchMaxDeg, BankMaxDeg, GForceMax, TaxiSpeedMaxKt, TakeoffPitchMaxDeg,
        GearUpAgl, SpeedBelowGateLimitKt, SpeedGateMsl, FlapsUpAgl, LandingLightOffMsl,
        AppPitchMinDeg, AppPitchMaxDeg, LandingLightGateAgl, AppConfigGateFt, AppSpeedMaxKt,
        AppSpeedGateFt, StateSeconds, AfterLandingGraceSeconds, TaxiInGraceSeconds,
        OverspeedLimitKt, GForceFlapsMax, FlapsAsDesired);

    /// <summary>
    /// Read-only frame for the live view: in-world timeline (pauses excluded), the current
    /// phase, per-check live state and the cockpit readout. Null before the first Feed.
    /// </summary>
    public CheckSnapshot Snapshot()
    {
        var f = _cur;
        // _cur is set only by judged frames, so a run that has seen only paused or slewed frames
        // also returns null.
        if (f is null) return null;
        var checks = new Dictionary<string, CheckLiveState>(CheckKeys.Count);
        foreach (var key in CheckKeys)
        {
            var status = StatusOf(key);
            checks[key] = new CheckLiveState(
                key, status, JudgedNow(key, status), DebounceLeft(key, status),
                _armWindow.TryGetValue(key, out var window) ? window : null, GateLeft(key, status),
                status == CheckStatus.NotApplicable ? NotApplicableReason(key) : null);
        }
        // Each of the nine items appears once, so the dictionary keys are unique.
        var cockpitNow = CockpitNow(f).ToDictionary(c => c.Item);
        var cockpit = new CockpitView(
            cockpitNow[CockpitItem.NavLight].State, cockpitNow[CockpitItem.BeaconLight].State,
            cockpitNow[CockpitItem.TaxiLight].State, cockpitNow[CockpitItem.LandingLight].State,
            cockpitNow[CockpitItem.StrobeLight].State, f.FlapsPercent, f.GearDown,
            cockpitNow[CockpitItem.SpoilersArmed].State, f.SpoilersPercent,
            cockpitNow[CockpitItem.Transponder].State, f.XpdrState, f.XpdrCode, f.XpdrMode);
        // After-landing deadline from the same start the rule judges with.
        double? afterLandingLeft = null;
        var afterLandingOnRunway = false;
        // The after-landing countdown shows only on the ground after a flight, until finalize. A
        // passed deadline reads 0. Otherwise the time left is counted from the after-landing
        // start. A touchdown not yet followed by a vacate shows as on-runway, with no countdown.
        if (f.OnGround && _wasAirborne && !_checksFinalized)
        {
            if (_afterLandingDeadlinePassed) afterLandingLeft = 0; // the judge's own verdict, read not re-derived
            else if (AfterLandingStartedAt(_curPhase) is { } start)
                afterLandingLeft = Math.Max(0, AfterLandingGraceSeconds - (_curT - start));
            else if (Runway is { HasTouchdown: true }) afterLandingOnRunway = true;
        }
        return new CheckSnapshot(
            _curT, IsPaused, _curPhase, new HashSet<Phase>(_phasesSeen), f,
            cockpit, GateHeightFt(f), afterLandingLeft, afterLandingOnRunway, _checksFinalized, Limits, checks);
    }

    /// <summary>
    /// Whether a check is currently being observed: judged moments ago, or an open gate that
    /// has not yet seen its condition met.
    /// </summary>
    private bool JudgedNow(string key, CheckStatus status)
    {
        // Finalized runs and settled verdicts show nothing judged-now
        if (_checksFinalized || status is CheckStatus.Failed or CheckStatus.NotApplicable) return false;
        // A check judged within the last 1.5 s counts as observed even if it has since passed.
        if (_judgedAt.TryGetValue(key, out var at) && _curT - at <= JudgedNowSeconds) return true;
        if (status == CheckStatus.Passed) return false;
        // Otherwise only a gate that has opened and has not seen its condition met counts as
        // observed.
        if (!_gates.TryGetValue(key, out var g) || g.OpenedAt is not { } start || g.SawTrue) return false;
        // After-landing gates stay observed on the ground until their deadline passes
        if (Array.IndexOf(AfterLandingKeys, key) >= 0)
            return !_afterLandingDeadlinePassed && _cur is { OnGround: true };
        // A stage-wide gate's window is the stage
        return IsStageWide(key) ? !CarrierPassed(key) : _curT - start <= GateSeconds;
    }

    /// <summary>Seconds left on a running debounce clock of a warned check; null when none
    /// is counting.</summary>
    private double? DebounceLeft(string key, CheckStatus status)
    {
        // A countdown exists only for a warning raised by a running State clock. Soft warnings and
        // SustainedOver clocks show none.
        if (status != CheckStatus.Warning || _softWarn.Contains(key)
            || !_badSince.TryGetValue(key, out var since)
            || !_armWindow.TryGetValue(key, out var window)) return null;
        // Worked case: bad since t = 20 with a 5 s window gives 3 s left at t = 22, and never less
        // than 0.
        return Math.Max(0, since + window - _curT);
    }

    /// <summary>Window left on an open gate that has not yet seen its condition met. Stage-
    /// wide gates and after-landing judges carry their own clock elsewhere and show none here.</summary>
    private double? GateLeft(string key, CheckStatus status)
    {
        if (status is CheckStatus.Passed or CheckStatus.Failed or CheckStatus.NotApplicable) return null;
        if (Array.IndexOf(AfterLandingKeys, key) >= 0 || IsStageWide(key)) return null;
        if (!_gates.TryGetValue(key, out var g) || g.OpenedAt is not { } start || g.SawTrue) return null;
        // Worked case: a gate opened at t = 100 has 8 s left at t = 112. Past 20 s the result is
        // null, not negative.
        var left = GateSeconds - (_curT - start);
        return left >= 0 ? left : null;
    }

    /// <summary>
    /// G limit in force: with flaps out the lower of the clean and flaps limits applies.
    /// </summary>
    internal static double GForceLimit(double flapsPct, double clean, double flaps) =>
        flapsPct >= StowedPct ? Math.Min(clean, flaps) : clean;

    private double GForceLimitNow(ValdaTec.Sim.SimFrame f) =>
        GForceLimit(f.FlapsPercent, GForceMax, GForceFlapsMax);

    /// <summary>The north-america tier, by departure ICAO: a departure starting with
    /// K/C/P{A,F,O,P,H,G}/T{J,I} reads <see cref="LandingLightOffMslNorthAmerica"/>.
    /// A null or non-four-letter departure stays on the default.</summary>
    public static bool IsNorthAmerica(string icao) =>
        icao is { Length: 4 } && NorthAmericaPrefixes.Any(p => icao.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    public static double LandingLightOffMslFor(string departureIcao)
        => IsNorthAmerica(departureIcao) ? LandingLightOffMslNorthAmerica : LandingLightOffMslDefault;

    /// <summary>The in-force landing-light-off threshold: resolved from <see cref="DepartureIcao"/>
    /// once it is set, the default tier until then.</summary>
    public double LandingLightOffMsl => _landingLightOffMsl;

    /// <summary>The departure airport. Keeps <see cref="LandingLightOffMsl"/> and the expected
    /// criterion texts coherent with it.</summary>
    public string DepartureIcao
    {
        get => _departureIcao;
        set
        {
            // Changing the departure re-resolves the landing-light-off threshold and rebuilds the
            // texts that quote it.
            _departureIcao = value;
            _landingLightOffMsl = LandingLightOffMslFor(value);
            _expected = BuildExpected(); // the cruise light row quotes THIS threshold
        }
    }
    /// <summary>
    /// These properties read the thresholds resolved by ApplyProfile. They follow profile and
    /// category changes without extra bookkeeping.
    /// </summary>
    private double PitchMaxDeg => _th[Threshold.PitchMaxDeg];
    private double PitchMinDeg => _th[Threshold.PitchMinDeg];
    private double BankMaxDeg => _th[Threshold.BankMaxDeg];
    private double GForceMax => _th[Threshold.GForceMax];
    private double GForceFlapsMax => _th[Threshold.GForceFlapsMax];
    private double TakeoffPitchMaxDeg => _th[Threshold.TakeoffPitchMaxDeg];
    private double GearUpAgl => _th[Threshold.GearUpAgl];
    private double FlapsUpAgl => _th[Threshold.FlapsUpAgl];
    private double TaxiSpeedMaxKt => _th[Threshold.TaxiSpeedMaxKt];
    private double AppSpeedGateFt => _th[Threshold.AppSpeedGateFt];
    private double AppSpeedMaxKt => _th[Threshold.AppSpeedMaxKt];
    private double AppConfigGateFt => _th[Threshold.AppConfigGateFt];
    /// <summary>
    /// Takes the category override, or the profile's category when none is set.
    /// </summary>
    private bool FlapsAsDesired => EffectiveCategory.FlapsAsDesired;
    private double AppPitchMinDeg => _th[Threshold.AppPitchMinDeg];
    private double AppPitchMaxDeg => _th[Threshold.AppPitchMaxDeg];

    /// <summary>Check keys recorded as violated.</summary>
    public IReadOnlyCollection<string> Violations => _violations;
    /// <summary>Checks marked not applicable, filled when the run is finalized.</summary>
    public IReadOnlyCollection<string> NotApplicable => _notApplicable;

    /// <summary>The last stabilized-gate judgment — null until the first one.</summary>
    public GateCall LastGateCall => _gate.Last;

    /// <summary>Structured per-frame rule trace. Null when no session reads it.</summary>
    public DiagTrace Trace { get; set; }

    /// <summary>
    /// Runway-exit tracker, assigned by the host before its first Feed: the after-landing
    /// reminder and the after-landing deadline both read it. Null keeps the touchdown clock dark.
    /// </summary>
    public RunwayExitTracker Runway { get; set; }
    /// <summary>
    /// Position-reset detector, assigned by the host before its first Feed.
    /// </summary>
    public TeleportWatch Teleport { get; set; }

    /// <summary>Arrival aerodrome elevation (MSL ft) for the gates judged above the aerodrome.
    /// Implausible values clear it instead of clamping.</summary>
    public double? ArrivalElevationFt
    {
        get => _arrivalElevationFt;
        // Only elevations from −1500 to 15000 ft are kept. A value of 20000 clears the elevation,
        // and the gates fall back to raw AGL.
        set => _arrivalElevationFt = value is >= -1500 and <= 15000
            ? value : null;
    }

    /// <summary>Gate height above the arrival aerodrome: MSL altitude minus the aerodrome
    /// elevation when known, the raw AGL otherwise. Not clamped at 0.</summary>
    private double GateHeightFt(ValdaTec.Sim.SimFrame f)
    {
        var elev = _arrivalElevationFt;
        // Worked case: MSL 1800 ft over an aerodrome at 500 ft gives 1300 ft. Without an
        // elevation, the frame's AGL is used.
        return elev is not { } e ? f.AltitudeAglFt : f.AltitudeMslFt - e;
    }

    /// <summary>
    /// Go-around reset: drops the violations, debounce clocks and gates of the approach-phase
    /// checks so the next approach judges them again.
    /// </summary>
    public void ResetApproachScoped(double t)
    {
        // Counts the dropped violations for the trace line. It also re-arms the stabilized gate,
        // so the next approach gets its own stabilization call.
        var n = 0;
        foreach (var key in ApproachScopedKeys)
        {
            if (_violations.Remove(key)) n++;
            _badSince.Remove(key);
            _gates.Remove(key);
        }
        TraceAt(t, "goaround", $"уход на второй круг: замечания захода сброшены ({n} снято)");
        _gate.Rearm();
    }

    /// <summary>
    /// Re-takeoff reset: the taxi-in checks start again from the next TaxiIn frame, and the
    /// after-landing timing re-baselines.
    /// </summary>
    private void ResetTaxiInScoped(double t)
    {
        // Clears every taxi-in clock and latch, so the taxi-in checks and the after-landing
        // deadline run again for the next landing.
        _taxiInSince = null;
        _fastSince.Remove("taxiin_speed");
        _badSince.Remove("taxiin_lights"); // re-arm from the next TaxiIn frame
        _armWindow.Remove("taxiin_lights");
        _taxiInLightsSeenOk = false;
        _taxiInLightsJudged = false;
        _gates.Remove("taxiin_config");
        _gates.Remove("taxiin_spoilers");
        _afterLandingDeadlinePassed = false;
        _afterLandingGapOpen = false;
        _afterLandingTimingUnseen.Clear();
        _vacatedLogged = false;
        _afterLandingReminded = false;
        // Live statuses are reset later by ReconcileLive, which consumes this flag.
        _taxiInChecksReset = true;
        TraceAt(t, "goaround", "повторный взлёт: проверки руления на стоянку начаты заново");
    }

    public int? LandingRateFpm { get; private set; }
    public double? LandingGforce { get; private set; }

    /// <summary>Flight-maximum G seen airborne above <see cref="GForceIgnoreAgl"/> AGL.
    /// 0 until such a sample.</summary>
    public double FlightPeakG => _flightPeakG;

    /// <summary>Timeline instant of the peak sample. 0 until sampled.</summary>
    public double FlightPeakGAt => _flightPeakGT;

    /// <summary>
    /// Writes the flight-peak G figures to the trace, one line per figure at the time it was
    /// first reached.
    /// </summary>
    public void TracePeaks()
    {
        // Nothing is traced if no sample above the ignore height was ever recorded.
        if (_flightPeakG <= 0) return;
        TraceAt(_flightPeakGT, "sim",
            $"пик перегрузки за рейс: {N(_flightPeakG, "F2")}G (порог правила {N(GForceMax, "F1")}, " +
            $"кадры ниже {N(GForceIgnoreAgl, "F0")} фт AGL не в счёт)");
        // The flaps line quotes the lower of the clean and flaps limits, the same limit
        // GForceLimit applies with flaps out.
        if (_flightPeakFlapsG > 0)
            TraceAt(_flightPeakFlapsGT, "sim",
                $"пик перегрузки с закрылками: {N(_flightPeakFlapsG, "F2")}G при закрылках " +
                $"{N(_flightPeakFlapsPct, "F0")} % (порог правила {N(Math.Min(GForceMax, GForceFlapsMax), "F1")})");
    }

    /// <summary>
    /// A frame discontinuity: <paramref name="toT"/> is the first frame back after a dropped
    /// span from <paramref name="fromT"/>. Clocks must not span the gap.
    /// </summary>
    internal void NoteFrameHole(double fromT, double toT)
    {
        // Every debounce clock restarts after a hole, and a warning it raised falls back.
        _badSince.Clear();
        // Gates, violations and judgment times are kept; only running clocks restart. Warnings
        // backed by those clocks are rolled back straight into _live.
        _fastSince.Clear();
        _armWindow.Clear();
        CloseTaxiOutRun();
        foreach (var (k, s) in _beforeWarn)
        {
            if (StatusOf(k) == CheckStatus.Warning && !_softWarn.Contains(k)) _live[k] = s;
        }
        _beforeWarn.Clear();
        _cockpitCandidate.Clear();
        _cockpitSince = null;
        // An open pause or slew is forgotten, so its span is not added to _pausedSec.
        _pausedAtRaw = _slewSince = null;
        _sink.Reset();
        _lastAirborneVs = 0;
        _recentPeakG = 1;
        _peakGT = 0;
        // Clearing the previous lights keeps the first frame after the hole from counting as a
        // toggle.
        _prevLights = null;
    }

    /// <summary>
    /// Converts the raw detector time to the timeline before handling the move.
    /// </summary>
    internal void NoteTeleport(double rawT, string why) => NoteMoved(rawT - _pausedSec, why);

    /// <summary>The aircraft was moved: clocks restart and the instant limits are not judged
    /// for a short hold.</summary>
    private void NoteMoved(double t, string why)
    {
        NoteFrameHole(t, t);
        // G and stall are skipped for 3 s after a move.
        _instantLimitsFrom = t + AfterMoveHoldSeconds;
        TraceAt(t, "rule", $"перенос борта ({why}): выдержки сброшены, {N(AfterMoveHoldSeconds, "F0")} с перегрузка и сваливание не судятся");
    }

    /// <summary>
    /// A recovery gap: clocks restart, open gates close without a verdict from the missing
    /// span, and the after-landing timing is marked as not fully seen.
    /// </summary>
    internal void BreakForRecoveryGap()
    {
        // Unlike a frame hole, this also clears the judgment times and the re-takeoff,
        // takeoff-light and taxi-in start clocks.
        _badSince.Clear();
        _fastSince.Clear();
        _judgedAt.Clear();
        _armWindow.Clear();
        CloseTaxiOutRun();
        foreach (var (k, s) in _beforeWarn)
        {
            if (StatusOf(k) == CheckStatus.Warning && !_softWarn.Contains(k)) _live[k] = s;
        }
        _beforeWarn.Clear();
        _cockpitCandidate.Clear();
        _cockpitSince = null;
        _reTakeoffSince = _takeoffLightFrameAt = _pausedAtRaw = _taxiInSince = _slewSince = null;
        _sink.Reset();
        _lastAirborneVs = 0;
        _recentPeakG = 1;
        _peakGT = 0;
        _prevLights = null;
        // The next Feed re-takes the on-ground baseline from its own frame.
        _recoveryGroundBaseline = true;
        // Every gate except the after-landing ones is closed by the gap, so GateSample ignores it
        // from now on. A gate still inside its window and not yet passed also forgets its false
        // samples. A later failure therefore cannot rest on samples taken before the gap.
        foreach (var (key, g) in _gates)
        {
            if (Array.IndexOf(AfterLandingKeys, key) >= 0) continue;
            var open = IsStageWide(key)
                ? !CarrierPassed(key)
                : g.OpenedAt is { } opened && _curT - opened < GateSeconds;
            if (open && !g.SawTrue) g.SawFalse = false;
            g.ClosedByGap = true;
        }
        // The gap falls between touchdown and the deadline. The next on-ground frame will decide
        // whether the after-landing stowing timing was seen.
        if (!_afterLandingDeadlinePassed && Runway is { HasTouchdown: true })
            _afterLandingGapOpen = true;
    }

    /// <summary>
    /// Trace time is the timeline time plus paused time, matching SetStatus events.
    /// </summary>
    private void TraceAt(double t, string kind, string msg, string key = null, ValdaTec.Sim.SimFrame f = null)
        => Trace?.Add(t + _pausedSec, kind, msg, key, f);

    /// <summary>Whether a reposition (sustained slew or a detected teleport) was seen.</summary>
    public bool RepositionSeen { get; private set; }

    private void CheckSlew(ValdaTec.Sim.SimFrame f, double raw)
    {
        // Slew must last SlewSeconds of raw time to count. A teleport report counts at once.
        if (f.Slew) { _slewSince ??= raw; } else _slewSince = null;
        var sustained = _slewSince is { } s && raw - s >= SlewSeconds;
        if (!sustained && !(Teleport?.Detected ?? false)) return;
        // The reposition is recorded and traced once per evaluator.
        if (RepositionSeen) return;
        RepositionSeen = true;
        Trace?.Add(raw, "rule", (sustained ? "перенос борта: включён режим slew" : "перенос борта: " + Teleport?.Reason) +
            " — не штраф (VA-2164)", null, f);
    }

    private void NoteLvarBridge(ValdaTec.Sim.SimFrame f, double t)
    {
        // Traces a change of bridge state, but only for profiles that read at least one L:
        // variable. For other profiles the state is never recorded.
        if (_lvarBridgeTraced == _lvarBridge) return;
        if (!_profile.Features.Values.Any(src => src != null && src.Vars.Any(v => v.StartsWith("L:", StringComparison.Ordinal))))
            return; // no L:VAR feature in this profile: nothing to say
        _lvarBridgeTraced = _lvarBridge;
        TraceAt(t, "rule", _lvarBridge
            ? "мост LVAR: доказан — фичи профиля читаются из L:"
            : "мост LVAR: не доказан — L:-фичи профиля читаются стандартными SimVar", null, f);
    }

    /// <summary>Current profile id — the profile actually judging.</summary>
    public string ProfileId => _profile.Id;

    public AircraftCategory Category
    {
        get => _categoryOverride;
        set
        {
            _categoryOverride = value;
            // A new override re-resolves the thresholds and rebuilds the criterion texts.
            ApplyProfile();
        }
    }

    private AircraftCategory EffectiveCategory => _categoryOverride ?? _profile.Category;

    public bool HeavyWake
    {
        get => _heavyWake;
        set
        {
            // A heavy wake raises the below-gate speed limit from 260 to 290 kt. The texts are
            // rebuilt to quote it.
            _heavyWake = value;
            _expected = BuildExpected();
        }
    }

    private double SpeedBelowGateLimitKt => _heavyWake ? SpeedBelowGateHeavyMaxKt : SpeedBelowGateMaxKt;

    /// <summary>The model's overspeed limit, when one is known for the current aircraft title.</summary>
    public double? OverspeedLimitKt =>
        _overspeedLimit is { } limit && string.Equals(limit.Title, _profiledTitle, StringComparison.Ordinal)
            ? limit.Kt : null;

    /// <summary>Takes the model's overspeed limit the server knows for <paramref name="title"/>;
    /// null clears it. Refused (false) without a title or for a value no aircraft flies at.</summary>
    public bool SetOverspeedLimit(string title, double? kt)
    {
        // Refuses an empty title, or a value that is not finite or lies outside 50–700 kt. A null
        // value clears the limit for any title.
        if (string.IsNullOrEmpty(title) || kt is { } v && !(double.IsFinite(v) && v is >= 50 and <= 700)) return false;
        _overspeedLimit = kt is { } limit ? (title, limit) : null;
        _expected = BuildExpected();
        return true;
    }

    private void ApplyProfile()
    {
        _th = AircraftProfiles.ResolveThresholds(_profile, EffectiveCategory);
        _expected = BuildExpected();
    }

    /// <summary>
    /// The key is only added to the set. ReconcileLive or finalize turns it into a status.
    /// </summary>
    public void ForceViolation(string key) => _violations.Add(key);

    private void JudgeFlapsForgotten(ValdaTec.Sim.SimFrame f, double t)
    {
        // Asked only above the flaps-up height, where flaps must be under 5 % within 30 s. Below
        // that height the check is not asked, and DropUnaskedTimers drops its clock.
        if (f.AltitudeAglFt > FlapsUpAgl)
            State("flaps_up", f.FlapsPercent < StowedPct, t, FlapsForgottenSeconds,
                $"закрылки {N(f.FlapsPercent, "F0")} % на {N(f.AltitudeAglFt, "F0")} фт AGL");
    }

    private void JudgeSpeedBelowGate(string key, ValdaTec.Sim.SimFrame f, double t)
    {
        // OK at or above 10000 ft, read at the more favourable altimeter setting, or at or below
        // the speed limit. Worked case: 270 kt at 9900 ft baro, re-read at 10050 ft, passes.
        // Debounce is 3 s.
        var ok = GateAltitudeFt(f, preferHigher: true) >= SpeedGateMsl || f.IasKt <= SpeedBelowGateLimitKt;
        State(key, ok, t, 3, N(f.IasKt, "F0") + " уз на " + N(f.AltitudeBaroFt, "F0") + " фт");
    }

    /// <summary>Tracks the altimeter setting in use; a change made in flight keeps the previous
    /// setting valid for a while.</summary>
    private void NoteAltimeterSetting(ValdaTec.Sim.SimFrame f, double t)
    {
        // Frames with no setting or a non-finite one leave all setting state unchanged.
        if (f.AltimeterSettingInHg is not { } setting || !double.IsFinite(setting)) return;
        // A reading more than 0.005 inHg from the candidate becomes the new candidate and restarts
        // its clock.
        if (_settingCandidate is not { } candidate || Math.Abs(setting - candidate) > SettingSameInHg)
        {
            _settingCandidate = setting;
            _settingCandidateSince = t;
        }
        var airborne = AirborneGate.LooksAirborne(f);
        // The first reading is adopted at once. On the ground a differing candidate is adopted at
        // once. Airborne, a candidate different from the held setting is adopted only after 10 s,
        // and the old setting stays valid until 180 s after the candidate appeared.
        if (_settingHeld is not { } held
            || !airborne && _settingCandidate is { } c && Math.Abs(c - held) > SettingSameInHg)
            _settingHeld = setting;
        else if (t - _settingCandidateSince >= SettingHoldSeconds && _settingCandidate is { } next
            && Math.Abs(next - _settingHeld.Value) > SettingSameInHg)
        {
            _settingPrevHeld = _settingHeld;
            _settingPrevUntil = _settingCandidateSince + PrevSettingValidSeconds;
            _settingHeld = next;
        }
        // On the ground no previous setting stays valid.
        if (!airborne) _settingPrevHeld = null;
    }

    internal static double ShiftToSetting(double indicatedFt, double fromInHg, double toInHg) =>
        indicatedFt + 145442.16 * (Math.Pow(toInHg / StdInHg, 0.190263) - Math.Pow(fromInHg / StdInHg, 0.190263));

    /// <summary>Altitude for the altitude gates: the barometric altitude, or the indicated
    /// altitude re-read at the held settings when that favours the pilot.</summary>
    private double GateAltitudeFt(ValdaTec.Sim.SimFrame f, bool preferHigher)
    {
        // With no indicated altitude or no setting, the barometric altitude is used as it is.
        var best = f.AltitudeBaroFt;
        if (f.AltitudeIndicatedFt is not { } indicated || f.AltimeterSettingInHg is not { } setting) return best;
        // The replaced setting counts only until its validity ends.
        var prev = _curT <= _settingPrevUntil ? _settingPrevHeld : null;
        foreach (var held in new[] { _settingHeld, prev })
        {
            if (held is not { } other || Math.Abs(other - setting) <= SettingSameInHg) continue;
            var shifted = ShiftToSetting(indicated, setting, other);
            // The speed gate takes the highest reading, since a higher altitude frees the pilot.
            // The landing-light gate takes the lowest, since it judges only above its threshold.
            best = preferHigher ? Math.Max(best, shifted) : Math.Min(best, shifted);
        }
        return best;
    }

    private void MarkNa(string key, NaReason why)
    {
        // The first reason given for a key wins. Later marks for the same key are ignored.
        if (_notApplicable.Add(key)) _naWhy[key] = why;
    }

    public void FinalizeNotApplicable()
    {
        // Verdicts first, then statuses. The order matters because ReconcileFinal reads the
        // violation and NA sets that FinalizeVerdicts fills.
        FinalizeVerdicts();
        ReconcileFinal();
    }

    /// <summary>Settles the verdicts that can only be taken at flight end. Runs once.</summary>
    internal void FinalizeVerdicts()
    {
        if (_finalized) return;
        _finalized = true;
        // Runs still collected when the flight ends are judged as if the departure runway were
        // unknown.
        ResolveTaxiOutSpeed(_curT, "рейс закончен без отрыва");
        // For each rule, the first feature that fails decides the reason. A feature the profile
        // cannot read gives ProfileOff. A signal-governed feature that never read nonzero gives
        // ChannelSilent. A missing beacon source does not block taxi_lights.
        foreach (var (key, features) in RuleFeatures)
            foreach (var ft in features)
            {
                var src = AircraftProfiles.Resolve(_profile, ft, _lvarBridge);
                if (src == null && key == "taxi_lights" && ft == Feature.BeaconLight) continue;
                if (src == null) { MarkNa(key, NaReason.ProfileOff); break; }
                if (SignalGoverned(ft, src) && !_featureSignal.Contains(ft)) { MarkNa(key, NaReason.ChannelSilent); break; }
            }
        // A flight with flaps never above 0 makes every flaps rule unmeasurable. flaps_set and
        // app_config are left alone when flaps are at the pilot's choice.
        if (_wasAirborne && !_flapsSignal)
        {
            foreach (var key in FlapsRules)
                if (!(FlapsAsDesired && key is ("flaps_set" or "app_config")))
                    MarkNa(key, NaReason.ChannelSilent);
            TraceAt(_curT, "rule", "закрылки: переменная молчала весь рейс — механизацию оценить нечем", null, _cur);
        }
        if (_wasAirborne && !_spoilersStowedSeen)
        {
            MarkNa("taxiin_spoilers", NaReason.ChannelSilent);
            TraceAt(_curT, "rule", "спойлеры: ручка ни разу не показала убранное положение за весь рейс — канал не измеряет, уборку оценить нечем", null, _cur);
        }
        // Fixed gear that never read up also lifts a gear_up violation recorded during flight.
        if (_wasAirborne && _gearFixedSeen && !_gearRetractableSeen && !_gearUpSeen)
        {
            _violations.Remove("gear_up");
            MarkNa("gear_up", NaReason.GearFixed);
            TraceAt(_curT, "rule", "шасси у этого борта не убираются (симулятор: gear retractable = 0, ручка ни разу не показала убранное положение) — проверка уборки снята как неприменимая", "gear_up", _cur);
        }
        // Gate checks with at least one true sample need nothing here. A carrier phase never
        // reached gives StageMissed. A gate that opened without any readable sample gives
        // ChannelSilent. A gate with false samples only becomes a violation.
        foreach (var (key, carrier) in GateCarriers)
        {
            if (key == "flaps_set" && FlapsAsDesired)
            {
                _violations.Remove(key);
                MarkNa(key, NaReason.FlapsAsDesired);
            }
            else if (!_phasesSeen.Contains(carrier)) MarkNa(key, NaReason.StageMissed);
            else if (!_gates.TryGetValue(key, out var g) || !g.SawTrue && !g.SawFalse) MarkNa(key, NaReason.ChannelSilent);
            else if (!g.SawTrue)
            {
                _violations.Add(key);
                var detail = Detail(key, null);
                TraceAt(_curT, "rule", detail.Length == 0
                    ? "ворота закрылись: «как надо» не видели ни разу"
                    : "ворота закрылись: «как надо» не видели ни разу, " + detail, key, _cur);
            }
        }
        // The landing light never read on while other lights toggled, and a landing-light gate
        // failed. Both landing-light gates are then withdrawn as unmeasurable instead of failed.
        if (!_landingLightOnSeen && _otherLightToggled
            && (_violations.Contains("takeoff_lights") || _violations.Contains("landing_light_on")))
        {
            foreach (var key in LandingLightOnKeys)
            {
                _violations.Remove(key);
                MarkNa(key, NaReason.LandingLightNotExposed);
            }
            TraceAt(_curT, "rule", "посадочная фара: ни переключатель, ни маска реального света ни разу не показали её включённой, при том что другие огни за рейс переключались — этот борт не отдаёт её канал, проверки сняты как неизмеримые", null, _cur);
        }
        FinalizeAfterLandingConfig();
        // taxiin_lights was never judged with a readable sample, never seen right and never
        // violated. It becomes RecordingEnded if taxi-in was reached, StageMissed if not.
        if (!_taxiInLightsJudged && !_taxiInLightsSeenOk && !_violations.Contains("taxiin_lights"))
            MarkNa("taxiin_lights", _phasesSeen.Contains(Phase.TaxiIn) ? NaReason.RecordingEnded : NaReason.StageMissed);
        // A taxi light that never showed on during taxi-out but showed on at some point in the
        // flight is a violation. One that never showed on anywhere cannot be told from a missing
        // variable.
        if (_phasesSeen.Contains(Phase.TaxiOut) && !_taxiLightSeen)
        {
            var src = AircraftProfiles.Resolve(_profile, Feature.TaxiLight, _lvarBridge);
            if (src != null && !SignalGoverned(Feature.TaxiLight, src))
            {
                if (_taxiLightEverSeen)
                {
                    _violations.Add("taxi_lights");
                    return;
                }
                if (!_violations.Contains("taxi_lights"))
                {
                    MarkNa("taxi_lights", NaReason.ChannelSilent);
                    TraceAt(_curT, "rule", "рулёжная фара: канал молчал весь рейс, включая руление после посадки — «не включал» от «переменной нет» не отличить, проверка снята как неизмеримая", "taxi_lights", _cur);
                }
            }
        }
    }

    /// <summary>
    /// Transponder, spoilers-armed and any L: source count as signal-governed. They must read
    /// nonzero at least once before their rules are judged as measured.
    /// </summary>
    private static bool SignalGoverned(Feature ft, FeatureSource src) =>
        ft is Feature.XpdrModeOn or Feature.XpdrCode or Feature.SpoilersArmed
        || src.Vars.Any(v => v.StartsWith("L:", StringComparison.Ordinal));

    private void UpdateSignals(ValdaTec.Sim.SimFrame f)
    {
        // Taxi-light on is latched from every frame, including paused ones and phases other than
        // taxi-out.
        if (FeatureState(Feature.TaxiLight, f) == true) _taxiLightEverSeen = true;
        foreach (var ft in Enum.GetValues<Feature>())
        {
            if (_featureSignal.Contains(ft)) continue;
            // Sources are resolved with this frame's bridge flag. A feature stops being scanned
            // once any of its variables reads nonzero.
            var src = AircraftProfiles.Resolve(_profile, ft, f.LvarBridgeReady ?? false);
            if (src == null) continue;
            foreach (var v in src.Vars)
            {
                if (AircraftProfiles.ReadVar(v, f) is { } value && value != 0)
                {
                    _featureSignal.Add(ft);
                    break;
                }
            }
        }
    }

    private bool? FeatureState(Feature ft, ValdaTec.Sim.SimFrame f)
    {
        // Null when the profile has no source or any variable of the source is unreadable.
        // Otherwise the source's own Normalize decides on or off.
        var src = AircraftProfiles.Resolve(_profile, ft, f.LvarBridgeReady ?? false);
        if (src == null) return null;
        var values = new double[src.Vars.Length];
        for (var i = 0; i < src.Vars.Length; i++)
        {
            if (AircraftProfiles.ReadVar(src.Vars[i], f) is not { } value) return null;
            values[i] = value;
        }
        return src.Normalize(values);
    }

    private bool? LandingLightOn(ValdaTec.Sim.SimFrame f)
    {
        var sw = FeatureState(Feature.LandingLight, f);
        // The mask can only turn the light on. A switch reading off with the mask bit set gives
        // true. An unreadable switch with the mask bit clear gives null.
        if (sw == true) return true;
        if ((f.LightMask & LightMaskLanding) != 0) return true;
        return sw;
    }

    /// <summary>
    /// Beacon is judged in taxi_lights only when the profile can resolve a beacon source under the
    /// current bridge state.
    /// </summary>
    private bool BeaconJudged => AircraftProfiles.Resolve(_profile, Feature.BeaconLight, _lvarBridge) != null;

    private bool? LitBySwitchOrMask(Feature ft, int maskBit, ValdaTec.Sim.SimFrame f)
    {
        // Same rule as the landing light: switch on or mask bit set gives true; otherwise the
        // switch reading stands, null included.
        var sw = FeatureState(ft, f);
        if (sw == true) return true;
        if ((f.LightMask & maskBit) != 0) return true;
        return sw;
    }

    /// <summary>The "allowed" criterion text for each check, quoting the limits in force.</summary>
    private Dictionary<string, string> BuildExpected()
    {
        // Keys follow CheckKeys except crash. Detail then has no allowed text to quote for crash.
        var expected = new Dictionary<string, string>
        {
            ["pitch_max"] = $"тангаж от {N(PitchMinDeg, "F0")}° до {N(PitchMaxDeg, "F0")}°",
            ["bank_max"] = "крен <= " + N(BankMaxDeg, "F0") + "°",
            ["gforce_max"] = $"перегрузка <= {N(GForceMax, "F1")}G, с закрылками <= {N(Math.Min(GForceMax, GForceFlapsMax), "F1")}G, выше {N(GForceIgnoreAgl, "F0")} фт AGL",
        };
        expected["no_overspeed"] = OverspeedLimitKt is { } vmo
            ? "приборная <= " + N(vmo, "F0") + " уз (предел модели по таблице сервера, сигнал сима не судим)"
            : "сигнализация превышения скорости молчит";
        expected["no_stall"] = "сигнализация сваливания молчит";
        expected["transponder_on"] = "транспондер включён (ON или ALT) в наборе и на эшелоне";
        expected["taxi_lights"] = "НАВ и бейкон включены";
        expected["xpdr_code_set"] = "код транспондера выставлен (не 1200 и не 0000)";
        expected["taxi_speed_out"] = "путевая <= " + N(TaxiSpeedMaxKt, "F0") + " уз на рулении";
        expected["takeoff_pitch"] = "тангаж <= " + N(TakeoffPitchMaxDeg, "F0") + "°";
        expected["flaps_set"] = FlapsAsDesired ? "закрылки на взлёте по желанию — не судится" : "закрылки выпущены к началу разбега";
        expected["gear_up"] = "шасси убраны к " + N(GearUpAgl, "F0") + " фт AGL";
        expected["climb_speed_low"] = SpeedBelowGateExpected + " в наборе и на эшелоне";
        expected["takeoff_lights"] = "посадочная фара горит к отрыву";
        expected["flaps_up"] = $"закрылки убраны (< {N(StowedPct, "F0")} %) выше {N(FlapsUpAgl, "F0")} фт AGL";
        expected["landing_light_off"] = "посадочная фара выключена выше " + N(LandingLightOffMsl, "F0") + " фт";
        expected["iapp_pitch"] = $"тангаж от {N(AppPitchMinDeg, "F0")}° до {N(AppPitchMaxDeg, "F0")}°";
        expected["iapp_speed"] = SpeedBelowGateExpected + " на снижении";
        expected["app_pitch"] = $"тангаж от {N(AppPitchMinDeg, "F0")}° до {N(AppPitchMaxDeg, "F0")}°";
        expected["app_config"] = FlapsAsDesired
            ? "шасси выпущены ниже " + N(AppConfigGateFt, "F0") + " фт над аэродромом (закрылки по желанию)"
            : "закрылки и шасси выпущены ниже " + N(AppConfigGateFt, "F0") + " фт над аэродромом";
        expected["app_spoilers"] = "спойлеры взведены ниже " + N(AppConfigGateFt, "F0") + " фт над аэродромом";
        expected["landing_light_on"] = "посадочная фара горит к " + N(LandingLightGateAgl, "F0") + " фт над аэродромом";
        expected["taxiin_speed"] = "путевая <= " + N(TaxiSpeedMaxKt, "F0") + " уз на рулении";
        expected["taxiin_lights"] = "посадочная фара погашена, НАВ горит";
        expected["taxiin_config"] = $"закрылки убраны (< {N(StowedPct, "F0")} %) за {N(AfterLandingGraceSeconds, "F0")} с после схода с ВПП";
        expected["taxiin_spoilers"] = $"спойлеры убраны (< {N(StowedPct, "F0")} %) за {N(AfterLandingGraceSeconds, "F0")} с после схода с ВПП";
        return expected;
    }

    private string SpeedBelowGateExpected =>
        $"приборная <= {N(SpeedBelowGateLimitKt, "F0")} уз ниже {N(SpeedGateMsl, "F0")} фт по высотомеру"
        + (_heavyWake ? " (тяжёлый борт, категория следа H/J)" : "");

    private static string N(double v, string fmt = "F0") => DiagTrace.Num(v, fmt);

    private static string Deg(double v) => N(v, "F1");

    private static string Tri(bool? v, string yes = "вкл", string no = "выкл") =>
        v is null ? "нет данных" : v.Value ? yes : no;

    private string Detail(string key, string observed, string seen = "наблюдалось")
    {
        _expected.TryGetValue(key, out var allowed);
        // Three shapes: only the allowed text when nothing was observed, only the observation when
        // no criterion exists, otherwise both.
        if (observed == null) return allowed != null ? "допустимо " + allowed : "";
        if (allowed == null) return seen + " " + observed;
        return $"{seen} {observed}, допустимо {allowed}";
    }

    /// <summary>An instant limit: a single bad sample is a violation.</summary>
    private void Limit(string key, bool ok, string observed = null)
    {
        // The key counts as judged even on an OK frame, which lets ReconcileLive and the phase
        // promotion see it.
        NoteJudged(key, _curT);
        if (ok) return;
        // A repeat violation is not traced again.
        if (!_violations.Add(key)) return;
        var detail = Detail(key, observed);
        TraceAt(_curT, "rule", detail.Length == 0
            ? $"нарушен лимит в стадии {_curPhase}"
            : $"нарушен лимит в стадии {_curPhase}: {detail}", key, _cur);
    }

    /// <summary>Drops the debounce clocks of checks not asked this frame; a warning they raised
    /// falls back to the status held before it.</summary>
    private void DropUnaskedTimers()
    {
        // A clock whose rule did not run this frame is stale, for example after a phase change or
        // a drop below a gate height. Violated keys keep their clocks.
        List<string> stale = null;
        foreach (var key in _badSince.Keys)
            if (!_askedThisFrame.Contains(key) && !_violations.Contains(key))
                (stale ??= new List<string>()).Add(key);
        if (stale != null)
            foreach (var key in stale)
            {
                _badSince.Remove(key);
                _armWindow.Remove(key);
                // A warning backed by a stale clock returns to the status held before it. It is
                // written straight into _live.
                if (StatusOf(key) == CheckStatus.Warning && !_softWarn.Contains(key)
                    && _beforeWarn.TryGetValue(key, out var before))
                    _live[key] = before;
                _beforeWarn.Remove(key);
            }
        stale = null;
        foreach (var key in _fastSince.Keys)
            if (!_askedThisFrame.Contains(key) && !_violations.Contains(key))
                (stale ??= new List<string>()).Add(key);
        if (stale != null)
            foreach (var key in stale)
                _fastSince.Remove(key);
    }

    /// <summary>A debounced state check: a violation once the bad state has held for
    /// <paramref name="seconds"/>. A null <paramref name="ok"/> is an unreadable sample.</summary>
    private void State(string key, bool? ok, double t, double seconds = StateSeconds, string observed = null)
    {
        // The key counts as asked even for an unreadable sample, so its clock survives the frame
        // without being judged.
        _askedThisFrame.Add(key);
        if (ok is not { } good) return;
        NoteJudged(key, t);
        if (good)
        {
            // A good sample ends the clock. The correction is traced only while no violation was
            // recorded.
            if (_badSince.Remove(key) && !_violations.Contains(key))
                TraceAt(t, "rule", "состояние исправлено до истечения дебаунса", key, _cur);
            return;
        }
        if (!_badSince.TryGetValue(key, out var since))
        {
            // The first bad sample arms the clock with this call's window, which later calls
            // cannot change.
            _badSince[key] = t;
            _armWindow[key] = seconds;
            var armed = Detail(key, observed);
            TraceAt(t, "rule", armed.Length == 0
                ? $"взведено в стадии {_curPhase}, дебаунс {N(seconds, "F0")} с"
                : $"взведено в стадии {_curPhase}: {armed}; дебаунс {N(seconds, "F0")} с", key, _cur);
            return;
        }
        // Worked case: armed at t = 10 with 5 s. A bad sample at t = 14 does nothing; one at t =
        // 15.2 records the violation. A good sample at t = 13 would have disarmed the clock.
        if (t - since < seconds || !_violations.Add(key)) return;
        var detail = Detail(key, observed, "сейчас");
        TraceAt(t, "rule", detail.Length == 0
            ? "зафиксировано: держится " + N(t - since, "F0") + " с"
            : "зафиксировано: держится " + N(t - since, "F0") + " с, " + detail, key, _cur);
    }

    /// <summary>A sustained exceedance: a violation once over the limit for
    /// <paramref name="seconds"/>.</summary>
    private void SustainedOver(string key, bool overLimit, double t, double seconds, string observed = null)
    {
        // No arming trace is written. The first over-limit frame starts the clock, and any frame
        // within the limit clears it.
        _askedThisFrame.Add(key);
        NoteJudged(key, t);
        if (!overLimit)
        {
            _fastSince.Remove(key);
            return;
        }
        if (!_fastSince.TryGetValue(key, out var since))
        {
            _fastSince[key] = t;
            return;
        }
        if (t - since < seconds || !_violations.Add(key)) return;
        var detail = Detail(key, observed, "сейчас");
        TraceAt(t, "rule", detail.Length == 0
            ? $"устойчивое превышение в стадии {_curPhase}: держится {N(t - since, "F0")} с"
            : $"устойчивое превышение в стадии {_curPhase}: держится {N(t - since, "F0")} с, {detail}", key, _cur);
    }

    /// <summary>Taxi-out speed: runs over the limit are collected until the departure runway
    /// is known, since taxiing on the departure runway is not judged.</summary>
    private void TaxiOutSpeed(ValdaTec.Sim.SimFrame f, double t)
    {
        NoteJudged("taxi_speed_out", t);
        // A frame at or under the limit ends the current run.
        if (f.GroundSpeedKt <= TaxiSpeedMaxKt)
        {
            CloseTaxiOutRun();
            return;
        }
        // Once the runway question is settled, taxi-out speed is a plain sustained exceedance.
        if (_departureResolved)
        {
            SustainedOver("taxi_speed_out", true, t, TaxiSpeedSeconds, N(f.GroundSpeedKt, "F0") + " уз путевой");
            return;
        }
        if (_taxiOutRun == null)
        {
            _taxiOutRun = new List<(double T, double Lat, double Lon, double Gs)>();
            _taxiOutRunTraced = false;
        }
        _taxiOutRun.Add((t, f.Lat, f.Lon, f.GroundSpeedKt));
        // The trace fires once per run when it reaches 8 s, measured from the run's first sample.
        var held = t - _taxiOutRun[0].T;
        if (held < TaxiSpeedSeconds || _taxiOutRunTraced) return;
        _taxiOutRunTraced = true;
        _taxiOutAwaiting = true;
        var detail = Detail("taxi_speed_out", N(f.GroundSpeedKt, "F0") + " уз путевой", "сейчас");
        TraceAt(t, "rule", $"устойчивое превышение в стадии {_curPhase}: держится {N(held, "F0")} с, {detail}; "
            + "на полосе вылета не судится — вердикт при отрыве", "taxi_speed_out", _cur);
    }

    private void CloseTaxiOutRun()
    {
        var run = _taxiOutRun;
        // Runs shorter than 8 s are dropped, because they can never hold long enough off the
        // runway.
        if (run is { Count: > 0 } && run[^1].T - run[0].T >= TaxiSpeedSeconds)
            _taxiOutRuns.Add(run);
        _taxiOutRun = null;
    }

    private void NoteDeparture(Phase phase, ValdaTec.Sim.SimFrame f, double t)
    {
        // Any frame outside TaxiOut ends the current run.
        if (phase != Phase.TaxiOut) CloseTaxiOutRun();
        if (_departureResolved) return;
        if (phase == Phase.TaxiOut)
        {
            // Back in TaxiOut, for example after an aborted roll, the learned roll is discarded.
            DepartureRunway.ForgetRoll();
            return;
        }
        if (phase == Phase.Takeoff)
        {
            DepartureRunway.NoteRoll(f);
            return;
        }
        // Only the first airborne frame in a non-default phase resolves the departure.
        if (phase == default || f.OnGround) return;
        CloseTaxiOutRun();
        if (DepartureRunway.Liftoff(f))
            TraceAt(t, "runway", "полоса вылета: " + DepartureRunway.Note, null, f);
        else if (_taxiOutRuns.Count > 0)
            TraceAt(t, "runway", "полосы вылета не знаю (" + DepartureRunway.Note + "), превышение на рулении судится целиком", null, f);
        ResolveTaxiOutSpeed(t, "отрыв");
    }

    /// <summary>Judges the collected taxi-out runs once: only time over the limit outside the
    /// departure runway counts.</summary>
    private void ResolveTaxiOutSpeed(double t, string @when)
    {
        // Runs once. Liftoff and finalize both reach it.
        if (_departureResolved) return;
        _departureResolved = true;
        _taxiOutAwaiting = false;
        CloseTaxiOutRun();
        if (_taxiOutRuns.Count == 0) return;
        var known = DepartureRunway.Known;
        double worstHeld = 0, worstPeak = 0, onRunway = 0;
        foreach (var run in _taxiOutRuns)
        {
            double? offSince = null;
            double? prevT = null;
            double peak = 0;
            foreach (var (ts, lat, lon, gs) in run)
            {
                // An unknown runway contains nothing, so every sample counts as off the runway.
                var inside = known && DepartureRunway.Contains(lat, lon);
                if (inside && prevT is { } p) onRunway += ts - p;
                prevT = ts;
                // Entering the runway restarts the off-runway stretch and its peak speed.
                if (inside)
                {
                    offSince = null;
                    peak = 0;
                }
                else
                {
                    offSince ??= ts;
                    peak = Math.Max(peak, gs);
                    // Worked case: a run with samples from 0 to 12 s, all off the runway, holds 12
                    // s and is a violation. If the runway starts at 5 s, it holds only 5 s with 7
                    // s on the runway, and the excess is cleared.
                    var held = ts - offSince.Value;
                    if (held >= TaxiSpeedSeconds && held > worstHeld)
                    {
                        worstHeld = held;
                        worstPeak = peak;
                    }
                }
            }
        }
        _taxiOutRuns.Clear();
        if (worstHeld >= TaxiSpeedSeconds)
        {
            if (!_violations.Add("taxi_speed_out")) return;
            var detail = Detail("taxi_speed_out", "до " + N(worstPeak, "F0") + " уз путевой");
            TraceAt(t, "rule", $"вердикт ({@when}): вне полосы вылета превышение держалось {N(worstHeld, "F0")} с, {detail}", "taxi_speed_out", _cur);
            return;
        }
        TraceAt(t, "rule", $"вердикт ({@when}): превышение было на полосе вылета ({N(onRunway, "F0")} с) — руление по ВПП не судится, снято", "taxi_speed_out", _cur);
    }

    private static bool IsStageWide(string key) => Array.IndexOf(StageWideGates, key) >= 0;

    /// <summary>Whether the aircraft has already passed the phase that carries this gate.</summary>
    private bool CarrierPassed(string key)
    {
        foreach (var (gate, carrier) in GateCarriers)
            if (gate == key) return _phasesSeen.Any(p => p > carrier);
        return false;
    }

    /// <summary>One sample for a gate: it opens on the first sample and records whether the
    /// condition was seen met or unmet inside its window.</summary>
    private void GateSample(string key, bool? ok, double t, double window = GateSeconds)
    {
        // A gate is created on its first sample. A gate closed by a recovery gap ignores every
        // later sample.
        if (!_gates.TryGetValue(key, out var g)) _gates[key] = g = new Gate();
        if (g.ClosedByGap) return;
        // The window runs from the first sample. Worked case: opened at t = 300 with 20 s, samples
        // after t = 320 are ignored.
        g.OpenedAt ??= t;
        if (t - g.OpenedAt.Value > window) return;
        // A null sample opens the gate but records nothing.
        if (ok is not { } sample) return;
        if (sample) g.SawTrue = true;
        else g.SawFalse = true;
    }

    private static bool? All(params bool?[] xs)
    {
        var all = true;
        foreach (var x in xs)
        {
            // Any unreadable input makes the result null. For example, (true, null) gives null and
            // (true, false) gives false.
            if (x is not { } v) return null;
            all &= v;
        }
        return all;
    }

    /// <summary>Judges one simulator frame in the given flight phase. <paramref name="tSec"/>
    /// is the frame time; the wall clock is used when it is null.</summary>
    public void Feed(Phase phase, ValdaTec.Sim.SimFrame f, double? tSec = null)
    {
        // Takes the on-ground baseline right after a recovery gap, so the first frame is not read
        // as a touchdown.
        if (_recoveryGroundBaseline)
        {
            _prevOnGround = f.OnGround;
            _recoveryGroundBaseline = false;
        }
        // A new title or ICAO type re-matches the profile and re-resolves the thresholds.
        if (!string.Equals(f.AircraftTitle, _profiledTitle, StringComparison.Ordinal)
            || !string.Equals(f.AircraftIcaoType, _profiledIcao, StringComparison.Ordinal))
        {
            _profiledTitle = f.AircraftTitle;
            _profiledIcao = f.AircraftIcaoType;
            _profile = AircraftProfiles.Match(f.AircraftTitle, f.AircraftIcaoType);
            ApplyProfile();
        }
        _lvarBridge = f.LvarBridgeReady ?? false;
        UpdateSignals(f);
        // These seen-flags are updated from every frame, paused and slewed ones included.
        if (LandingLightOn(f) == true) _landingLightOnSeen = true;
        var lights = (f.NavLight, f.BeaconLight, f.TaxiLight, f.StrobeLight);
        if (_prevLights is { } prev && prev != lights) _otherLightToggled = true;
        _prevLights = lights;
        if (f.FlapsPercent > 0) _flapsSignal = true;
        if (f.SpoilersPercent < StowedPct) _spoilersStowedSeen = true;
        if (f.GearRetractable is { } retractable)
        {
            if (retractable) _gearRetractableSeen = true;
            else _gearFixedSeen = true;
        }
        if (!f.GearDown) _gearUpSeen = true;
        // A ground frame clears the gear latch, so the next climb-out asks gear_up again.
        if (!f.OnGround) _wasAirborne = true;
        else _gearUpAfterLiftoff = false;

        var raw = tSec ?? (DateTime.UtcNow - _t0).TotalSeconds;
        CheckSlew(f, raw);
        // Paused or slewed frames mark the pause start and redraw the live view, but judge
        // nothing.
        if (f.Paused || f.Slew)
        {
            _pausedAtRaw ??= raw;
            if (f.Slew) _slewFramesSeen = true;
            LiveTick?.Invoke();
            return;
        }
        if (_pausedAtRaw is { } pausedAt)
        {
            // Worked case: paused from raw 100 to raw 160 adds 60 s, so a frame at raw 161 is at t
            // = 101.
            _pausedSec += Math.Max(0, raw - pausedAt);
            _pausedAtRaw = null;
        }
        var t = raw - _pausedSec;
        _cur = f;
        _curT = t;
        // Cleared before any rule runs. DropUnaskedTimers then sees only this frame's rules.
        _askedThisFrame.Clear();
        if (_slewFramesSeen)
        {
            _slewFramesSeen = false;
            NoteMoved(t, "выход из slew");
        }
        NoteLvarBridge(f, t);
        NoteAltimeterSetting(f, t);
        // Entering GoAround resets the approach checks. Coming from Rollout or TaxiIn, it also
        // resets taxi-in once.
        if (phase == Phase.GoAround && _curPhase != Phase.GoAround)
        {
            ResetApproachScoped(t);
            if (_curPhase is Phase.Rollout or Phase.TaxiIn && !_reTakeoffDone)
            {
                _reTakeoffDone = true;
                ResetTaxiInScoped(t);
            }
        }
        _curPhase = phase;
        // Sink samples are kept only below 400 ft AGL.
        if (f.AltitudeAglFt < 400) _sink.Push(t, f.AltitudeAglFt);
        else _sink.Reset();
        if (!f.OnGround) _lastAirborneVs = f.VerticalSpeedFpm;
        // The recent peak falls back to 1 G once 1.5 s pass since it was last raised.
        if (t - _peakGT > 1.5)
        {
            _recentPeakG = 1;
            _peakGT = t;
        }
        if (f.GForce > _recentPeakG)
        {
            _recentPeakG = f.GForce;
            _peakGT = t;
        }
        // Flight peaks count only above the G ignore height. The flaps peak also needs flaps at or
        // above 5 %.
        if (f.AltitudeAglFt > GForceIgnoreAgl && f.GForce > _flightPeakG)
        {
            _flightPeakG = f.GForce;
            _flightPeakGT = t;
        }
        if (f.AltitudeAglFt > GForceIgnoreAgl && f.FlapsPercent >= StowedPct && f.GForce > _flightPeakFlapsG)
        {
            _flightPeakFlapsG = f.GForce;
            _flightPeakFlapsGT = t;
            _flightPeakFlapsPct = f.FlapsPercent;
        }
        if (!f.OnGround && AirborneGate.LooksAirborne(f)) _flewSinceGround = true;
        // A ground contact before any real flight is not a touchdown
        var groundHop = !_flewSinceGround && phase <= Phase.Takeoff;
        if (f.OnGround && !_prevOnGround && groundHop)
            TraceAt(t, "touchdown", "переход «в воздухе → на земле» до вылета без полёта — не касание", null, f);
        // A real air-to-ground transition records the landing figures and starts the runway
        // tracker's touchdown.
        if (f.OnGround && !_prevOnGround && !groundHop)
        {
            var (fpm, g) = CaptureTouchdown(f);
            Runway?.Touchdown(t, f.Lat, f.Lon);
            TraceAt(t, "touchdown", $"касание по кадру: {fpm} fpm, {N(g, "F2")}G " +
                $"(худшее за рейс {LandingRateFpm} fpm, {N(LandingGforce ?? 0, "F2")}G)", null, f);
        }
        else if (!f.OnGround && _prevOnGround)
            Runway?.Reset();
        _prevOnGround = f.OnGround;
        if (f.OnGround) _flewSinceGround = false;
        // Airborne in Rollout or TaxiIn for 3 s counts as a re-takeoff and resets taxi-in once,
        // until the next ground frame.
        if (f.OnGround)
        {
            _reTakeoffSince = null;
            _reTakeoffDone = false;
        }
        else if (phase is Phase.Rollout or Phase.TaxiIn && AirborneGate.LooksAirborne(f))
        {
            _reTakeoffSince ??= t;
            if (!_reTakeoffDone && t - _reTakeoffSince.Value >= ReTakeoffHoldSeconds)
            {
                _reTakeoffDone = true;
                ResetTaxiInScoped(t);
            }
        }
        else _reTakeoffSince = null;
        Runway?.Feed(t, f);
        if (Runway is { Vacated: true, VacatedAt: { } vacatedAt } && !_vacatedLogged)
        {
            _vacatedLogged = true;
            TraceAt(vacatedAt, "runway", "сошёл с ВПП: " + Runway.VacatedReason, null, f);
        }

        // Attitude, G, overspeed and stall are judged only when airborne. The G limit and stall
        // also wait out the post-move hold.
        if (!f.OnGround)
        {
            State("pitch_max", f.PitchDeg >= PitchMinDeg && f.PitchDeg <= PitchMaxDeg, t, AttitudeSeconds, Deg(f.PitchDeg) + "°");
            State("bank_max", f.BankDeg <= BankMaxDeg, t, AttitudeSeconds, Deg(f.BankDeg) + "°");
            if (f.AltitudeAglFt > GForceIgnoreAgl && t >= _instantLimitsFrom)
                Limit("gforce_max", f.GForce <= GForceLimitNow(f), f.FlapsPercent >= StowedPct
                    ? $"{N(f.GForce, "F2")}G на {N(f.AltitudeAglFt, "F0")} фт AGL, закрылки {N(f.FlapsPercent, "F0")} %"
                    : N(f.GForce, "F2") + "G на " + N(f.AltitudeAglFt, "F0") + " фт AGL");
            // IAS is rounded before the comparison. For example, 350.4 kt against a 350 kt limit
            // passes.
            if (OverspeedLimitKt is { } vmo)
                State("no_overspeed", Math.Round(f.IasKt) <= vmo, t, OverspeedSeconds,
                    $"приборная {N(f.IasKt, "F0")} уз выше предела модели {N(vmo, "F0")} уз, {N(f.AltitudeBaroFt, "F0")} фт");
            else
                State("no_overspeed", !f.Overspeed, t, OverspeedSeconds,
                    $"сигнализация поднята на {N(f.IasKt, "F0")} уз, {N(f.AltitudeBaroFt, "F0")} фт");
            if (t >= _instantLimitsFrom)
                Limit("no_stall", !f.Stall, $"сигнализация поднята на {N(f.IasKt, "F0")} уз, {N(f.AltitudeAglFt, "F0")} фт AGL");
        }
        if (phase is Phase.InitialClimb or Phase.Climb or Phase.Cruise)
            State("transponder_on", FeatureState(Feature.XpdrModeOn, f), t, StateSeconds);
        // Runs before this phase is recorded as seen, and before the phase rules.
        NoteDeparture(phase, f, t);
        _phasesSeen.Add(phase);
        // A takeoff-light latch older than 10 s without a Takeoff frame no longer counts.
        if (_takeoffLightFrameAt is { } lastTakeoffFrame && t - lastTakeoffFrame > TakeoffLightSampleGapSeconds)
            _takeoffLightAtLiftoff = false;
        if (phase == Phase.Takeoff)
        {
            if (!AirborneGate.LooksAirborne(f)) _takeoffLightAtLiftoff = false;
            else if (LandingLightOn(f) == true) _takeoffLightAtLiftoff = true;
            _takeoffLightFrameAt = t;
        }
        if (phase != Phase.TaxiIn) _taxiInSince = null;
        // The stabilized gate gets a height only when the arrival elevation is known. It gets a
        // spoilers reading only once that channel has read nonzero.
        var call = _gate.Feed(t, phase, _arrivalElevationFt.HasValue ? GateHeightFt(f) : null, f,
            _featureSignal.Contains(Feature.SpoilersArmed) ? FeatureState(Feature.SpoilersArmed, f) : null);
        if (call is not null)
            TraceAt(t, "stablegate", $"ворота стабилизации {call.GateFt} фт: "
                + (call.Stabilized ? "стабилизирован" : "не стабилизирован — " + string.Join(", ", call.Misses)));

        switch (phase)
        {
            case Phase.TaxiOut:
            {
                var nav = LitBySwitchOrMask(Feature.NavLight, LightMaskNav, f);
                var beacon = BeaconJudged ? LitBySwitchOrMask(Feature.BeaconLight, LightMaskBeacon, f) : null;
                // Without a beacon source only the nav light is judged.
                State("taxi_lights", BeaconJudged ? All(nav, beacon) : nav, t, StateSeconds,
                    BeaconJudged ? "нав " + Tri(nav) + ", бейкон " + Tri(beacon) : "нав " + Tri(nav) + ", бейкона у борта нет");
                if (FeatureState(Feature.TaxiLight, f) == true) _taxiLightSeen = true;
                State("xpdr_code_set", FeatureState(Feature.XpdrCode, f), t, StateSeconds);
                TaxiOutSpeed(f, t);
                break;
            }
            case Phase.Takeoff:
                // Stage-wide gate with no time window: one frame with flaps out during Takeoff
                // passes.
                if (!FlapsAsDesired) GateSample("flaps_set", f.FlapsPercent > 0, t, NoWindow);
                Limit("takeoff_pitch", f.PitchDeg <= TakeoffPitchMaxDeg, Deg(f.PitchDeg) + "°");
                break;
            case Phase.InitialClimb:
                // A light latched on at liftoff counts as a true sample. Otherwise the current
                // landing light is sampled.
                GateSample("takeoff_lights", _takeoffLightAtLiftoff ? true : LandingLightOn(f), t, GateSeconds);
                // Asked once above the gear-up height or once the gear reads up. After the gear is
                // seen up, it is not asked until the aircraft touches the ground again.
                if (!_gearUpAfterLiftoff && (f.AltitudeAglFt > GearUpAgl || !f.GearDown))
                    State("gear_up", !f.GearDown, t, StateSeconds, "выпущены на " + N(f.AltitudeAglFt, "F0") + " фт AGL");
                if (!f.GearDown) _gearUpAfterLiftoff = true;
                JudgeSpeedBelowGate("climb_speed_low", f, t);
                break;
            case Phase.Climb:
                JudgeFlapsForgotten(f, t);
                JudgeSpeedBelowGate("climb_speed_low", f, t);
                if (GateAltitudeFt(f, preferHigher: false) > LandingLightOffMsl)
                {
                    var landing = FeatureState(Feature.LandingLight, f);
                    State("landing_light_off", !landing, t, LandingLightOffSeconds, "горит на " + N(f.AltitudeBaroFt, "F0") + " фт");
                }
                break;
            case Phase.Cruise:
                JudgeFlapsForgotten(f, t);
                JudgeSpeedBelowGate("climb_speed_low", f, t);
                break;
            case Phase.InitialApproach:
                State("iapp_pitch", f.PitchDeg >= AppPitchMinDeg && f.PitchDeg <= AppPitchMaxDeg, t, AttitudeSeconds, Deg(f.PitchDeg) + "°");
                JudgeSpeedBelowGate("iapp_speed", f, t);
                break;
            case Phase.GoAround:
                Limit("takeoff_pitch", f.PitchDeg <= TakeoffPitchMaxDeg, Deg(f.PitchDeg) + "°");
                break;
            case Phase.Approach:
            {
                State("app_pitch", f.PitchDeg >= AppPitchMinDeg && f.PitchDeg <= AppPitchMaxDeg, t, AttitudeSeconds, Deg(f.PitchDeg) + "°");
                JudgeSpeedBelowGate("iapp_speed", f, t);
                // The landing-light gate opens on the first approach frame below its gate height.
                if (GateHeightFt(f) < LandingLightGateAgl)
                    GateSample("landing_light_on", LandingLightOn(f), t, GateSeconds);
                var height = GateHeightFt(f);
                if (height < AppConfigGateFt)
                {
                    State("app_config", (FlapsAsDesired || f.FlapsPercent > 0) && f.GearDown, t, StateSeconds,
                        "закрылки " + N(f.FlapsPercent, "F0") + " %, шасси " + (f.GearDown ? "выпущены" : "убраны")
                        + ", на " + N(height, "F0") + " фт над аэродромом");
                    var armed = FeatureState(Feature.SpoilersArmed, f);
                    State("app_spoilers", armed, t, StateSeconds,
                        $"спойлеры {Tri(armed, "взведены", "не взведены")}, на {N(height, "F0")} фт над аэродромом");
                }
                break;
            }
            case Phase.TaxiIn:
            {
                // Airborne frames in TaxiIn mark the taxi-in clocks as asked, so they are not
                // dropped.
                if (!f.OnGround)
                {
                    _askedThisFrame.Add("taxiin_speed");
                    _askedThisFrame.Add("taxiin_lights");
                    break;
                }
                _taxiInSince ??= t;
                // The clock starts at the vacate time, or at the first TaxiIn frame when no
                // touchdown was tracked. A touchdown without a vacate uses NoWindow, which keeps
                // speed and lights unjudged.
                var from = Runway is { Vacated: true, VacatedAt: { } vacated } ? vacated
                    : Runway is { HasTouchdown: true } ? NoWindow : _taxiInSince.Value;
                var sinceStart = t - from;
                if (sinceStart > TaxiInGraceSeconds)
                {
                    SustainedOver("taxiin_speed", f.GroundSpeedKt > TaxiSpeedMaxKt, t, TaxiSpeedSeconds,
                        N(f.GroundSpeedKt, "F0") + " уз путевой");
                    var landing = FeatureState(Feature.LandingLight, f);
                    var nav = LitBySwitchOrMask(Feature.NavLight, LightMaskNav, f);
                    bool? ok = landing.HasValue && nav.HasValue ? !landing.Value && nav.Value : null;
                    if (ok == true) _taxiInLightsSeenOk = true;
                    if (sinceStart > AfterLandingGraceSeconds)
                    {
                        State("taxiin_lights", ok, t, StateSeconds, "посадочная " + Tri(landing) + ", нав " + Tri(nav));
                        if (ok.HasValue) _taxiInLightsJudged = true;
                    }
                }
                break;
            }
        }
        // Order matters: samples first, then dropping the unasked clocks, then reconciling
        // statuses from what remains.
        SampleAfterLandingConfig(phase, f, t);
        DropUnaskedTimers();
        ReconcileLive(phase, f, t);
    }

    /// <summary>Samples flaps and spoilers retraction after landing until the after-landing
    /// deadline passes.</summary>
    private void SampleAfterLandingConfig(Phase phase, ValdaTec.Sim.SimFrame f, double t)
    {
        // Only ground frames take part. The gap flag is consumed on the first ground frame after
        // it.
        if (!f.OnGround) return;
        var start = AfterLandingStartedAt(phase);
        var gapOpen = _afterLandingGapOpen;
        _afterLandingGapOpen = false;
        // Past the deadline no more samples are taken. Keys already stowed when a gap hid the
        // timing are kept out of a failure.
        if (start is { } s && t - s > AfterLandingGraceSeconds)
        {
            if (gapOpen && !_afterLandingDeadlinePassed)
            {
                if (f.FlapsPercent < StowedPct) _afterLandingTimingUnseen.Add("taxiin_config");
                if (f.SpoilersPercent < StowedPct) _afterLandingTimingUnseen.Add("taxiin_spoilers");
            }
            _afterLandingDeadlinePassed = true;
            return;
        }
        // With no after-landing start, sampling still runs after a tracked touchdown while the
        // aircraft is on the runway.
        if (start is null && Runway is not { HasTouchdown: true }) return;
        GateSample("taxiin_config", f.FlapsPercent < StowedPct, t, NoWindow);
        GateSample("taxiin_spoilers", f.SpoilersPercent < StowedPct, t, NoWindow);
    }

    /// <summary>Start of the after-landing clock: the runway vacate time, or the first TaxiIn
    /// frame when no touchdown was tracked.</summary>
    private double? AfterLandingStartedAt(Phase phase)
    {
        // Null after a touchdown not followed by a vacate, so no countdown runs on the runway.
        if (Runway is { Vacated: true, VacatedAt: { } vacated }) return vacated;
        if (Runway is { HasTouchdown: true }) return null;
        return phase == Phase.TaxiIn ? _taxiInSince : null;
    }

    private void FinalizeAfterLandingConfig()
    {
        // A key fails only if it was sampled, the deadline passed and the timing was seen.
        // Otherwise it ends RecordingEnded.
        foreach (var key in AfterLandingKeys)
        {
            if (_notApplicable.Contains(key)) continue;
            _gates.TryGetValue(key, out var g);
            if (g is { SawTrue: true }) continue;
            if (g == null || !_afterLandingDeadlinePassed || _afterLandingTimingUnseen.Contains(key))
                MarkNa(key, NaReason.RecordingEnded);
            else
            {
                _violations.Add(key);
                var detail = Detail(key, null);
                TraceAt(_curT, "rule", detail.Length == 0
                    ? "срок вышел, а убранными не видели ни разу за всё время после касания"
                    : "срок вышел, а убранными не видели ни разу за всё время после касания, " + detail, key, _cur);
            }
        }
    }

    /// <summary>Touchdown rate and G of this landing; keeps the worst of the flight.</summary>
    private (int Fpm, double G) CaptureTouchdown(ValdaTec.Sim.SimFrame f)
    {
        // Uses the sim-reported rate when it is at least 1 fpm. Otherwise it uses the last
        // airborne vertical speed, then the sink estimate, then the frame's own vertical speed.
        // Worked case: reported 0 and last airborne −420 fpm give 420.
        var reported = Math.Abs(f.TouchdownFpm);
        var sampled = Math.Abs(_lastAirborneVs == 0 ? _sink.VsFpm(0.8, 3) ?? f.VerticalSpeedFpm : _lastAirborneVs);
        var fpm = reported >= 1 ? (int)Math.Round(reported) : (int)Math.Round(sampled);
        if (fpm == 0) fpm = (int)Math.Round(Math.Abs(f.VerticalSpeedFpm));
        // G is the higher of the recent peak and the frame. The flight keeps the worst rate and
        // the worst G, each on its own.
        var g = Math.Max(_recentPeakG, f.GForce);
        if (LandingRateFpm is null || fpm > LandingRateFpm) LandingRateFpm = fpm;
        if (LandingGforce is null || g > LandingGforce) LandingGforce = g;
        _recentPeakG = 1;
        return (fpm, g);
    }

    /// <summary>Every check key with the phase from which a check still pending counts as passed.</summary>
    private static readonly (string Key, Phase? PassedFrom)[] CheckWindows =
    {
        ("pitch_max", null),
        ("bank_max", null),
        ("gforce_max", null),
        ("no_overspeed", null),
        ("no_stall", null),
        ("crash", null),
        ("taxi_lights", Phase.Takeoff),
        ("xpdr_code_set", Phase.Takeoff),
        ("taxi_speed_out", Phase.InitialClimb),
        ("flaps_set", null),
        ("takeoff_lights", null),
        ("takeoff_pitch", Phase.InitialClimb),
        ("gear_up", Phase.Climb),
        ("transponder_on", Phase.InitialApproach),
        ("climb_speed_low", Phase.InitialApproach),
        ("flaps_up", Phase.InitialApproach),
        ("landing_light_off", Phase.Cruise),
        ("iapp_pitch", Phase.Approach),
        ("iapp_speed", Phase.Rollout),
        ("app_pitch", Phase.Rollout),
        ("landing_light_on", null),
        ("app_config", Phase.Rollout),
        ("app_spoilers", Phase.Rollout),
        ("taxiin_lights", null),
        ("taxiin_config", null),
        ("taxiin_spoilers", null),
        ("taxiin_speed", null),
    };

    /// <summary>
    /// Key order follows CheckWindows. crash has no rule in Feed, so it is settled through
    /// ForceViolation or ends Passed.
    /// </summary>
    public static IReadOnlyList<string> CheckKeys { get; } = CheckWindows.Select(c => c.Key).ToArray();

    private static readonly Dictionary<string, CheckStage> Stages = new()
    {
        ["pitch_max"] = CheckStage.General,
        ["bank_max"] = CheckStage.General,
        ["gforce_max"] = CheckStage.General,
        ["no_overspeed"] = CheckStage.General,
        ["no_stall"] = CheckStage.General,
        ["crash"] = CheckStage.General,
        ["taxi_lights"] = CheckStage.TaxiOut,
        ["xpdr_code_set"] = CheckStage.TaxiOut,
        ["taxi_speed_out"] = CheckStage.TaxiOut,
        ["flaps_set"] = CheckStage.Takeoff,
        ["takeoff_lights"] = CheckStage.Takeoff,
        ["takeoff_pitch"] = CheckStage.Takeoff,
        ["gear_up"] = CheckStage.InitialClimb,
        ["transponder_on"] = CheckStage.InitialClimb,
        ["climb_speed_low"] = CheckStage.Climb,
        ["flaps_up"] = CheckStage.Climb,
        ["landing_light_off"] = CheckStage.Climb,
        ["iapp_pitch"] = CheckStage.InitialApproach,
        ["iapp_speed"] = CheckStage.InitialApproach,
        ["app_pitch"] = CheckStage.Approach,
        ["landing_light_on"] = CheckStage.Approach,
        ["app_config"] = CheckStage.Approach,
        ["app_spoilers"] = CheckStage.Approach,
        ["taxiin_lights"] = CheckStage.TaxiIn,
        ["taxiin_config"] = CheckStage.TaxiIn,
        ["taxiin_spoilers"] = CheckStage.TaxiIn,
        ["taxiin_speed"] = CheckStage.TaxiIn,
    };

    /// <summary>
    /// Keys that get the WarnHoldSeconds delay before showing Warning.
    /// </summary>
    private static readonly HashSet<string> LightSwitchKeys = new() { "taxi_lights", "taxiin_lights" };
    private static readonly string[] NorthAmericaPrefixes = { "K", "C", "PA", "PF", "PO", "PP", "PH", "PG", "TJ", "TI" };
    /// <summary>
    /// ApproachScopedKeys are reset on a go-around. TaxiInScopedKeys return to Pending after a
    /// re-takeoff.
    /// </summary>
    private static readonly string[] ApproachScopedKeys = { "app_pitch", "app_config", "app_spoilers", "landing_light_on" };
    private static readonly string[] TaxiInScopedKeys = { "taxiin_speed", "taxiin_lights", "taxiin_config", "taxiin_spoilers" };

    /// <summary>
    /// Features each rule needs. Finalize marks the rule not applicable when the first of them is
    /// missing or silent.
    /// </summary>
    private static readonly (string Key, Feature[] Features)[] RuleFeatures =
    {
        ("transponder_on", new[] { Feature.XpdrModeOn }),
        ("xpdr_code_set", new[] { Feature.XpdrCode }),
        ("app_spoilers", new[] { Feature.SpoilersArmed }),
        ("takeoff_lights", new[] { Feature.LandingLight }),
        ("landing_light_on", new[] { Feature.LandingLight }),
        ("landing_light_off", new[] { Feature.LandingLight }),
        ("taxi_lights", new[] { Feature.NavLight, Feature.BeaconLight, Feature.TaxiLight }),
        ("taxiin_lights", new[] { Feature.LandingLight, Feature.NavLight }),
    };

    private static readonly string[] FlapsRules = { "flaps_set", "flaps_up", "app_config", "taxiin_config" };
    private static readonly string[] LandingLightOnKeys = { "takeoff_lights", "landing_light_on" };

    /// <summary>
    /// Gates judged at finalize, each with the phase that must have been reached for a missed gate
    /// to count.
    /// </summary>
    private static readonly (string Key, Phase Carrier)[] GateCarriers =
    {
        ("flaps_set", Phase.Takeoff),
        ("takeoff_lights", Phase.InitialClimb),
        ("landing_light_on", Phase.Approach),
    };

    /// <summary>
    /// After-landing keys have their own deadline machinery and are skipped by the windowed gate
    /// logic.
    /// </summary>
    private static readonly string[] AfterLandingKeys = { "taxiin_config", "taxiin_spoilers" };
    private static readonly string[] StageWideGates = { "flaps_set" };

    /// <summary>
    /// Sample record of one gate, kept in _gates. It is removed only by the scope resets.
    /// </summary>
    private sealed class Gate
    {
        /// <summary>
        /// Time of the first sample, which starts the window.
        /// </summary>
        public double? OpenedAt;
        public bool SawTrue;
        public bool SawFalse;
        /// <summary>
        /// Set by a recovery gap. The gate then takes no more samples until the scope resets remove
        /// it.
        /// </summary>
        public bool ClosedByGap;
    }
}

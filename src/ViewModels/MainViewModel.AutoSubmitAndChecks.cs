/*
 * Runs the auto-submit countdown and builds the checks screen for the main view model. A
 * dispatcher timer calls TickAutoSubmit, which turns the auto flight controller's state into a
 * snapshot, advances _autoSubmit, logs each phase change once, pushes countdown or stop state into
 * bound properties, and files the flight on the tick the countdown fires. RefreshChecks composes
 * the checks screen from one input, chosen by priority: live recording, a view kept after the sim
 * was lost, the last filed checks, monitoring, a preflight preview, or waiting. Preview state
 * lives only until recording starts, the sim is lost or ForgetChecksState runs.
 * InterceptRecoveryGap decides whether a recovery gap blocks the caller and which decision UI to
 * raise.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ValdaTec.Api;
using ValdaTec.Config;
using ValdaTec.Flight;
using ValdaTec.Sim;
using ValdaTec.Localization;
using ValdaTec.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValdaTec.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Built fresh on each call from the current option properties, so a changed delay or skip
    /// option applies from the next tick; the delay is kept as a list index and converted to
    /// seconds here.
    /// </summary>
    private AutoSubmitSettings AutoSubmitConfig() => new(OptAutoSubmit, AutoSubmitSettings.SecondsAt(AutoSubmitDelayIndex),
        OptAutoSubmitSkipMoved, OptAutoSubmitSkipDiverted, OptAutoSubmitSkipRemarks, OptAutoSubmitSkipFree);

    /// <summary>
    /// Computed property with no backing field, so RelocalizeAutoSubmit raises its change notice by
    /// hand.
    /// </summary>
    public string PreviewNoteText
        => !ShowAutoSubmitCountdown
            ? Loc.T("flight.previewNote")
            : Loc.T("home.autoSubmit.previewIn", ("count", AutoSubmitSecondsLeft));

    private void InitAutoSubmit()
    {
        // Writes the generated backing fields directly, so loading saved settings raises no
        // property-change notices.
        _optAutoSubmit = _config.AutoSubmit;
        _autoSubmitDelayIndex = AutoSubmitSettings.IndexOf(_config.AutoSubmitDelaySec);
        _optAutoSubmitSkipMoved = _config.AutoSubmitSkipMoved;
        _optAutoSubmitSkipDiverted = _config.AutoSubmitSkipDiverted;
        _optAutoSubmitSkipRemarks = _config.AutoSubmitSkipRemarks;
        _optAutoSubmitSkipFree = _config.AutoSubmitSkipFree;
        _optShowPreviewScore = _config.ShowPreviewScore;
        // The timer is not stopped here; DispatcherTimer ticks run on the UI thread, so the tick
        // may touch bound properties.
        var timer = new DispatcherTimer { Interval = AutoSubmitTick };
        timer.Tick += (_, _) => TickAutoSubmit();
        timer.Start();
    }

    private void TickAutoSubmit()
    {
        var a = _auto;
        if (a is null)
        {
            // Resets only when not already Idle, so a missing controller does not redo the reset
            // and UI refresh on every tick.
            if (_autoSubmit.Phase != AutoSubmitPhase.Idle) { _autoSubmit.Reset(); _autoSubmitShown = AutoSubmitPhase.Idle; ApplyAutoSubmit(); }
            return;
        }

        var held = a.HeldWithoutSim;
        if (held)
        {
            a.PulseWithoutSim();
        }
        var frame = a.Latest;
        // Engines count as running if the main flag or any of engines 1 to 4 is on; without a
        // frame, or while held without the sim, they count as off.
        var engines = !held && frame is not null
            && (frame.EngineRunning || frame.EngineAt(1) || frame.EngineAt(2) || frame.EngineAt(3) || frame.EngineAt(4));
        // Held without the sim, the snapshot reports the shutdown as seen, engines as off and
        // ground speed as zero, so the countdown can still run after the simulator is gone.
        var snap = new AutoSubmitSnapshot(
            AwaitingSubmit: a.State == AutoState.AwaitingSubmit,
            EnginesShutDown: held || a.EnginesShutDownAnnounced,
            EngineRunning: engines,
            GroundSpeedKt: held ? 0 : frame?.GroundSpeedKt ?? 0,
            Diverted: a.DivertedArrival,
            Free: a.IsFree,
            Remarks: Math.Max(a.Recorder?.ViolationsCount ?? 0, a.Preview?.ViolationsCount ?? 0));
        // Tick returns true only on the tick when the countdown completes, and that is the only
        // path here that files the flight.
        var fired = _autoSubmit.Tick(DateTime.UtcNow, snap, AutoSubmitConfig());
        AnnounceAutoSubmit(a);
        ApplyAutoSubmit();
        if (!fired) return;
        // The decision note records the configured delay, not the time actually waited.
        a.NoteDecision($"autosubmit: filed after {AutoSubmitSettings.SecondsAt(AutoSubmitDelayIndex)} s countdown");
        LogLine(Loc.T("home.autoSubmit.log.fire"));
        SubmitFlightCore(executive: false);
    }

    /// <summary>自動申請の段階が変わった時だけログへ足す。毎秒は足さない</summary>
    private void AnnounceAutoSubmit(AutoFlightController a)
    {
        // _autoSubmitShown holds the last phase that was announced; only entering Counting or
        // Stopped writes a log line and decision note.
        var phase = _autoSubmit.Phase;
        if (phase == _autoSubmitShown) return;
        _autoSubmitShown = phase;
        switch (phase)
        {
            case AutoSubmitPhase.Counting:
                a.NoteDecision($"autosubmit: countdown {_autoSubmit.SecondsLeft} s");
                LogLine(Loc.T("home.autoSubmit.log.start", ("count", _autoSubmit.SecondsLeft)));
                break;
            case AutoSubmitPhase.Stopped:
                a.NoteDecision($"autosubmit: stopped, {_autoSubmit.Reason.ToString().ToLowerInvariant()}");
                LogLine(StopText(_autoSubmit.Reason));
                break;
        }
    }

    private void ApplyAutoSubmit()
    {
        var counting = _autoSubmit.Phase == AutoSubmitPhase.Counting;
        if (counting)
        {
            AutoSubmitSecondsLeft = _autoSubmit.SecondsLeft;
            // Sweep is an arc in degrees scaled from Remaining; for example, a Remaining of 0.25
            // gives 90.
            AutoSubmitSweep = 360 * _autoSubmit.Remaining;
        }
        // The stop banner shows only while the auto-submit option is on, so a stop left over after
        // the option is turned off stays hidden.
        var stopped = _autoSubmit.Phase == AutoSubmitPhase.Stopped && OptAutoSubmit;
        if (stopped) AutoSubmitStoppedText = StopText(_autoSubmit.Reason);
        // Rebuilds the checks screen only when a banner's visibility flips; the countdown number
        // also reaches it through the checks timer.
        if (counting != ShowAutoSubmitCountdown || stopped != ShowAutoSubmitStopped)
        {
            ShowAutoSubmitCountdown = counting;
            ShowAutoSubmitStopped = stopped;
            RefreshChecks();
        }
    }

    /// <summary>
    /// Any reason without its own case, including a user decline, maps to the declined text.
    /// </summary>
    private static string StopText(AutoSubmitStop why) => Loc.T(why switch
    {
        AutoSubmitStop.Moved => "home.autoSubmit.stop.moved",
        AutoSubmitStop.EnginesRestarted => "home.autoSubmit.stop.enginesRestarted",
        AutoSubmitStop.Diverted => "home.autoSubmit.stop.diverted",
        AutoSubmitStop.Remarks => "home.autoSubmit.stop.remarks",
        AutoSubmitStop.Free => "home.autoSubmit.stop.free",
        _ => "home.autoSubmit.stop.declined",
    });

    /// <summary>言語を変えた時に文を作り直す</summary>
    private void RelocalizeAutoSubmit()
    {
        // Rebuilt from the stored count, so the text follows a language change even between ticks.
        AutoSubmitSecondsText = Loc.T("home.autoSubmit.seconds", ("count", AutoSubmitSecondsLeft));
        OnPropertyChanged(nameof(PreviewNoteText));
        if (ShowAutoSubmitStopped) AutoSubmitStoppedText = StopText(_autoSubmit.Reason);
    }

    [RelayCommand]
    private void DeclineAutoSubmit()
    {
        // Announcing right away logs the stop now rather than on the next tick; with no
        // controller, only the UI is updated.
        _autoSubmit.Decline();
        if (_auto is { } a) AnnounceAutoSubmit(a);
        ApplyAutoSubmit();
    }

    [RelayCommand]
    private Task SubmitNow()
    {
        return SubmitFlight();
    }

    public bool IsChecks => Page == Page.Checks;

    /// <summary>
    /// _checksInit is set before the early return, so a second call adds no second timer or
    /// callbacks.
    /// </summary>
    private void InitChecks()
    {
        var alreadyInit = _checksInit;
        _checksInit = true;
        if (alreadyInit) return;
        // The checks page asks for a rebuild through Changed, and its connect action runs the
        // StartAuto command.
        Checks.Changed = RefreshChecks;
        Checks.Connect = () => StartAutoCommand.Execute(null);
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = ChecksTick };
        timer.Tick += (_, _) => RefreshChecks();
        timer.Start();
        RefreshChecks();
    }

    /// <summary>ビューポートの実寸</summary>
    public void SetViewport(double width, double height)
    {
        // RefreshChecks reads these sizes: height below 900 counts as compact and width below 1180
        // as narrow.
        _viewW = width;
        _viewH = height;
        IsLowWindow = Views.WindowFit.IsLow(height);
        RefreshChecks();
    }

    private void FeedChecksPreview()
    {
        var a = _auto;
        if (a is null)
        {
            _previewRules = null;
            _previewBoard = null;
            return;
        }

        // 記録が始まったら身代わりは残さない
        if (a.State is AutoState.Recording or AutoState.AwaitingSubmit || a.Recorder is not null)
        {
            // Once a recording exists or a flight awaits submission, the preview and the view kept
            // after a sim loss are both dropped, and the recorder's board takes over.
            _previewRules = null;
            _previewBoard = null;
            _lostView = null;
            _lostAt = null;
            _lostFlightLine = null;
            return;
        }

        var frame = a.Latest;
        // With no frame yet, any existing preview stays as it was.
        if (frame is null) return;
        // Evaluator and board are created together on the first frame, and the board reads from
        // that evaluator.
        if (_previewRules is null)
        {
            _previewRules = new RuleEvaluator();
            _previewBoard = new CheckBoard(_previewRules, null);
        }
        _previewRules.Feed(Phase.Preflight, frame, null);
    }

    private void NoteSimLostForChecks()
    {
        Post(() =>
        {
            var rec = _auto?.Recorder;
            // A view is kept only in the Recording state, with the board read, local time and
            // flight line, so ChecksInput can keep showing it after the sim is gone.
            if (rec is not null && _auto!.State == AutoState.Recording)
            {
                _lostView = rec.Board.Read();
                _lostAt = DateTime.Now;
                _lostFlightLine = FlightLine();
            }
            // The preview is dropped whether or not a recording view was kept.
            _previewRules = null;
            _previewBoard = null;
        });
    }

    private void ForgetChecksState()
    {
        _sopFinal = null;
        _shownSopSnapshot = null;
        _shownSopCompany = null;
        _lostView = null;
        _lostAt = null;
        _lostFlightLine = null;
        _previewRules = null;
        _previewBoard = null;
        // User toggles are cleared as well, so the next flight starts with none.
        Checks.Toggled.Clear();
    }

    private string? FlightLine()
    {
        // A booked flight shows number, departure → arrival and aircraft type, joined by " · ".
        if (_auto?.Active is { } b)
            return $"{b.FlightNumber} · {b.DepartureIcao} → {b.ArrivalIcao} · {b.AircraftTypeCode}";
        if (_auto is { IsFree: true } a)
        {
            var free = a.Recorder?.FreeSession;
            // A free flight with a blank number uses the localized free-flight label; the route is
            // appended only when present.
            var number = string.IsNullOrWhiteSpace(free?.FlightNumber) ? Loc.T("flight.freeFlight") : free!.FlightNumber;
            return a.FreeRouteText is { } route ? $"{number} · {route}" : number;
        }
        return null;
    }

    private static string FiledLine(FiledChecks fc)
    {
        if (fc.IsFree)
        {
            var number = string.IsNullOrWhiteSpace(fc.FlightNumber) ? Loc.T("flight.freeFlight") : fc.FlightNumber;
            return fc.FreeRoute is { } route ? $"{number} · {route}" : number;
        }
        // Same layout as FlightLine, so a filed view reads like the live one.
        return $"{fc.FlightNumber} · {fc.DepartureIcao} → {fc.ArrivalIcao} · {fc.AircraftType}";
    }

    private string? AircraftLine()
        => _auto?.Active is { } b ? $"{b.AircraftTypeCode} · {b.AircraftTypeName}" : null;

    /// <summary>
    /// When set, it supplies the base input, and RefreshChecks then overwrites layout, toggles and
    /// page flags from current state.
    /// </summary>
    internal Func<CheckScreenInput>? ChecksInputOverride { get; set; }

    public void RefreshChecks()
    {
        var input = ChecksInputOverride is { } over
            ? over() with
            {
                CompactHeight = _viewH < 900,
                Narrow = _viewW < 1180,
                Toggled = Checks.Toggled,
                OnChecksPage = IsChecks,
                OnMonitoringPage = IsMonitorPage,
                OnHomePage = IsHome,
            }
            : ChecksInput();
        // Applied after either path, so the countdown seconds reach the composer whatever the
        // input source.
        if (ShowAutoSubmitCountdown)
            input = input with { AutoSubmitIn = AutoSubmitSecondsLeft };
        var model = CheckScreenComposer.Compose(input);
        // The composed model feeds the page, strip, badge and SOP views in that order on each
        // refresh.
        Checks.Apply(model, IsLowWindow);
        ApplyStrip(model.Strip);
        ApplyBadge(model.Badge);
        RefreshSop();
    }

    private CheckScreenInput ChecksInput()
    {
        // Branches are tried in order, and the first match wins.
        var now = DateTime.Now;
        var rec = _auto?.Recorder;
        if (rec is not null)
        {
            // Only the recording branch carries submit state and error; awaiting submission is
            // passed as a flag.
            return BuildCheckInputForView(CheckSource.Recording, rec.Board.Read(), rec.Rules.Limits, FlightLine(), rec.ResumedAt, null, rec.PriorViolations, _auto!.State == AutoState.AwaitingSubmit, now, false, null)
                with { SubmitState = SubmitStateOf(_auto), SubmitError = _auto.SubmitError };
        }

        if (_lostView is { Snapshot: { } ls } && _lostAt is { } lost)
        {
            // Shows the view kept at sim loss, with the local time it was lost.
            return BuildCheckInputForView(CheckSource.Recording, _lostView, ls.Limits, _lostFlightLine,
                default, lost, null, false, now, false, null);
        }

        // A filed view is used only if it has both a summary and a snapshot.
        if (_auto?.LastFiledChecks is { View: { Summary: not null, Snapshot: { } fs } } filed)
        {
            return BuildCheckInputForView(CheckSource.Recording, filed.View, fs.Limits,
                FiledLine(filed), null, null, null,
                false, now, true, null);
        }

        if (_monitor is { } mon && IsMonitoring)
        {
            // The aircraft label prefers the ICAO type and falls back to the title.
            return BuildCheckInputForView(CheckSource.Monitoring, mon.Board.Read(), mon.Rules.Limits, null,
                default, null, null, false, now, false, mon.Latest?.AircraftIcaoType ?? mon.Latest?.AircraftTitle);
        }

        if (_previewBoard is { } pv && _previewRules is { } pr && _simConnected)
        {
            // The preview is used only while the sim is connected, even if a preview board exists.
            return BuildCheckInputForView(CheckSource.Preview, pv.Read(), pr.Limits, FlightLine(), default, null, null, false, now, false, null);
        }

        // 接続待ち
        return BuildCheckInputForView(CheckSource.None, null, (_previewRules ?? DefaultRules).Limits, FlightLine(), default, null, null, false, now, false, null);
    }

    /// <summary>置き換える行の集合。候補段階は予約の方針から、記録中は社の宣言の写しから</summary>
    internal static IReadOnlySet<string>? ReplacedChecks(
        CheckSource src, SopSnapshotDto? snapshot, BookingDto? booking)
    {
        // Recording uses the company snapshot; None or Preview use the booking policy only when
        // SopShown accepts it; anything else yields null.
        var r = src switch
        {
            CheckSource.Recording => snapshot?.Replaces,
            CheckSource.None or CheckSource.Preview when booking?.SopPolicy is { } p && SopShown(p.Policy) => p.Replaces,
            _ => null,
        };
        // An empty or missing list gives null rather than an empty set; otherwise the rule keys
        // form the set.
        return r is { Count: > 0 } x ? x.Select(r => r.Key).ToHashSet() : null;
    }

    /// <summary>
    /// Submitting outranks Queued, which outranks Failed.
    /// </summary>
    private static CheckSubmitState SubmitStateOf(AutoFlightController a)
        => a.IsSubmitting ? CheckSubmitState.Submitting
         : a.SubmitQueued ? CheckSubmitState.Queued
         : a.SubmitError is not null ? CheckSubmitState.Failed
         : CheckSubmitState.None;


    private void ApplyStrip(StripModel s)
    {
        StripKind = s.Kind;
        StripVisible = s.Kind != StripKind.None;
        StripWord = s.Word;
        StripText = s.Text;
        StripIsMonitoring = s.Kind == StripKind.Monitoring;
        StripSummaryIdle = s.Idle;
        StripHasButton = s.Kind is StripKind.Deviation or StripKind.Remark;
        StripHasChip = s.Chip is not null;
        if (s.Chip is { } c)
        {
            // Splits at the last space: "12 s" gives "12" and "s"; with no space, or a space only
            // at the start, the whole chip is the number and the unit is empty.
            var cut = c.LastIndexOf(' ');
            StripChipNumber = cut > 0 ? c[..cut] : c;
            StripChipUnit = cut > 0 ? c[(cut + 1)..] : "";
        }

        (StripIcon, StripTone, StripBackground, StripBorder) = s.Kind switch
        {
            StripKind.Deviation => (CheckIconKind.Deviation, Tone.Warning, ToneBrush.Res("BrushPillYellowBg"), ToneBrush.Res("BrushWarning")),
            StripKind.Remark => (CheckIconKind.Remark, Tone.Error, ToneBrush.Res("BrushPillRedBg"), ToneBrush.Res("BrushError")),
            _ => (CheckIconKind.Judged, Tone.Accent, ToneBrush.Res("BrushGlassStrip"), ToneBrush.Res("BrushGlassStroke")),
        };
    }

    private void ApplyBadge(BadgeModel b)
    {
        BadgeDeviation = b.DeviationSeconds is not null;
        if (b.DeviationSeconds is { } ds)
        {
            var cut = ds.LastIndexOf(' ');
            BadgeSecondsNumber = cut > 0 ? ds[..cut] : ds;
            BadgeSecondsUnit = cut > 0 ? ds[(cut + 1)..] : "";
        }
        // The remarks badge yields to the deviation badge, so both never show at once.
        BadgeRemarks = !BadgeDeviation && b.Remarks > 0;
        BadgeRemarksCount = b.Remarks.ToString();
    }

    /// <summary>
    /// Sets blocked to true only in the blocking branches and otherwise leaves the caller's value
    /// alone.
    /// </summary>
    private void InterceptRecoveryGap(ref bool blocked)
    {
        var recorder = _auto?.Recorder;
        // A decision already busy or on screen blocks, so a second one is never raised.
        if (_recoveryDecisionBusy || RecoveryActionBusy || ShowRecoverySkipDecision || ShowRecoveryTrackLossDecision)
        {
            blocked = true;
            return;
        }

        if (recorder?.LegacyTrackRejected == true)
        {
            blocked = true;
            // The recorder is kept for the track-loss decision to act on.
            _recoveryTrackLossRecorder = recorder;
            ShowRecoveryTrackLossDecision = true;
            return;
        }

        // No evidence gap, or one already approved, lets the caller go on.
        if (recorder?.RecoveryEvidenceGap != true || recorder.HasApprovedRecoveryGap)
            return;

        blocked = true;
        if (recorder.RecoveryStorageFailed || recorder.RecoveryIdentityUnconfirmed)
        {
            // 保存失敗・identity 未確認は判断画面を出さない
            RefreshRecoveryNotice();
            return;
        }

        var proof = recorder.RecoveryGapApprovalProof;
        if (proof is null)
        {
            // Without a proof, the dismissed flag is reset so the notice shows again with the
            // action error.
            _gapNoticeDismissed = false;
            ShowRecoveryActionError = true;
            RefreshRecoveryNotice();
            return;
        }

        // Recorder and proof are kept together for the decision UI to act on.
        _recoveryDecisionRecorder = recorder;
        _recoveryDecisionProof = proof;
        ShowRecoveryDecision = true;
    }
}

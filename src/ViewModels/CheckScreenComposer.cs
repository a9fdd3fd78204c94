/*
 * Builds the check screen's display models from one CheckScreenInput: header subtitle, counters,
 * main board, stage list, whole-flight rows, cockpit readings, and the side strip with its badge.
 * Compose wraps the input in a private Ctx, which fixes the live snapshot, link-lost flag and
 * visible keys once. Every section then reads check status through the same StatusOf, so counters,
 * board, stages and strip agree with each other. The board is built before the strip and badge
 * because they reuse its kind and timer. The static helpers outside Ctx supply stage names, phase
 * and stage ranks on one shared scale, and the countdown formatting the sections use.
 */
using System.Globalization;
using ValdaTec.Flight;
using ValdaTec.Localization;

namespace ValdaTec.ViewModels;

/// <summary>
/// Чек-экран: из слепка проверок, вида доски и состояния страниц собирает готовые
/// модели — шапку, счётчики, доску, этапы, «Весь полёт», кабину, полоску и бейдж.
///
/// Класс — только вывод: состояние проверок он не меняет. Факты о проверках берутся
/// из того же источника, что доска (<see cref="CheckBoardView"/> и <see cref="RuleEvaluator"/>).
/// </summary>
public static partial class CheckScreenComposer
{
    /// <summary>Сколько секунд держится только что записанное замечание.</summary>
    public const double RemarkHoldSeconds = 8;

    /// <summary>Строка локализации.</summary>
    private static string T(string key, params (string, object?)[] vars) => Loc.T(key, vars);

    /// <summary>Название этапа для экрана.</summary>
    public static string StageName(CheckStage s) => s switch
    {
        CheckStage.General => T("checks.stage.general"),
        CheckStage.TaxiOut => T("checks.stage.taxiOut"),
        CheckStage.Takeoff => T("checks.stage.takeoff"),
        CheckStage.InitialClimb => T("checks.stage.initialClimb"),
        CheckStage.Climb => T("checks.stage.climb"),
        CheckStage.InitialApproach => T("checks.stage.initialApproach"),
        CheckStage.Approach => T("checks.stage.approach"),
        _ => T("checks.stage.taxiIn"),
    };

    /// <summary>Этапы по порядку показа в «Весь полёт».</summary>
    static readonly CheckStage[] StageOrder =
    [
        CheckStage.TaxiOut, CheckStage.Takeoff, CheckStage.InitialClimb, CheckStage.Climb,
        CheckStage.InitialApproach, CheckStage.Approach, CheckStage.TaxiIn,
    ];

    /// <summary>
    /// Only phases that own a check stage map to one; Preflight, Cruise, GoAround, Rollout and any
    /// later phase give null. For those, Current() labels the screen with the phase title instead
    /// of a stage name.
    /// </summary>
    private static CheckStage? StageOfPhase(Phase p) => p switch
    {
        Phase.TaxiOut => CheckStage.TaxiOut,
        Phase.Takeoff => CheckStage.Takeoff,
        Phase.InitialClimb => CheckStage.InitialClimb,
        Phase.Climb => CheckStage.Climb,
        Phase.InitialApproach => CheckStage.InitialApproach,
        Phase.Approach => CheckStage.Approach,
        Phase.TaxiIn => CheckStage.TaxiIn,
        _ => null,
    };

    /// <summary>Место фазы в порядке полёта; предполётная — «−1», всё после заруливания — «7».</summary>
    static double PhaseRank(Phase p) => p switch
    {
        Phase.Preflight => -1,
        Phase.TaxiOut => 0,
        Phase.Takeoff => 1,
        Phase.InitialClimb => 2,
        Phase.Climb => 3,
        Phase.Cruise => 3.5,
        Phase.InitialApproach => 4,
        Phase.GoAround => 4.5,
        Phase.Approach => 5,
        Phase.Rollout => 5.5,
        Phase.TaxiIn => 6,
        _ => 7,
    };

    /// <summary>
    /// Index in StageOrder, so TaxiOut is 0 and TaxiIn is 6, on the same scale as PhaseRank; a
    /// stage missing from StageOrder, such as General, gives −1. Next(Cruise) has rank 3.5, so the
    /// first stage ranked above it is InitialApproach (4).
    /// </summary>
    static double StageRank(CheckStage s) => Array.IndexOf(StageOrder, s);

    /// <summary>Фазы этапа: к заруливанию относится и пробег.</summary>
    static Phase[] PhasesOf(CheckStage s) => s switch
    {
        CheckStage.TaxiOut => [Phase.TaxiOut],
        CheckStage.Takeoff => [Phase.Takeoff],
        CheckStage.InitialClimb => [Phase.InitialClimb],
        CheckStage.Climb => [Phase.Climb],
        CheckStage.InitialApproach => [Phase.InitialApproach],
        CheckStage.Approach => [Phase.Approach],
        CheckStage.TaxiIn => [Phase.Rollout, Phase.TaxiIn],
        _ => [],
    };

    /// <summary>Вопросы этапа в порядке боевого списка.</summary>
    public static IEnumerable<string> KeysOf(CheckStage s) =>
        RuleEvaluator.CheckKeys.Where(k => RuleEvaluator.StageOf(k) == s);

    /// <summary>
    /// Секунды заново взводимой проверки, убывающие вживую. На паузе таймер
    /// стоит, так что сверка с часами идёт только вне паузы.
    /// </summary>
    public static double LeftNow(double snapLeft, DateTime snapAt, DateTime now, bool paused)
        => paused ? Math.Max(0, snapLeft)
            : Math.Max(0, snapLeft - Math.Max(0, (now - snapAt).TotalSeconds));

    /// <summary>
    /// Секунды для счётчика. Округление — вверх: в последнюю секунду таймер
    /// виден до её конца.
    /// </summary>
    public static string Seconds(double left) =>
        ((int)Math.Ceiling(left - 1e-9)).ToString(Loc.Numbers);

    /// <summary>Обратный отсчёт в минутах и секундах: <c>5:30</c>.</summary>
    public static string Clock(double left)
    {
        // Rounds up after subtracting a tiny epsilon, so float noise just above a whole second
        // doesn't add a second: 329.2 gives 330, while 330.0000000001 stays 330.
        int s = (int)Math.Ceiling(left - 1e-9);
        // Minutes are unpadded and seconds are padded to two digits: 330 gives "5:30" and 65 gives
        // "1:05".
        return $"{s / 60}:{s % 60:00}";
    }

    // --- Колонка состояния -------------------------------------------------

    public static CheckScreenModel Compose(CheckScreenInput input)
    {
        // The board view may be absent, for example before any recording; then every section falls
        // back to its not-live form.
        CheckBoardView? board = input.Board;
        CheckSnapshot? snapshot = board?.Snapshot;
        // A snapshot counts as live only for the Recording or Monitoring source. With any other
        // source, the board's snapshot is still used through _anySnap for limits and cockpit
        // readings, but statuses all read as Pending.
        CheckSnapshot? live = input.Source is CheckSource.Recording or CheckSource.Monitoring && snapshot is not null ? snapshot : null;
        var c = new Ctx(input, live, board);
        // Each section is computed independently from the same Ctx, so their order doesn't matter,
        // except that StripAndBadge needs the finished board.
        var counters = c.Counters();
        IReadOnlyList<StageModel> stages = c.Stages();
        IReadOnlyList<WholeRowModel> whole = c.WholeRows();
        BoardModel bm = c.Board();
        IReadOnlyList<CockpitItemModel> cockpit = c.Cockpit();
        (StripModel strip, BadgeModel badge) = c.StripAndBadge(bm);
        // In a narrow layout the whole-flight block becomes the first stage of the list rather
        // than a separate column.
        if (input.Narrow)
        {
            // The whole-flight group opens through the same Toggled set the stages use, under the
            // id "whole". When it is closed, its rows are replaced by an empty array, so collapsed
            // groups carry no rows.
            bool open = input.Toggled.Contains("whole");
            stages = [new StageModel("whole", StageKind.Whole, T("checks.whole.title"), true, open, null, false, null,
                c.WholeNarrowNote(), [], open ? whole : Array.Empty<WholeRowModel>(), false, 0), .. stages];
        }
        // The whole-flight note and rows are still passed separately, so the wide layout can show
        // them in their own column even when narrow mode has also prepended them.
        return new CheckScreenModel(c.Subtitle(), counters, bm, stages, c.WholeNote(), whole, cockpit, strip, badge, input.Narrow);
    }

    /// <summary>Состояние и расчёты экрана на их время.</summary>
    private sealed partial class Ctx(CheckScreenInput input, CheckSnapshot? live, CheckBoardView? view)
    {
        /// <summary>
        /// Ctx lives for one Compose call; its fields are fixed at construction, and every method
        /// reads them without changing them.
        /// </summary>
        readonly CheckScreenInput _in = input;
        readonly CheckSnapshot? _s = live;
        readonly CheckBoardView? _v = view;
        /// <summary>Снимок доски для фактов о железе и настройках (<see cref="CheckReadings"/>).</summary>
        readonly CheckSnapshot? _anySnap = view?.Snapshot;
        /// <summary>
        /// Keys that the input reports as earlier violations; StatusOf turns them into remarks.
        /// </summary>
        readonly HashSet<string> _prior = new(input.PriorViolations);
        /// <summary>
        /// A lost link matters only while a live snapshot exists. When it holds, the board switches
        /// to LinkLost, debounce timers freeze, and warnings keep counting as deviations.
        /// </summary>
        readonly bool _lost = input.LinkLostAt is not null && live is not null;
        /// <summary>
        /// Keys listed in input.Replaced are dropped here, keeping the order of
        /// RuleEvaluator.CheckKeys. Counters, board, summary and strip use this list, while the
        /// stage lists are built from KeysOf without this filter.
        /// </summary>
        readonly IReadOnlyList<string> _keys = RuleEvaluator.CheckKeys
            .Where(k => !(input.Replaced?.Contains(k) ?? false)).ToList();

        /// <summary>
        /// True only when Compose accepted the snapshot as live; see the source check there.
        /// </summary>
        bool Live => _s is not null;

        /// <summary>
        /// Titles are built from the board snapshot's limits, or from the input's limits when no
        /// snapshot exists, so limit values appear in titles even before the flight is live.
        /// </summary>
        string Title(string key) => RuleEvaluator.CheckTitle(key, _anySnap?.Limits ?? _in.Limits);
        /// <summary>
        /// Once a snapshot is finalized, timers, judged-now marks and the current stage are all
        /// switched off.
        /// </summary>
        bool Final => _s?.Finalized == true;

        /// <summary>
        /// Итог проверки на экране: прежние нарушения
        /// (<see cref="CheckScreenInput.PriorViolations"/>) остаются замечаниями,
        /// если проверка применима.
        /// </summary>
        public CheckStatus StatusOf(string key)
        {
            // With no live snapshot, every check reads as Pending, so all counters land in
            // "ahead".
            if (_s is null) return CheckStatus.Pending;
            CheckStatus s = _s.Checks[key].Status;
            // A prior violation turns any applicable status into Failed, even Passed; a
            // NotApplicable check keeps its status.
            return _prior.Contains(key) && s is not CheckStatus.NotApplicable ? CheckStatus.Failed : s;
        }

        CheckLiveState? LiveOf(string key) => _s?.Checks[key];

        bool JudgedNow(string key)
        {
            // Finalized snapshots and checks the evaluator isn't judging at this moment are never
            // shown as judged.
            if (_s is null || Final || !_s.Checks[key].JudgedNow) return false;
            CheckStatus s = StatusOf(key);
            // A check already turned into a remark, including one from a prior violation, no
            // longer counts as judged now, even if the evaluator still looks at it.
            return s is CheckStatus.Pending or CheckStatus.Warning or CheckStatus.Passed;
        }

        /// <summary>Отклонение, действующее сейчас: таймер тянется к 0 (в паузе стоит).</summary>
        bool IsDeviation(string key) =>
            _s is not null && StatusOf(key) == CheckStatus.Warning
            && _s.Checks[key].DebounceLeft is not null
            && (_s.Checks[key].JudgedNow || _lost);

        /// <summary>Устаревшее отклонение: таймер есть, но проверка сейчас не судится.</summary>
        bool IsStaleWarning(string key) =>
            _s is not null && StatusOf(key) == CheckStatus.Warning
            && _s.Checks[key].DebounceLeft is not null && !IsDeviation(key);

        /// <summary>Секунды дебаунса сейчас: между кадрами убывают, на паузе и без связи держат снимок.</summary>
        double DebounceNow(string key) =>
            LeftNow(_s!.Checks[key].DebounceLeft.GetValueOrDefault(), _v!.SnapshotAt, _in.Now, _s.Paused || _lost);

        /// <summary>
        /// Этап, которого мы достигли. До руления и после конца рейса
        /// текущего этапа нет.
        /// </summary>
        (CheckStage? stage, Phase phase, string label)? Current()
        {
            // No current stage before taxi-out, after Done, once finalized, or when not live.
            if (_s is null || Final) return null;
            Phase p = _s.Phase;
            // Phases between stages, such as Cruise or Rollout, still give a result; only the
            // stage part is null.
            if (p is Phase.Preflight or Phase.Done) return null;
            CheckStage? st = StageOfPhase(p);
            // Example: in Cruise the stage is null and the label is the phase title; in Climb it
            // is the Climb stage name.
            return (st, p, st is { } s ? StageName(s) : PhaseNames.Title(p));
        }

        // --- Шапка -------------------------------------------------------------

        public string Subtitle()
        {
            // The flight line, when present, is placed before the status part, joined with " · ".
            string? flight = _in.FlightLine;
            // Monitoring drops empty parts, so a missing aircraft type doesn't leave a doubled
            // separator.
            if (_in.Source == CheckSource.Monitoring)
                return string.Join(" · ", new[] { T("checks.sub.monitoring"), _in.AircraftType, T("checks.sub.thisAircraft") }.Where(x => !string.IsNullOrEmpty(x)));
            // With no source, or an unknown aircraft, the screen is judged against default limits,
            // and the subtitle says so in a full or short form.
            if (_in.Source == CheckSource.None || !_in.AircraftKnown)
                return flight is null ? T("checks.sub.defaultLimits") : flight + " · " + T("checks.sub.defaultLimitsShort");
            // The first matching branch wins: filed, then submitting, queued and failed for a
            // finalized flight. A non-final flight not awaiting submit shows the resume time, for
            // a recording only, or the aircraft note. Anything else, such as a final flight with
            // no submit state or one awaiting submit, reads as finished.
            string second = Final && _in.Filed ? T("checks.sub.filed")
                : Final && _in.SubmitState == CheckSubmitState.Submitting ? T("checks.sub.submitting")
                : Final && _in.SubmitState == CheckSubmitState.Queued ? T("checks.sub.queued")
                : Final && _in.SubmitState == CheckSubmitState.Failed ? T("checks.sub.failed")
                : !Final && !_in.AwaitingSubmit
                    ? _in.ResumedAt is { } resumed && _in.Source == CheckSource.Recording
                        ? T("checks.sub.resumed", ("time", resumed.ToString("HH:mm", CultureInfo.InvariantCulture)))
                        : T("checks.sub.thisAircraft")
                : T("checks.sub.finished");
            return flight is null ? second : flight + " · " + second;
        }

        // --- Счётчики -----------------------------------------------------------

        public IReadOnlyList<CounterModel> Counters()
        {
            // Counts cover only the visible keys, so a replaced check appears in no counter.
            IReadOnlyList<string> keys = _keys;
            int passed = keys.Count(k => StatusOf(k) == CheckStatus.Passed);
            int failed = keys.Count(k => StatusOf(k) == CheckStatus.Failed);
            int na = keys.Count(k => StatusOf(k) == CheckStatus.NotApplicable);
            // Ahead is whatever is neither passed, failed nor not applicable, that is, Pending and
            // Warning. Example: 30 keys with 12 passed, 2 failed and 3 N/A give 13 ahead.
            int ahead = keys.Count - passed - failed - na;
            // Counters with a zero count are left out, and the rest keep the order passed,
            // remarks, ahead, N/A.
            var list = new List<CounterModel>();
            if (passed > 0) list.Add(new CounterModel(CheckIconKind.Passed, passed, Word("checks.count.passed", passed)));
            if (failed > 0) list.Add(new CounterModel(CheckIconKind.Remark, failed, Word("checks.count.remarks", failed)));
            if (ahead > 0) list.Add(new CounterModel(CheckIconKind.Upcoming, ahead, Word("checks.count.ahead", ahead)));
            if (na > 0) list.Add(new CounterModel(CheckIconKind.NotApplicable, na, Word("checks.count.na", na)));
            return list;
        }

        /// <summary>
        /// The count is passed to the localization string so it can choose the plural form itself.
        /// </summary>
        static string Word(string key, int n) => T(key, ("count", n));

        // --- Доска ---------------------------------------------------------------

        public BoardModel Board()
        {
            // The order of the checks sets priority: lost link, then not live, then final summary,
            // then deviations, the fresh remark, the after-landing deadline, and finally the calm
            // board.
            if (_lost) return LinkLost();
            // With no live snapshot, the board depends only on whether the simulator is connected.
            if (!Live) return _in.SimConnected ? NotStarted() : NoSim();
            if (Final) return Summary();
            // The deviation closest to becoming a remark comes first, with ties broken by position
            // in the full check list. Example: timers of 4.0 s and 2.5 s make the 2.5 s check the
            // main one and the other an extra line.
            List<string> devs = _keys.Where(IsDeviation).OrderBy(DebounceNow).ThenBy(k => IndexOf(k)).ToList();
            if (devs.Count > 0) return Deviation(devs);
            // A remark is shown only while it is younger than RemarkHoldSeconds and its key is
            // still visible. Example: recorded 7.9 s ago, it is shown; at 8.0 s the board moves
            // on.
            string? last = _v!.LastRemarkKey;
            if (last is not null && _keys.Contains(last) && _v.LastRemarkAt is { } at
                && (_in.Now - at).TotalSeconds < RemarkHoldSeconds)
                return Remark(last);
            // This branch is entered only while the snapshot carries an after-landing time left.
            if (_s!.AfterLandingLeft is { } left)
            {
                // taxiin_config is checked before taxiin_spoilers; once both are decided, the calm
                // board follows.
                string? urgent = new[] { "taxiin_config", "taxiin_spoilers" }.FirstOrDefault(k => StatusOf(k) is CheckStatus.Pending or CheckStatus.Warning);
                if (urgent is not null) return Deadline(urgent, left);
            }
            // Reached only with no deviation, no fresh remark and no pending after-landing item.
            return Calm();
        }

        /// <summary>Позиция проверки в боевом списке — для порядка отклонений.</summary>
        static int IndexOf(string key) => RuleEvaluator.CheckKeys.ToList().IndexOf(key);

        /// <summary>
        /// Симулятор не подключён. Кнопка подключения — только пока автоподключение не идёт.
        /// </summary>
        BoardModel NoSim() => new(
            BoardKind.NoSim, CheckIconKind.None, null, Tone.Secondary, null,
            T("checks.board.noSim.title"), T("checks.board.noSim.text"), null, null, null, Tone.Text,
            null, null, null, null, null, null, null,
            _in.AutoRunning ? null : T("checks.board.connect"), null,
            null, null, null, null,
            null, null, null, !_in.AutoRunning, null);

        /// <summary>
        /// The board shown when live data hasn't started but the simulator is connected; it points
        /// to taxi-out as the first stage.
        /// </summary>
        BoardModel NotStarted()
        {
            // The aircraft name is used only when the aircraft is known and a display line exists;
            // otherwise the generic text appears.
            string text = _in.AircraftKnown && _in.AircraftLine is { } aircraft
                ? T("checks.board.notStarted.text", ("aircraft", aircraft))
                : T("checks.board.notStarted.textDefault");
            return new(
                BoardKind.NotStarted, CheckIconKind.Upcoming, T("checks.board.beforeDeparture"), Tone.Secondary, null,
                T("checks.board.notStarted.title"), text, null, null, null, Tone.Text,
                null, null, null, null, null, null,
                T("checks.board.firstStage"), StageName(CheckStage.TaxiOut), T("checks.next.taxiOut"),
                null, null, null, null,
                null, null, null, false, null);
        }

        BoardModel LinkLost()
        {
            // Board calls LinkLost only when _lost is set, and that requires LinkLostAt, so the
            // value is present here.
            DateTime at = _in.LinkLostAt!.Value;
            TimeSpan offline = _in.Now - at;
            // If the clock reads earlier than the loss time, the offline time shows 00:00 instead
            // of a negative value.
            if (offline < TimeSpan.Zero) offline = TimeSpan.Zero;
            // Offline time uses whole total minutes and two-digit seconds: 125 s gives "02:05",
            // and minutes past 99 simply widen the field.
            return new(
                BoardKind.LinkLost, CheckIconKind.None, null, Tone.Error, null,
                T("checks.board.lost.title"), T("checks.board.lost.text", ("time", at.ToString("HH:mm", CultureInfo.InvariantCulture))), null, null, null, Tone.Text,
                null, null, null, null, null, null,
                T("checks.board.lost.offline"), null, null,
                $"{(int)offline.TotalMinutes:00}:{offline.Seconds:00}", null, null, null,
                null, null, null, false, null);
        }

        /// <summary>
        /// The first key in the list, the one with the least time left, fills the main board; each
        /// other one becomes a short extra line with its own live seconds.
        /// </summary>
        BoardModel Deviation(List<string> devs)
        {
            string member = devs[0];
            CheckReading? r = CheckReadings.Of(member, _s!);
            CheckLiveState live = _s!.Checks[member];
            // Remaining seconds are recomputed against the current clock, so the countdown moves
            // between snapshots.
            double left = DebounceNow(member);
            // Остальные отклонения идут короткими строками под основным.
            List<ExtraDeviationModel> extras = devs.Skip(1).Select(k => new ExtraDeviationModel(k, Title(k) + " · " + CheckReadings.Of(k, _s!)?.Obs, Seconds(DebounceNow(k)) + " " + T("checks.unit.s"))).ToList();
            // A reading with a unit shows its number in the "now" slot and hides the observation
            // text; a reading without a unit shows the observation text instead.
            bool metric = r is not null && r.Unit.Length > 0;
            // Progress is time left divided by the debounce window, clamped to 0..1: a 10 s window
            // with 2.5 s left gives 0.25. With no window or a zero window there is no bar.
            return new(
                BoardKind.Deviation, CheckIconKind.Deviation, T("checks.status.deviation"), Tone.Warning, "· " + StageName(RuleEvaluator.StageOf(member)),
                Title(member), metric ? null : r?.Obs, T("checks.board.now"), r?.Value, r?.Unit, Tone.Warning,
                r?.LimitValue is not null ? r.LimitCaption ?? T("checks.board.limit") : null, r?.LimitValue, r?.LimitUnit,
                r?.CtxCaption, r?.CtxValue, r?.CtxUnit,
                null, null, null,
                Seconds(left), T("checks.unit.s"), T("checks.board.toFix"),
                live.DebounceWindow is > 0 and var w ? Math.Clamp(left / w, 0, 1) : null,
                null, null, null, false, extras);
        }

        /// <summary>
        /// Только что записанное замечание: держится <see cref="RemarkHoldSeconds"/> секунд
        /// и показывает значение на момент вердикта.
        /// </summary>
        BoardModel Remark(string key)
        {
            // The value comes from the snapshot kept at the verdict, when the row has one, so the
            // board shows what the value was when the remark was made rather than what it is now.
            CheckSnapshot atVerdict = _v!.Rows[key].AtVerdict ?? _s!;
            return new(
                BoardKind.Remark, CheckIconKind.Remark, T("checks.status.remark"), Tone.Error, "· " + StageName(RuleEvaluator.StageOf(key)),
                Title(key), T("checks.board.recorded", ("v", CheckReadings.AtVerdict(key, atVerdict))), null, null, null, Tone.Text,
                null, null, null, null, null, null, null,
                T("checks.board.remark.title"), T("checks.board.remark.text"),
                null, null, null, null,
                null, null, null, false, null);
        }

        /// <summary>
        /// Срок после посадки (<see cref="CheckSnapshot.AfterLandingLeft"/>): пока он идёт,
        /// конфигурацию и интерцепторы ещё можно убрать. Остаток тянут живые часы.
        /// </summary>
        BoardModel Deadline(string key, double left)
        {
            // The reading is assumed to exist for the two after-landing keys that Board passes in.
            CheckReading r = CheckReadings.Of(key, _s!)!;
            // Dividing by 60 gives the minutes in the caption, for example 120 s shows 2 minutes.
            double graceSeconds = _s!.Limits.AfterLandingGraceSeconds;
            // The remaining time freezes while paused or with no link, like the debounce timers.
            double leftNow = CheckScreenComposer.LeftNow(left, _v!.SnapshotAt, _in.Now, _s.Paused || _lost);
            // The caption shows whole minutes, so 90 s of grace reads as 1 minute. The bar is live
            // time left over the full grace: 45 s of 120 s gives 0.375.
            return new(
                BoardKind.Deadline, CheckIconKind.Clock, T("checks.status.clock"), Tone.Warning, "· " + StageName(CheckStage.TaxiIn),
                Title(key), null, T("checks.board.now"), r.Value, r.Unit, Tone.Warning,
                r.LimitCaption, r.LimitValue, r.LimitUnit,
                null, null, null, null, null, null,
                Clock(leftNow), null, T("checks.board.untilDeadline", ("min", (int)(graceSeconds / 60))),
                graceSeconds > 0 ? Math.Clamp(leftNow / graceSeconds, 0, 1) : null,
                null, null, null, false, null);
        }

        /// <summary>
        /// Отклонений нет: что сейчас судится и какой этап следующий.
        /// </summary>
        BoardModel Calm()
        {
            // Calm can run with no current stage, for example in Preflight; the label then falls
            // back to the phase title.
            var cur = Current();
            string label = cur?.label ?? PhaseNames.Title(_s!.Phase);
            // The count in the status text is the size of the now group: the current stage's
            // checks plus those from other stages still being judged.
            string status; var group = NowGroupKeys().Count;
            int generalTotal = KeysOf(CheckStage.General).Count();
            // Number of checks in earlier stages that were skipped entirely; used only for the
            // resumed-recording text.
            int unseen = UnseenKeysCount();
            // The first matching case wins. A resumed recording with skipped checks comes first,
            // then go-around, taxi-out (with its own monitoring text), takeoff, on the runway
            // after landing, the approach stage, and finally the generic in-flight text.
            status = _in.ResumedAt is { } resumed && unseen > 0 && _in.Source == CheckSource.Recording
                ? T("checks.calm.resumed", ("time", resumed.ToString("HH:mm", CultureInfo.InvariantCulture)), ("count", unseen))
                : _s!.Phase == Phase.GoAround ? T("checks.calm.goAround")
                : _s.Phase == Phase.TaxiOut
                    ? T(_in.Source == CheckSource.Monitoring ? "checks.calm.taxiMonitor" : "checks.calm.taxi", ("count", group))
                : _s.Phase == Phase.Takeoff
                    ? T("checks.calm.takeoff")
                : _s.AfterLandingOnRunway ? T("checks.calm.onRunway")
                : cur?.stage == CheckStage.Approach
                    ? T("checks.calm.approach", ("count", group), ("general", generalTotal))
                : T("checks.calm.inFlight", ("count", group), ("general", generalTotal));
            // Uses the phase of the current stage when there is one, otherwise the raw phase, so
            // Preflight still leads to taxi-out.
            var (nextStage, nextDetail) = Next(cur?.phase ?? _s!.Phase);
            return new(
                BoardKind.Calm, CheckIconKind.Judged, T("checks.board.judgedNow"), Tone.Accent, "· " + label,
                T("checks.board.noDeviations"), status, null, null, null, Tone.Text,
                null, null, null, null, null, null,
                nextStage is null ? null : T("checks.board.next"), nextStage, nextDetail,
                null, null, null, null,
                null, null, null, false, null);
        }

        /// <summary>Следующий ожидаемый этап по текущей фазе; после последнего — результат.</summary>
        (string? stage, string detail) Next(Phase p)
        {
            // A flight waiting to be filed points to the result, whatever the phase.
            if (_in.AwaitingSubmit)
                return (T("checks.next.resultTitle"), T("checks.next.afterFiling"));
            // Go-around gets its own text; the rank lookup would also land on Approach (4.5 to 5),
            // but with the wrong detail.
            if (p == Phase.GoAround)
                return (StageName(CheckStage.Approach), T("checks.next.approachAgain"));
            // Phases between stages have fractional ranks, so the search lands on the next stage.
            // Cruise (3.5) leads to InitialApproach, Rollout (5.5) to TaxiIn, and Preflight (−1)
            // to TaxiOut.
            double rank = PhaseRank(p);
            foreach (CheckStage s in StageOrder)
                if (StageRank(s) > rank) return (StageName(s), T(s switch
                {
                    CheckStage.TaxiOut => "checks.next.taxiOut",
                    CheckStage.Takeoff => "checks.next.takeoff",
                    CheckStage.InitialClimb => "checks.next.initialClimb",
                    CheckStage.Climb => "checks.next.climb",
                    CheckStage.InitialApproach => "checks.next.initialApproach",
                    CheckStage.Approach => "checks.next.approach",
                    _ => "checks.next.taxiIn",
                }));
            // Reached from TaxiIn (rank 6) or any later phase (rank 7), since no stage ranks above
            // them.
            return (T("checks.next.resultTitle"), T("checks.next.result"));
        }

        /// <summary>
        /// The final board headline is the passed count, measured against passed plus remarks.
        /// Example: 18 passed and 2 remarks give "18" out of 20; pending and N/A checks count
        /// toward neither.
        /// </summary>
        BoardModel Summary()
        {
            IReadOnlyList<string> keys = _keys;
            int passed = keys.Count(k => StatusOf(k) == CheckStatus.Passed);
            int remarks = keys.Count(k => StatusOf(k) == CheckStatus.Failed);
            int na = keys.Count(k => StatusOf(k) == CheckStatus.NotApplicable);
            // The revised count uses IsRevised over the same visible keys and appears only when it
            // is above zero.
            int revised = keys.Count(IsRevised);
            var lines = new List<BoardSummaryLine>();
            if (remarks > 0) lines.Add(new BoardSummaryLine(CheckIconKind.Remark, false, remarks, Word("checks.count.remarks", remarks)));
            if (na > 0) lines.Add(new BoardSummaryLine(CheckIconKind.NotApplicable, false, na, Word("checks.count.na", na)));
            if (revised > 0) lines.Add(new BoardSummaryLine(CheckIconKind.None, true, revised, Word("checks.count.revised", revised)));
            // The main sentence depends on whether the flight has been filed.
            string sentence = T(_in.Filed ? "checks.board.summary.textFiled" : "checks.board.summary.text");
            // A submit error is put in front of the sentence only when it has visible text.
            if (_in.SubmitState == CheckSubmitState.Failed && !string.IsNullOrWhiteSpace(_in.SubmitError))
                sentence = T("checks.board.summary.failed", ("message", _in.SubmitError)) + " " + sentence;
            return new(
                BoardKind.Summary, CheckIconKind.None, null, Tone.Secondary, null,
                T("checks.board.summary.title"), sentence, null, null, null, Tone.Text,
                null, null, null, null, null, null, null, null, null, null, null, null,
                null,
                passed.ToString(Loc.Numbers), T("checks.board.summary.of", ("total", passed + remarks)), lines, false, null);
        }

        /// <summary>Проверки текущего этапа и ещё судимые проверки других этапов.</summary>
        private List<string> NowGroupKeys()
        {
            // With no current stage, the now group is empty, and so are the borrowed keys and the
            // skipped-check count.
            var cur = Current();
            if (cur is null) return [];
            // Phases without a stage, such as Cruise or Go-around, contribute no checks of their
            // own; the group then holds only other stages' checks still being judged.
            List<string> own = cur.Value.stage is { } s ? [.. KeysOf(s)] : [];
            // General checks never join the group, since they have their own whole-flight block.
            List<string> prev = [.. _keys.Where(k => RuleEvaluator.StageOf(k) is not CheckStage.General
                && !own.Contains(k) && (JudgedNow(k) || IsDeviation(k)))];
            // The current stage's checks come first, then the borrowed ones in check-list order.
            return [.. own, .. prev];
        }

        /// <summary>
        /// Проверки чужих этапов, показанные в группе текущего этапа.
        /// </summary>
        private HashSet<string> BorrowedKeys()
        {
            // A key is borrowed when its stage differs from the current one. In a phase with no
            // stage, every key in the now group counts as borrowed.
            var cur = Current();
            if (cur is null) return [];
            return NowGroupKeys().Where(k =>
                cur.Value.stage is not { } a || RuleEvaluator.StageOf(k) != a
            ).ToHashSet();
        }

        /// <summary>
        /// Этап пропущен: ни одна его фаза не наблюдалась, а все его проверки,
        /// кроме заимствованных, ещё ожидают.
        /// </summary>
        private bool Unseen(CheckStage st, HashSet<string> borrowed)
        {
            // A stage counts as skipped only if none of its phases was observed and all of its
            // own, non-borrowed checks are still Pending. Taxi-in counts as observed once Rollout
            // was seen, and a stage whose only keys are borrowed counts as all-pending.
            if (_s is not null && !PhasesOf(st).Any(_s.PhasesSeen.Contains))
                return KeysOf(st).Where(k => !borrowed.Contains(k)).All(k => StatusOf(k) == CheckStatus.Pending);
            // A stage that was observed, or a screen with no live snapshot, never counts as
            // skipped.
            return false;
        }

        /// <summary>
        /// Adds up the non-borrowed checks of skipped stages that lie before the current phase.
        /// </summary>
        int UnseenKeysCount()
        {
            var cur = Current();
            if (cur is null) return 0;
            HashSet<string> borrowed = BorrowedKeys();
            double rank = PhaseRank(cur.Value.phase);
            // Example: during InitialApproach (rank 4), a never-seen Climb stage with three
            // pending checks adds 3; stages at or after the current rank are ignored.
            return StageOrder.Where(st => StageRank(st) < rank && Unseen(st, borrowed))
                .Sum(st => KeysOf(st).Count(k => !borrowed.Contains(k)));
        }

        /// <summary>
        /// Builds the stage list in flight order: earlier stages (possibly folded into one group),
        /// the now group, then upcoming stages.
        /// </summary>
        public IReadOnlyList<StageModel> Stages()
        {
            var list = new List<StageModel>();
            // With no live snapshot, each stage is listed expanded and foldable, with all its
            // checks.
            if (!Live)
            {
                // Снимка ещё нет — этапы показываются по списку проверок.
                foreach (CheckStage st in StageOrder)
                {
                    List<string> ks = KeysOf(st).ToList();
                    list.Add(Stage(st.ToString(), StageKind.Plain, StageName(st), false, true, null, false, null, Checks(ks.Count),
                        ks.Select(k => Row(k, null)).ToList(), foldable: true, checks: ks.Count));
                }
                return list;
            }
            // A finalized flight uses its own layout, so the live branches below don't apply.
            if (Final) return FinalStages();
            var cur = Current();
            // In Preflight (−1) every stage is upcoming; in Done (7) every stage is earlier. A
            // mapped phase's rank equals its own stage's rank.
            double rank = cur is { } c ? PhaseRank(c.phase) : PhaseRank(_s!.Phase);
            HashSet<string> borrowed = BorrowedKeys();
            // The current stage is excluded from both lists because it appears as the now group.
            // Since ranks of stage-less phases are fractional or outside 0..6, each stage falls
            // into exactly one of early, now or upcoming.
            List<CheckStage> early = StageOrder.Where(st => StageRank(st) < rank && cur?.stage != (CheckStage?)st).ToList();
            List<CheckStage> upcoming = StageOrder.Where(st => StageRank(st) > rank && cur?.stage != (CheckStage?)st).ToList();
            // Пропущенные этапы в свёрнутую группу не входят.
            List<CheckStage> seen = early.Where(st => !Unseen(st, borrowed)).ToList();
            // Only the first skipped stage gets the longer explanatory text; the following ones
            // get the short form.
            bool firstUnseen = true;
            var earlyStages = new List<StageModel>();
            foreach (CheckStage st in early)
            {
                // Checks borrowed into the now group are removed here, so they aren't shown twice.
                List<string> ks = KeysOf(st).Where(k => !borrowed.Contains(k)).ToList();
                if (Unseen(st, borrowed))
                {
                    // Этап пропущен: его проверки не наблюдались.
                    earlyStages.Add(Stage(st.ToString(), StageKind.Unseen, StageName(st), false, false, null, false, null,
                        Checks(ks.Count) + " · " + T(firstUnseen ? "checks.stage.unseenFirst" : "checks.stage.unseen"), Array.Empty<CheckRowModel>()));
                    firstUnseen = false;
                    continue;
                }
                // Earlier stages are closed until their id is toggled.
                bool open = _in.Toggled.Contains(st.ToString());
                // The second argument is the number of this stage's checks now shown in the now
                // group, which PastSummary appends as a "still judged" note.
                var (pass, remark) = PastSummary(ks, borrowed.Count(k => RuleEvaluator.StageOf(k) == st));
                // Rows are built only for an expanded stage.
                var rows = open ? ks.Select(k => Row(k, null)).ToList() : [];
                earlyStages.Add(Stage(st.ToString(), StageKind.Past, StageName(st), true, open, pass, true, remark, null, rows));
            }
            // Много пройденных этапов сворачиваются в одну раскрываемую группу.
            if (seen.Count > 3 || _in.CompactHeight && seen.Count > 1)
            {
                // Seen earlier stages fold into one group when there are more than three, or more
                // than one under a compact height; 2 seen stages with compact height fold, 2
                // without it don't. Skipped stages stay visible above the group, and the
                // individual past stages follow it only when the group is opened.
                bool open = _in.Toggled.Contains("past");
                // The group's figures cover all non-borrowed checks of the seen stages, so no
                // "still judged" note is added.
                List<string> all = seen.SelectMany(st => KeysOf(st)).Where(k => !borrowed.Contains(k)).ToList();
                var (pass, remark) = PastSummary(all, 0);
                var group = Stage("past", StageKind.PastGroup, T("checks.stage.pastGroup", ("count", seen.Count)), true, open, pass, true, remark, null, Array.Empty<CheckRowModel>());
                var unseenOnly = earlyStages.Where(m => m.Kind == StageKind.Unseen).ToList();
                list.AddRange(unseenOnly);
                list.Add(group);
                if (open) list.AddRange(earlyStages.Where(m => m.Kind == StageKind.Past));
            }
            else list.AddRange(earlyStages);
            // No now group before taxi-out or after Done.
            if (cur is not null)
            {
                // While the link is lost, the check count carries a paused note; during a
                // go-around the text shows climb limits instead.
                List<string> nowKeys = NowGroupKeys();
                // На уходе на второй круг вместо счёта — ограничения набора.
                string nowText = cur.Value.phase == Phase.GoAround
                    ? T("checks.stage.climbLimits")
                    : _lost ? $"{Checks(nowKeys.Count)} · {T("checks.stage.paused")}" : Checks(nowKeys.Count);
                // Rows that aren't judged, passed or upcoming, such as deviations and remarks,
                // sort first, then judged, passed and upcoming; OrderBy keeps check-list order
                // within each tier. Borrowed rows carry their own stage so the row can name it.
                var nowRows = nowKeys.Select(k => Row(k, borrowed.Contains(k) ? RuleEvaluator.StageOf(k) : (CheckStage?)null))
                    .OrderBy(r => r.StatusIcon == CheckIconKind.Judged ? 1 : r.StatusIcon == CheckIconKind.Passed ? 2 : r.StatusIcon == CheckIconKind.Upcoming ? 3 : 0).ToList();
                list.Add(Stage("now", StageKind.Now, cur.Value.label, false, true, null, false, null, nowText, nowRows));
            }
            foreach (CheckStage st in upcoming)
            {
                List<string> ks = KeysOf(st).ToList();
                // Only the Approach stage can show a reset note, set when any of its rows was
                // reset for another approach; such a stage is not foldable.
                bool reset = st == CheckStage.Approach && ks.Any(k => _v!.Rows[k].ApproachReset);
                bool open = _in.Toggled.Contains(st.ToString());
                string text = reset
                    ? T("checks.stage.reset", ("count", ks.Count(k => _v!.Rows[k].ApproachReset))) + " · " + T("checks.stage.again")
                    : Checks(ks.Count);
                // Rows are built only when the stage has been opened by a toggle.
                var rows = open ? ks.Select(k => Row(k, null)).ToList() : new List<CheckRowModel>();
                list.Add(Stage(st.ToString(), StageKind.Upcoming, StageName(st), true, open, null, false, null, text, rows, foldable: !reset, checks: ks.Count));
            }
            return list;
        }

        /// <summary>Результат: этапы в порядке полёта.</summary>
        List<StageModel> FinalStages()
        {
            // In the final layout, a stage with no remark appears as a past stage with its
            // summary; a stage with remarks appears as a plain stage listing only the failed
            // checks.
            var list = new List<StageModel>();
            foreach (CheckStage st in StageOrder)
            {
                List<string> keys = KeysOf(st).ToList();
                bool hasFail = keys.Any(IsFailed);
                // Toggling reverses the default: stages with remarks open unless toggled, and
                // clean stages stay closed unless toggled.
                bool open = hasFail != _in.Toggled.Contains(st.ToString());
                if (!hasFail)
                {
                    var (pass, remark) = PastSummary(keys, 0);
                    var rows = open ? keys.Select(k => Row(k, null)).ToList() : new List<CheckRowModel>();
                    // A clean stage is foldable only while closed.
                    list.Add(Stage(st.ToString(), StageKind.Past, StageName(st), true, open, pass, true, remark, null, rows, foldable: !open, checks: keys.Count));
                    continue;
                }
                // An opened stage with remarks lists only its failed checks.
                var stageRows = open ? keys.Where(IsFailed).Select(k => Row(k, null)).ToList() : new List<CheckRowModel>();
                list.Add(Stage(st.ToString(), StageKind.Plain, StageName(st), true, open, null, false, null, FinalStageText(keys), stageRows));
            }
            return list;
        }

        /// <summary>
        /// Подзаголовок этапа на результате: «N из M», замечания, НД.
        /// </summary>
        private string FinalStageText(IReadOnlyList<string> keys)
        {
            int passed = keys.Count(k => StatusOf(k) == CheckStatus.Passed);
            int remarks = keys.Count(k => StatusOf(k) == CheckStatus.Failed);
            int na = keys.Count(k => StatusOf(k) == CheckStatus.NotApplicable);
            // M is passed plus remarks, so pending and N/A checks leave the ratio; N/A gets its
            // own part, and zero parts are omitted.
            var parts = new List<string> { T("checks.stage.of", ("n", passed), ("m", passed + remarks)) };
            if (remarks > 0) parts.Add(T("checks.count.remarksN", ("count", remarks)));
            if (na > 0) parts.Add(T("checks.count.naN", ("count", na)));
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// «N из M» для пройденного этапа и число его проверок, ещё судимых сейчас;
        /// отдельно — замечания.
        /// </summary>
        private (string pass, string? remark) PastSummary(IReadOnlyList<string> keys, int borrowed)
        {
            int passed = keys.Count(k => StatusOf(k) == CheckStatus.Passed);
            int remarks = keys.Count(k => StatusOf(k) == CheckStatus.Failed);
            // Unlike the final stage text, the total here counts everything except N/A, so pending
            // and warning checks are included. Example: 3 passed, 1 failed, 1 pending and 1 N/A
            // give "3 of 5".
            int total = keys.Count(k => StatusOf(k) != CheckStatus.NotApplicable);
            string pass = T("checks.stage.of", ("n", passed), ("m", total));
            // With 2 borrowed checks, a "still judged" part is added after the ratio.
            if (borrowed > 0) pass += " · " + T("checks.stage.stillJudged", ("count", borrowed));
            return (pass, remarks > 0 ? T("checks.count.remarksN", ("count", remarks)) : null);
        }

        /// <summary>
        /// Count text for a stage subtitle, with the plural chosen by the localization string.
        /// </summary>
        static string Checks(int n) => T("checks.count.checks", ("count", n));

        /// <summary>
        /// The pass icon appears only when pass text exists; stage rows never carry whole-flight
        /// rows here, since only the narrow "whole" group fills those.
        /// </summary>
        static StageModel Stage(string id, StageKind kind, string name, bool expandable, bool expanded,
            string? pass, bool passIcon, string? remark, string? text, IReadOnlyList<CheckRowModel> rows, bool foldable = false, int checks = 0) =>
            new(id, kind, name, expandable, expanded, pass, passIcon && pass is not null, remark, text, rows,
                Array.Empty<WholeRowModel>(), foldable, checks);

        // --- «Весь полёт» ------------------------------------------------------

        /// <summary>Рулёжные фары включены или их проверка уже пройдена.</summary>
        private bool TaxiLightUsed() =>
            _s?.Cockpit.Taxi == true || _v?.Rows["taxi_lights"].Status == CheckStatus.Passed;

        /// <summary>Слово состояния строки.</summary>
        static string StatusWord(CheckStatus s, string key) => T(s switch
        {
            CheckStatus.Passed => "checks.status.passed",
            CheckStatus.Failed => "checks.status.remark",
            CheckStatus.NotApplicable => "checks.status.na",
            // У двух проверок после посадки идёт срок.
            CheckStatus.Warning when key is "taxiin_config" or "taxiin_spoilers" => "checks.status.clock",
            CheckStatus.Warning => "checks.status.afterLanding",
            _ => "checks.status.upcoming",
        });

        /// <summary>Пояснение, почему наблюдения нет (<see cref="NaReason"/>).</summary>
        private string NaText(string key, NaReason? why) => T(why switch
        {
            NaReason.ProfileOff => "checks.na.profileOff",
            NaReason.ChannelSilent when key == "taxi_lights" => "checks.na.taxiLightSilent",
            NaReason.ChannelSilent when key is "flaps_set" or "flaps_up" or "app_config" or "taxiin_config" => "checks.na.flapsSilent",
            NaReason.ChannelSilent when key == "taxiin_spoilers" => "checks.na.spoilersStuck",
            NaReason.ChannelSilent => "checks.na.silent",
            NaReason.LandingLightNotExposed => "checks.na.landingLight",
            NaReason.StageMissed => "checks.na.stageMissed",
            NaReason.RecordingEnded => "checks.na.recordingEnded",
            NaReason.GearFixed => "checks.na.gearFixed",
            NaReason.FlapsAsDesired => "checks.na.flapsAsDesired",
            NaReason.TaxiInEndedEarly => "checks.na.taxiInEndedEarly",
            _ => "checks.na.unknown",
        });

        /// <summary>Самолёт уже побывал в воздухе.</summary>
        private bool Airborne => _s is { } s && s.PhasesSeen.Any(p => p is >= Phase.InitialClimb and <= Phase.InitialApproach or Phase.GoAround);

        /// <summary>
        /// Once finalized, the note is the General checks' "N of M", with N/A left out of M; before
        /// that it depends on whether the aircraft has been airborne.
        /// </summary>
        public string? WholeNote()
        {
            if (Final)
            {
                // General checks are taken from the full list, not the visible keys.
                var g = KeysOf(CheckStage.General).ToList();
                int passed = g.Count(k => StatusOf(k) == CheckStatus.Passed);
                return T("checks.stage.of", ("n", passed), ("m", g.Count(k => StatusOf(k) != CheckStatus.NotApplicable)));
            }
            return T(Airborne ? "checks.whole.note" : "checks.whole.noteBefore");
        }

        /// <remarks>
        /// В узкой колонке в воздухе показывается число ещё не решённых общих проверок.
        /// </remarks>
        public string? WholeNarrowNote()
        {
            // General checks not yet decided, pending or in warning.
            int undecided = KeysOf(CheckStage.General).Count(k => StatusOf(k) is CheckStatus.Pending or CheckStatus.Warning);
            // In the air before the final verdict, the narrow header shows how many General checks
            // are still undecided; otherwise it shows the same note as the wide layout.
            return !Final && Airborne
                ? T("checks.whole.narrow", ("count", undecided))
                : WholeNote();
        }

        /// <summary>
        /// One row for each General check, in check-list order.
        /// </summary>
        public IReadOnlyList<WholeRowModel> WholeRows()
        {
            var list = new List<WholeRowModel>();
            foreach (string key in KeysOf(CheckStage.General))
            {
                CheckStatus status = StatusOf(key);
                string title = Title(key);
                // General checks count as being watched only while live, not final, and after the
                // aircraft has been airborne; before that their open rows read as upcoming.
                bool judgedWindow = Live && !Final && Airborne;
                string? value = null, unit = null;
                // Only pitch, bank and g-force show a live value, and only while judged now with
                // the link up.
                if (judgedWindow && !_lost && JudgedNow(key) && key is "pitch_max" or "bank_max" or "gforce_max")
                {
                    CheckReading? rdg = CheckReadings.Of(key, _s!);
                    if (rdg is not null) { value = rdg.Value; unit = rdg.Unit; }
                }
                (CheckIconKind icon, string? statusText, Tone tone) = status switch
                {
                    CheckStatus.Passed => (CheckIconKind.Passed, T("checks.status.passed"), Tone.Success),
                    CheckStatus.Failed => (CheckIconKind.Remark, T("checks.status.remark"), Tone.Error),
                    CheckStatus.NotApplicable => (CheckIconKind.NotApplicable, T("checks.status.na"), Tone.Tertiary),
                    CheckStatus.Warning when IsDeviation(key) => (CheckIconKind.Deviation, T("checks.status.deviation"), Tone.Warning),
                    _ when judgedWindow => (CheckIconKind.Judged, null, Tone.Accent),
                    _ => (CheckIconKind.Upcoming, T("checks.status.upcoming"), Tone.Secondary),
                };
                // Title tone is Text for N/A rows and Secondary for all others.
                list.Add(new WholeRowModel(key, icon, title, status == CheckStatus.NotApplicable ? Tone.Text : Tone.Secondary, value, unit, statusText, tone));
            }
            return list;
        }

        // --- «Измерения» -------------------------------------------------------

        /// <summary>
        /// «Измерения» по кабине: огни, механизация, шасси и ответчик из снимка.
        /// </summary>
        public IReadOnlyList<CockpitItemModel> Cockpit()
        {
            // A null lamp state reads as no data rather than off.
            CockpitItemModel Lamp(string name, bool? on) => new(T(name),
                on is null ? NoData() : T(on.Value ? "check.obs.on" : "check.obs.off"), on);

            // Нет связи или снимка — в каждом пункте «нет данных».
            ValdaTec.Flight.CockpitView? cockpit = _lost || _anySnap is null ? null : _anySnap.Cockpit;
            // With a lost link or no snapshot, all nine items read no data, so stale lamp states
            // aren't shown.
            if (cockpit is null)
                return new[] { "checks.seen.nav", "checks.seen.beacon", "checks.seen.landing",
                        "checks.seen.taxi", "checks.seen.strobe", "checks.seen.flaps",
                        "checks.seen.gear", "checks.seen.spoilers", "checks.seen.xpdr" }
                    .Select(k => new CockpitItemModel(T(k), NoData())).ToList();

            // From here the cockpit comes from the board snapshot, which exists even when the
            // screen isn't live.
            var c = cockpit;
            // On approach, rollout and taxi-in, spoilers show deployment, counting as extended
            // from 5 %, so 4 % reads as retracted. In other phases they show the armed state, or
            // no data when unknown.
            CockpitItemModel spoilers = _anySnap!.Phase is Phase.Approach or Phase.TaxiIn or Phase.Rollout
                ? new(T("checks.seen.spoilers"), T(c.SpoilersPct >= 5 ? "checks.seen.extended" : "check.obs.gearUp"), c.SpoilersPct >= 5)
                : new(T("checks.seen.spoilers"), c.SpoilersArmed is null ? NoData() : T(c.SpoilersArmed.Value ? "cockpit.armed" : "cockpit.disarmed"), c.SpoilersArmed);

            // Names of cockpit items to mark with a warning; filled only while live and before the
            // final verdict.
            var hot = new HashSet<string>();
            // Every live check maps to its cockpit item, so an item is flagged whenever any mapped
            // check among the shown keys deviates or is judged now. Keys with no item map to
            // an empty string, which no item uses.
            if (Live && !Final && _s is not null)
                foreach (string k in _keys.Where(p => IsDeviation(p) || JudgedNow(p)))
                    hot.Add(k switch
                    {
                        "xpdr_code_set" or "transponder_on" => "checks.seen.xpdr",
                        "taxiin_config" or "flaps_set" or "flaps_up" or "app_config" => "checks.seen.flaps",
                        "app_spoilers" or "taxiin_spoilers" => "checks.seen.spoilers",
                        "gear_up" => "checks.seen.gear",
                        "takeoff_lights" or "landing_light_on" or "landing_light_off" => "checks.seen.landing",
                        _ => "",
                    });
            // Returns a copy with Warn set, and leaves the item unchanged when it isn't hot.
            CockpitItemModel Flag(string key, CockpitItemModel m) => hot.Contains(key) ? m with { Warn = true } : m;

            // Nav, beacon, taxi and strobe lamps never get a warning mark. Flaps show the rounded
            // percent and count as set from 0.5 %, so 0.4 reads "0 %" and off.
            return
            [
                Lamp("checks.seen.nav", c.Nav),
                Lamp("checks.seen.beacon", c.Beacon),
                Flag("checks.seen.landing", Lamp("checks.seen.landing", c.Landing)),
                Lamp("checks.seen.taxi", c.Taxi),
                Lamp("checks.seen.strobe", c.Strobe),
                Flag("checks.seen.flaps", new CockpitItemModel(T("checks.seen.flaps"), Math.Round(c.FlapsPct).ToString("0") + " %", c.FlapsPct >= 0.5)),
                Flag("checks.seen.gear", new CockpitItemModel(T("checks.seen.gear"), T(c.GearDown ? "cockpit.gearDown" : "cockpit.gearUp"), c.GearDown)),
                Flag("checks.seen.spoilers", spoilers),
                Flag("checks.seen.xpdr", new CockpitItemModel(T("checks.seen.xpdr"), c.XpdrOn == true ? T("checks.seen.xpdrOn", ("mode", CheckReadings.XpdrMode(c))) : CheckReadings.XpdrMode(c), c.XpdrOn)),
            ];
        }

        // --- Колонка: полоска и бейдж ------------------------------------------

        public (StripModel strip, BadgeModel badge) StripAndBadge(BoardModel board)
        {
            // The badge's remark count includes prior violations, since it goes through StatusOf.
            int remarks = _keys.Count(k => StatusOf(k) == CheckStatus.Failed);
            // The badge appears only off the checks page; it reuses the board timer when the board
            // is showing a deviation.
            string? badge = _in.OnChecksPage ? null : board.Kind == BoardKind.Deviation ? board.Timer : null;
            // When the board shows something else, such as the lost-link board, the badge falls
            // back to the deviation with the least time left.
            if (badge is null && !_in.OnChecksPage && Live && !Final)
            {
                string? dev = _keys.Where(IsDeviation).OrderBy(DebounceNow).FirstOrDefault();
                if (dev is not null) badge = Seconds(DebounceNow(dev));
            }
            var badgeModel = new BadgeModel(badge is null ? null : badge + " " + T("checks.unit.s"), remarks);
            // The strip starts empty; monitoring shows its strip unless the monitoring page is
            // already open.
            StripModel strip = new StripModel(StripKind.None, null, null, null);
            if (_in.Source == CheckSource.Monitoring && !_in.OnMonitoringPage)
                strip = new StripModel(StripKind.Monitoring, null, T("checks.strip.monitoring"), null);
            // Off the checks page, a live deviation or a fresh remark replaces the monitoring
            // strip.
            if (!_in.OnChecksPage && Live && !Final)
            {
                string? dev = _keys.Where(IsDeviation).OrderBy(DebounceNow).FirstOrDefault();
                if (dev is not null)
                {
                    CheckReading? r = CheckReadings.Of(dev, _s!);
                    // A reading with a unit gives "now value unit", one without gives its
                    // observation, and a missing reading gives an empty note.
                    string note = r is null ? "" : r.Unit.Length > 0 ? T("checks.note.now", ("v", r.Value + " " + r.Unit)) : r.Obs;
                    strip = new StripModel(StripKind.Deviation, T("checks.status.deviation"),
                        Title(dev) + " · " + note,
                        Seconds(DebounceNow(dev)) + " " + T("checks.unit.s"));
                }
                else if (_v!.LastRemarkKey is { } lk && _keys.Contains(lk) && _v.LastRemarkAt is { } remarkAt && (_in.Now - remarkAt).TotalSeconds < RemarkHoldSeconds)
                {
                    // As on the board, the remark strip shows the value from the verdict snapshot
                    // when there is one.
                    CheckRowInfo row = _v.Rows[lk];
                    strip = new StripModel(StripKind.Remark, T("checks.status.remark"),
                        Title(lk) + " · " + CheckReadings.AtVerdict(lk, row.AtVerdict ?? _s!), null);
                }
            }
            // The home page gets a summary strip only when nothing else claimed the strip and the
            // source isn't monitoring.
            if (strip.Kind == StripKind.None && _in.OnHomePage && _in.Source != CheckSource.Monitoring)
                strip = Summary(remarks);
            return (strip, badgeModel);
        }

        /// <summary>
        /// Strip summary for the home page: the flight state, followed by a mention of the remarks
        /// when there are any.
        /// </summary>
        private StripModel Summary(int remarks)
        {
            // Without live data, the strip says checks haven't started.
            if (!Live) return new StripModel(StripKind.Summary, T("checks.strip.word"), T("checks.summary.notStarted"), null, true);
            string status;
            if (!Final)
            {
                var cur = Current();
                status = cur is { } c ? T("checks.summary.live", ("stage", c.label)) : T("checks.summary.liveNoStage");
            }
            else if (!_in.Filed)
            {
                // A pending auto-submit shows its countdown in seconds.
                if (_in.AutoSubmitIn is { } sec)
                    status = T("checks.summary.finishedIn", ("count", sec));
                else
                    status = T("checks.summary.finished");
            }
            else
            {
                status = T("checks.summary.filed");
            }
            // With no remarks, the strip carries only the state text.
            if (remarks == 0) return new StripModel(StripKind.Summary, T("checks.strip.word"), status, null, false);
            // The most recent remark is named when it is still visible and failed; otherwise the
            // first failed key in list order. First() always finds one here, because remarks is
            // counted over the same keys with the same StatusOf.
            string firstRemark = _v?.LastRemarkKey is { } lk && _keys.Contains(lk) && StatusOf(lk) == CheckStatus.Failed
                ? lk : _keys.First(k => StatusOf(k) == CheckStatus.Failed);
            string first = Title(firstRemark);
            // The title is lowercased at its first letter, using the UI culture, so it reads
            // inside the sentence.
            if (first.Length > 0) first = char.ToLower(first[0], Loc.Culture) + first[1..];
            // One remark uses a separate phrasing without a count.
            string second = remarks == 1
                ? T("checks.summary.oneRemark", ("title", first))
                : T("checks.summary.remarks", ("count", remarks), ("title", first));
            return new StripModel(StripKind.Summary, T("checks.strip.word"), status + " " + second, null, false);
        }

        /// <summary>
        /// Shared "no data" text for the cockpit items.
        /// </summary>
        internal static string NoData() => T("check.obs.noData");
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Localization;

namespace ValdaTec.Flight;

public sealed record CheckBoardView(
    int Version,
    CheckSnapshot Snapshot,
    DateTime SnapshotAt,
    IReadOnlyDictionary<string, CheckRowInfo> Rows,
    CheckSummary Summary,
    string LastRemarkKey,
    DateTime? LastRemarkAt);

public sealed record FiledChecks(
    CheckBoardView View,
    string FlightNumber,
    string DepartureIcao,
    string ArrivalIcao,
    string AircraftType,
    bool IsFree,
    string FreeRoute);

/// <summary>
/// Snapshot read model for the checklist UI. All mutation happens inside
/// RuleEvaluator event/tick callbacks; views read a copied view under the
/// lock. No I/O or Dispatcher work inside the lock.
/// </summary>
public sealed class CheckBoard
{
    // Caps full-snapshot allocations to ~4/sec at tick rate; a new verdict
    // marks the board dirty so the next tick snapshots it for AtVerdict.
    private const double SnapshotEverySeconds = 0.25;

    private readonly object _lock = new();
    private readonly Dictionary<string, CheckRowInfo> _rows = [];
    /// <summary>
    /// Keys that got a verdict since the last snapshot. The next snapshot taken in OnTick is stored
    /// into their AtVerdict, and then the set is cleared.
    /// </summary>
    private readonly HashSet<string> _verdictPending = [];
    private readonly RuleEvaluator _rules;
    /// <summary>
    /// Injectable clock used for every row timestamp and for _snapshotAt. The constructor falls
    /// back to local DateTime.Now.
    /// </summary>
    private readonly Func<DateTime> _now;

    private CheckSnapshot _snapshot;
    private DateTime _snapshotAt;
    private CheckSummary _summary;
    private string _lastRemarkKey;
    private DateTime? _lastRemarkAt;
    private int _version;
    /// <summary>
    /// Starts true so that the first tick always takes a snapshot.
    /// </summary>
    private bool _dirty = true;

    public CheckBoard(RuleEvaluator rules, Func<DateTime>? now = null)
    {
        _rules = rules;
        _now = now ?? (() => DateTime.Now);
        // Seeds one Pending row per known key, because OnCheck indexes _rows[c.Key] directly and a
        // key that was not seeded here would throw.
        foreach (string key in RuleEvaluator.CheckKeys)
            _rows[key] = new CheckRowInfo(key, CheckStatus.Pending, false, null, null, null, false, null);
        rules.CheckChanged += OnCheck;
        rules.ChecksFinalized += OnFinal;
        rules.LiveTick += OnTick;
    }

    public RuleEvaluator Rules => _rules;

    /// <summary>
    /// Copies the row dictionary under the lock, so later row writes in OnCheck do not show up in a
    /// view that was already returned. The rows are records and are not mutated in place; the
    /// snapshot and summary references are passed through as they are.
    /// </summary>
    public CheckBoardView Read()
    {
        lock (_lock)
            return new CheckBoardView(_version, _snapshot, _snapshotAt,
                new Dictionary<string, CheckRowInfo>(_rows), _summary, _lastRemarkKey, _lastRemarkAt);
    }

    private void OnCheck(CheckChange c)
    {
        lock (_lock)
        {
            var row = _rows[c.Key];
            DateTime now = _now();
            // A reset clears the warning, recovery, failure and verdict marks, and sets
            // ApproachReset. It queues no verdict.
            if (c.Reset)
            {
                _rows[c.Key] = row with
                {
                    Status = c.Status,
                    Soft = false,
                    RecoveredAt = null,
                    FailedAt = null,
                    ApproachReset = true,
                    AtVerdict = null,
                };
            }
            else if (c.Final)
            {
                // RevisedFrom stays null when a Pending check settles as Passed or NotApplicable,
                // since that is a first verdict. Any other final change keeps the prior status;
                // for example, Warning to Failed stores Warning.
                _rows[c.Key] = row with
                {
                    Status = c.Status,
                    Soft = false,
                    RevisedFrom = (c.Was == CheckStatus.Pending
                                   && c.Status is CheckStatus.Passed or CheckStatus.NotApplicable)
                        ? null
                        : c.Was,
                };
                _verdictPending.Add(c.Key);
            }
            else
            {
                // A warning with no countdown is a soft warning.
                bool soft = c.Status == CheckStatus.Warning && c.SecondsLeft == null;
                DateTime? recoveredAt = row.RecoveredAt;
                // RecoveredAt is set only when a countdown warning (a row that was not soft) drops
                // back to Pending or Passed. Otherwise the earlier value is carried over.
                if (c.Was == CheckStatus.Warning && !row.Soft
                    && c.Status is CheckStatus.Pending or CheckStatus.Passed)
                    recoveredAt = now;
                DateTime? failedAt = row.FailedAt;
                if (c.Status == CheckStatus.Failed)
                {
                    failedAt = now;
                    _lastRemarkKey = c.Key;
                    _lastRemarkAt = now;
                }

                _rows[c.Key] = row with
                {
                    Status = c.Status,
                    Soft = soft,
                    RecoveredAt = recoveredAt,
                    FailedAt = failedAt,
                    ApproachReset = row.ApproachReset && c.Status == CheckStatus.Pending,
                };
                if (c.Status is CheckStatus.Passed or CheckStatus.Failed)
                    _verdictPending.Add(c.Key);
            }
            // Marks the board dirty so the next tick snapshots right away, even inside the 0.25 s
            // window.
            _dirty = true;
        }
    }

    private void OnFinal(CheckSummary s)
    {
        lock (_lock)
        {
            _summary = s;
            _dirty = true;
        }
    }

    private void OnTick()
    {
        lock (_lock)
        {
            // Skips the tick when there is a snapshot, nothing has changed, and the pause state is
            // the same, provided the board is either paused or less than SnapshotEverySeconds of
            // live time has passed. For example, with old.T = 10.0, a LiveTime of 10.2 is skipped
            // and 10.3 takes a new snapshot.
            bool paused = _rules.IsPaused;
            if (_snapshot is { Paused: var wasPaused } old
                && !_dirty && wasPaused == paused
                && (paused || RulesLiveTime() - old.T < SnapshotEverySeconds))
                return;
            var next = _rules.Snapshot();
            // On a null snapshot the tick returns early, leaving _dirty and the pending verdicts
            // for a later tick.
            if (next == null) return;
            // While paused, the previous snapshot is reused with Paused set, so the displayed
            // values freeze. Without a previous snapshot, the fresh one is used as it is.
            if (paused && _snapshot is { } s)
                next = s with { Paused = true };
            _snapshot = next;
            _snapshotAt = _now();
            foreach (string key in _verdictPending)
                _rows[key] = _rows[key] with { AtVerdict = next };
            _verdictPending.Clear();
            _dirty = false;
            // The version advances only when a snapshot is taken, so row changes become visible
            // under the next version.
            _version++;
        }
    }

    private double RulesLiveTime() => _rules.LiveTime;
}

/// <summary>
/// Append-only check log, written through the UI log callback. The final
/// summary uses the passed, failed and not-applicable lists of RuleEvaluator.
/// </summary>
public sealed class CheckJournal
{
    /// <summary>
    /// Compared against the CheckChange T values, so the window is measured on the same clock as
    /// c.T.
    /// </summary>
    private const double RepeatQuietSeconds = 60;

    private readonly RuleEvaluator _rules;
    private readonly Action<string> _write;
    /// <summary>
    /// Holds the T at which each countdown warning was last written. A reset does not clear it, so
    /// the quiet window also spans resets.
    /// </summary>
    private readonly Dictionary<string, double> _warnShownAt = new();
    private readonly HashSet<string> _warnMuted = [];  // warning suppressed in the quiet window
    private readonly HashSet<string> _softShown = [];  // soft "not yet met" note already written

    public CheckJournal(RuleEvaluator rules, Action<string> write)
    {
        _rules = rules;
        _write = write;
        rules.CheckChanged += OnCheck;
        rules.ChecksFinalized += OnFinal;
        rules.CockpitChanged += OnCockpit;
    }

    private void OnCheck(CheckChange c)
    {
        // A reset forgets the muted and soft-note marks, so the next recovery or soft note for
        // that key is judged afresh.
        if (c.Reset)
        {
            _warnMuted.Remove(c.Key);
            _softShown.Remove(c.Key);
            return;
        }
        string title = _rules.CheckTitle(c.Key);
        if (c.Final) { OnFinalChange(c, title); return; }
        switch (c.Status)
        {
            case CheckStatus.Warning when c.SecondsLeft is { } left:
                _softShown.Remove(c.Key);
                // A countdown warning is written at most once per 60 s for each key. A suppressed
                // one is remembered in _warnMuted so that its recovery is also silent. For
                // example, a warning written at T = 100 and repeated at T = 130 is muted, and a
                // return to Pending at T = 131 writes nothing.
                if (_warnShownAt.TryGetValue(c.Key, out double at) && c.T - at < RepeatQuietSeconds)
                {
                    // Quiet window: the log doesn't nag.
                    _warnMuted.Add(c.Key);
                    break;
                }
                _warnShownAt[c.Key] = c.T;
                _warnMuted.Remove(c.Key);
                // Rounds up, so 2.1 s left is shown as 3.
                int sec = (int)Math.Ceiling(left);
                _write(c.Observed == null
                    ? Loc.T("check.log.warnNoObs", ("title", title), ("sec", sec))
                    : Loc.T("check.log.warn", ("title", title), ("now", c.Observed), ("sec", sec)));
                break;
            // A warning without a countdown is soft. Marking it here keeps a later return to
            // Pending from being logged as a recovery.
            case CheckStatus.Warning:
                _softShown.Add(c.Key);
                _write(Loc.T("check.log.unsure", ("title", title), ("now", c.Observed ?? "")));
                break;
            // A return to Pending is logged only after a countdown warning that was actually
            // written.
            case CheckStatus.Pending when c.Was == CheckStatus.Warning && !_softShown.Contains(c.Key):
                if (!_warnMuted.Remove(c.Key))
                    _write(Loc.T("check.log.recovered", ("title", title)));
                break;
            // Pending has no honest echo: some checks return to it the same fold.
            case CheckStatus.Passed:
                _softShown.Remove(c.Key);
                _write(Loc.T("check.log.pass", ("title", title)));
                break;
            case CheckStatus.Failed:
                _softShown.Remove(c.Key);
                _warnMuted.Remove(c.Key);
                _write(c.Observed == null
                    ? Loc.T("check.log.failNoObs", ("title", title))
                    : Loc.T("check.log.fail", ("title", title), ("now", c.Observed)));
                break;
            case CheckStatus.NotApplicable:
                _write(Loc.T("check.log.na", ("title", title)));
                break;
        }
    }

    // A final verdict: a first pass or not-applicable is not logged; any
    // other verdict is written with its mark.
    private void OnFinalChange(CheckChange c, string title)
    {
        if (c.Was == CheckStatus.Pending && c.Status is CheckStatus.Passed or CheckStatus.NotApplicable)
            return;
        (string mark, string verdict) = c.Status switch
        {
            CheckStatus.Passed => ("✓", "check.verdict.passed"),
            CheckStatus.Failed => ("✗", "check.verdict.failed"),
            _ => ("·", "check.verdict.na"),
        };
        _write(Loc.T("check.log.final", ("mark", mark), ("title", title), ("verdict", Loc.T(verdict))));
    }

    private void OnFinal(CheckSummary s)
    {
        // The total leaves out not-applicable checks. For example, 3 passed, 1 failed and 2 not
        // applicable gives passed 3 and total 4.
        int total = s.Passed.Count + s.Failed.Count;
        string line = Loc.T("check.log.summary", ("passed", s.Passed.Count), ("total", total));
        if (s.Failed.Count > 0)
            line += Loc.T("check.log.summaryFailed", ("list", string.Join("; ", s.Failed.Select(_rules.CheckTitle))));
        if (s.NotApplicable.Count > 0)
            line += Loc.T("check.log.summaryNa", ("list", string.Join("; ", s.NotApplicable.Select(_rules.CheckTitle))));
        _write(line);
    }

    private void OnCockpit(IReadOnlyList<CockpitChange> changes)
    {
        if (changes.Count == 0) return;
        // The first change decides the form: an initial batch is written as one combined line, and
        // any other batch is written as one line per change.
        if (changes[0].Initial)
            _write(Loc.T("cockpit.seen",
                ("list", string.Join(" · ", changes.Select(c => ItemName(c.Item) + " " + State(c))))));
        else foreach (CockpitChange c in changes)
            _write(Loc.T("cockpit.change",
                ("item", Capitalize(ItemName(c.Item))), ("state", State(c))));
    }

    /// <summary>
    /// Every item not listed here, Transponder included, maps to the transponder key.
    /// </summary>
    private static string ItemName(CockpitItem item) => Loc.T(item switch
    {
        CockpitItem.NavLight => "cockpit.nav",
        CockpitItem.BeaconLight => "cockpit.beacon",
        CockpitItem.TaxiLight => "cockpit.taxi",
        CockpitItem.LandingLight => "cockpit.landing",
        CockpitItem.StrobeLight => "cockpit.strobe",
        CockpitItem.Flaps => "cockpit.flaps",
        CockpitItem.Gear => "cockpit.gear",
        CockpitItem.SpoilersArmed => "cockpit.spoilers",
        _ => "cockpit.xpdr",
    });

    /// <summary>
    /// A missing flap percent is shown as 0. For the other items, a null On is shown as the off, up
    /// or disarmed state.
    /// </summary>
    private static string State(CockpitChange c) => c.Item switch
    {
        CockpitItem.Flaps => Loc.T("cockpit.pct", ("v", (int)Math.Round(c.Percent ?? 0))),
        CockpitItem.Gear => Loc.T(c.On == true ? "cockpit.gearDown" : "cockpit.gearUp"),
        CockpitItem.SpoilersArmed => Loc.T(c.On == true ? "cockpit.armed" : "cockpit.disarmed"),
        CockpitItem.Transponder => Loc.T(c.On == true ? "cockpit.xpdrOn" : "cockpit.xpdrOff"),
        _ => Loc.T(c.On == true ? "check.obs.on" : "check.obs.off"),
    };

    /// <summary>
    /// Uppercases only the first character, using Loc.Culture. An empty name is returned unchanged.
    /// </summary>
    private static string Capitalize(string s)
        => s.Length == 0 ? s : char.ToUpper(s[0], Loc.Culture) + s[1..];
}

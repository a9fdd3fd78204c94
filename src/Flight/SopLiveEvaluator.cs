using ValdaTec.Api;

namespace ValdaTec.Flight;

/// <summary>
/// Incremental evaluation of the versioned SOP snapshot on filtered one-second flight rows.
/// </summary>
public sealed class SopLiveEvaluator
{
    private readonly SopSnapshotDto _snapshot;
    private readonly List<State> _states;
    private double? _lastT;
    private bool _lastPaused;
    private double _observed;
    private double _gaps;
    private readonly bool _unknownPrefix;
    private double? _priorCoverage;
    private bool _captureIncomplete;
    private const double TakeoffGraceSec = 15d;
    private double? _takeoffT;
    private bool _departureResolved;

    public void MarkIncomplete() => _captureIncomplete = true;

    /// <summary>
    /// The flight log dropped telemetry without recording a pause, so nothing
    /// distinguishes brief recovery steadiness from the retained settled state. Every
    /// run restarts its full hold, and the outcome is marked incomplete.
    /// Committed failures, which carry their own evidence, survive.
    /// </summary>
    internal void BreakForRecoveryGap()
    {
        _captureIncomplete = true;
        foreach (var s in _states)
            s.ResetRun();
    }

    // Carried across a persisted resume: coverage and the per-rule observations and verdicts.
    public SopLiveEvaluator(SopSnapshotDto snapshot, SopAssessmentDto? prior = null, bool resumed = false)
    {
        _snapshot = snapshot.Freeze();
        _states = [.. _snapshot.Policy.Rules.Select(r => new State(r))];
        // Resumed without a prior: what happened before the resume is unknown, so no
        // rule can pass on complete coverage.
        _unknownPrefix = resumed && prior == null;
        _priorCoverage = resumed ? prior?.CoveragePct : null;
        foreach (var state in _states)
        {
            var r = prior?.Rules.FirstOrDefault(r => r.Id == state.Rule.Id);
            if (r == null) continue;
            state.Observed = r.ObservedSeconds;
            state.Violating = r.ViolatingSeconds;
            state.Failed = r.Status == "fail";
            state.Missing = r.Status == "unknown" && r.Reason == "missingChannel";
            state.PhaseSeen = r.ObservedSeconds > 0;
        }
    }

    public DepartureRunwayCorridor? Departure { get; set; }

    public void Feed(double?[] sample, bool onRunway = false, double lat = 0, double lon = 0)
    {
        // A row is dropped without touching any state unless it has all 16 channels, a finite time
        // and a phase, and a time strictly later than the last accepted row. Repeated or
        // out-of-order rows therefore never count twice.
        if (sample.Length != 16 || sample[0] is not { } t || sample[1] is not { } p ||
            !double.IsFinite(t) || _lastT is { } prev && t <= prev)
            return;
        // A row counts as paused when every channel after time and phase is null.
        var paused = sample.Skip(2).All(v => v is null);
        // No gap is booked during or right after a pause; one second of spacing is expected.
        double gap = paused || _lastPaused || _lastT is null ? 0 : Math.Max(0, t - _lastT.Value - 1);
        // Spacing jitter of half a second or less is neither booked nor allowed to break runs.
        if (gap > 0.5) _gaps += gap;
        if (!paused) _observed++;
        var phase = Enum.IsDefined((Phase)(int)p) ? ((Phase)(int)p).ToString() : null;
        if (phase == "Takeoff" && !paused) _takeoffT ??= t;
        // Departure resolution runs on the first unpaused row in any known phase past the ground
        // phases, and only once. Rows with an unknown phase never trigger it.
        bool resolving = !_departureResolved && !paused
            && phase is not (null or "Preflight" or "TaxiOut" or "Takeoff");
        foreach (var state in _states)
        {
            var r = state.Rule;
            if (r.Kind == "taxiSpeed")
            {
                // This is re-read on every row, so taxi runs are held for the corridor only while
                // a corridor is set and departure is still unresolved.
                state.HoldForLiftoff = Departure != null && !_departureResolved;
                // A pending taxi breach becomes a failure once more than 15 s pass after its run
                // ended without a takeoff roll dropping it.
                if (state.PendingEnd is { } pe && t - pe > TakeoffGraceSec)
                    state.CommitPending();
                if (phase is "Takeoff" or "InitialClimb")
                    state.DropRoll();
                if (resolving && Departure != null)
                    state.ResolveHeld(Departure, _takeoffT);
            }
            // A rule with no phases is never treated as approach-only.
            bool approachOnly = r.Phases.Count > 0 && r.Phases.All(p2 => p2 is "InitialApproach" or "Approach");
            if (phase == "GoAround" && approachOnly)
            {
                // An approach SOP is interrupted when the aircraft leaves the approach. The
                // observations so far, committed breaches included, are discarded instead of
                // being carried onto the next approach.
                state.Violating = state.Observed = 0;
                state.ResetRun();
                state.PhaseSeen = state.Missing = state.Failed = false;
                state.Interrupted = true;
                continue;
            }
            // Both pause and an unknown phase end the run, so a run never spans unobserved time.
            if (paused || phase is null || !r.Phases.Contains(phase))
            {
                state.ResetRun();
                continue;
            }
            if (r.Kind == "taxiSpeed" && onRunway)
            {
                // On the runway a taxi run ends.
                state.ResetRun();
                continue;
            }
            state.PhaseSeen = true;
            if (gap > 0.5)
            {
                // A gap is unobserved, so a run does not continue across it.
                state.ResetRun();
            }
            // Height channel index 4 is used for "baro", 3 for "afe", and 2 for any other
            // reference.
            var height = sample[r.HeightReference == "baro" ? 4 : r.HeightReference == "afe" ? 3 : 2];
            if (r.MinHeightFt != null || r.MaxHeightFt != null)
            {
                if (height == null)
                {
                    state.Missing = true;
                    state.ResetRun();
                    continue;
                }
                if (r.MinHeightFt != null && height < r.MinHeightFt || r.MaxHeightFt != null && height > r.MaxHeightFt)
                {
                    // Outside the height band the rule does not apply; the hold restarts on re-entry.
                    state.ResetRun();
                    continue;
                }
            }
            var value = Value(r.Kind, sample);
            if (value == null || !double.IsFinite(value.Value))
            {
                state.Missing = true;
                state.ResetRun();
                continue;
            }
            state.Observed++;
            // A rule with Expected compares the value exactly with 1 or 0. Otherwise Min and Max
            // are each optional bounds, and a rule with neither never exceeds.
            bool exceeded = r.Expected is { } expected
                ? value != (expected ? 1 : 0)
                : r.Min is { } min && value < min || r.Max is { } max && value > max;
            if (!exceeded)
            {
                // Within limits: any run of exceedance ends here.
                state.ResetRun();
                continue;
            }
            state.RunStarted ??= t;
            // The first exceeding row gives 0, so a HoldSec of 0 fails on that row.
            var within = t - state.RunStarted!.Value;
            if (r.Kind == "taxiSpeed" && phase == "TaxiOut")
            {
                // Taxi-out runs are deferred until the takeoff roll or the departure
                // runway decides whether they count.
                state.RunDeferred = true;
                state.RunLast = t;
                if (state.HoldForLiftoff)
                {
                    // Keep the positions so the run can be checked against the corridor
                    // once it is known.
                    ((state.DeferredRun ??= [])).Add((t, lat, lon));
                }
            }
            else if (within >= r.HoldSec)
            {
                state.Failed = true;
                // Only the growth since the last commit is added. With HoldSec 3 and a run
                // starting at t=10, t=13 adds 3, t=14 adds 1 more, and so on.
                state.Violating += within - state.RunCommitted;
                state.RunCommitted = within;
            }
        }
        // The flag is set after the loop so that every taxi rule resolves its held runs on the
        // same row.
        if (resolving)
            _departureResolved = true;
        _lastT = t;
        _lastPaused = paused;
    }

    public static double? ReadValue(string kind, double?[] s) => Value(kind, s);

    // Channel indices on the canonical array: 5 surface GS, 6 IAS, 7/8 pitch/bank,
    // 9 vertical speed, 11..13 gear/flaps/spoilers, 14/15 light state/availability bits.
    private static double? Value(string kind, double?[] s) => kind switch
    {
        "pitch" => s[7],
        "bank" => s[8] is { } b ? Math.Abs(b) : null,
        "taxiSpeed" => s[5],
        "approachSpeed" => s[6],
        "approachSinkRate" => s[9] is { } v ? Math.Max(0, -v) : null,
        "gearDown" => s[11],
        "flapsPercent" => s[12],
        "spoilersArmed" => s[13],
        "navLights" => LightValue(1, s),
        "beaconLights" => LightValue(2, s),
        "landingLights" => LightValue(4, s),
        "taxiLights" => LightValue(8, s),
        _ => null,
    };

    // A light reads only when the airframe advertises it; otherwise the value is missing.
    private static double? LightValue(int bit, double?[] s) =>
        s[14] is { } states && s[15] is { } avail && ((int)avail & bit) != 0
            ? ((int)states & bit) != 0 ? 1d : 0d
            : null;

    public SopAssessmentDto Assessment
    {
        get
        {
            // Coverage is observed seconds over observed seconds plus gap seconds. 90 observed and
            // 10 in gaps gives 90.
            double coverage = _observed > 0 ? 100 * _observed / (_observed + _gaps) : 0;
            // After a resume, coverage can never exceed what was carried over.
            if (_priorCoverage is { } c) coverage = Math.Min(coverage, c);
            // Below 95 % coverage no rule can pass, though failures still stand.
            bool incomplete = _captureIncomplete || _unknownPrefix || coverage < 95;
            var rules = _states.Select(state =>
            {
                var rule = state.Rule;
                string status = "unknown", reason = "missingTelemetry";
                // The aircraft-scope check applies only when the snapshot names a type. A scoped
                // rule with an unknown type stays "unknown".
                if (rule.AircraftTypes.Count > 0 && _snapshot.AircraftTypeIcao is { } type && !rule.AircraftTypes.Contains(type))
                {
                    status = "notApplicable"; reason = "outsideAircraftScope";
                }
                else if (rule.AircraftTypes.Count == 0 || _snapshot.AircraftTypeIcao != null)
                {
                    if (state.Failed) (status, reason) = ("fail", "limitExceeded");
                    else if (state.Missing) reason = "missingChannel";
                    else if (state.Observed > 0 && !incomplete) (status, reason) = ("pass", "withinLimits");
                    else if (state.Observed > 0) reason = "incompleteCoverage";
                    else if (state.Interrupted) reason = "interruptedApproach";
                    else if (!state.PhaseSeen) reason = "phaseNotObserved";
                }
                return new SopRuleAssessmentDto
                {
                    Id = rule.Id,
                    Kind = rule.Kind,
                    Status = status,
                    Reason = reason,
                    ObservedSeconds = state.Observed,
                    ViolatingSeconds = state.Violating,
                };
            }).ToArray();
            double evaluable = 0;
            double passed = 0;
            for (int i = 0; i < rules.Length; i++)
            {
                // Only "score" rules with a definite pass or fail carry weight. With none, Score
                // is null rather than 0.
                if (_states[i].Rule.Mode == "score" && rules[i].Status is "pass" or "fail")
                {
                    evaluable += _states[i].Rule.Weight;
                    if (rules[i].Status == "pass") passed += _states[i].Rule.Weight;
                }
            }
            return new SopAssessmentDto
            {
                SchemaVersion = 1,
                Status = _observed == 0 && _priorCoverage == null ? "unknown" : "partial",
                Score = evaluable > 0 ? Math.Round(100 * passed / evaluable) : null,
                PolicyRevision = _snapshot.Revision,
                CoveragePct = Math.Round(coverage),
                Rules = rules,
            };
        }
    }

    private sealed class State
    {
        public readonly SopRuleDto Rule;
        public double Observed;
        public double Violating;
        public double? RunStarted;
        public double RunCommitted;
        public bool RunDeferred;
        public double RunLast;
        public double PendingSec;
        public double? PendingEnd;
        public bool HoldForLiftoff;
        public List<(double T, double Lat, double Lon)>? DeferredRun;
        public readonly List<List<(double T, double Lat, double Lon)>> Held;
        public bool Missing;
        public bool PhaseSeen;
        public bool Failed;
        public bool Interrupted;

        public State(SopRuleDto rule)
        {
            Rule = rule;
            Held = [];
        }

        // Ends the current run. A qualifying deferred taxi run is either held for the
        // departure corridor or booked as pending until the takeoff grace expires.
        public void ResetRun()
        {
            // A deferred run qualifies only if its span reaches HoldSec. Shorter runs are dropped
            // silently.
            if (RunDeferred && RunStarted is { } start && RunLast - start >= Rule.HoldSec)
            {
                if (HoldForLiftoff && DeferredRun is { Count: > 0 } run)
                {
                    Held.Add(run);
                }
                else
                {
                    // Seconds already committed for this run are subtracted. A run from 20 to 28
                    // with 0 committed adds 8 pending seconds.
                    PendingSec += RunLast - start - RunCommitted;
                    // Later runs move the end forward, so the grace period is measured from the
                    // latest qualifying run.
                    PendingEnd = RunLast;
                }
            }
            RunStarted = null;
            RunCommitted = 0;
            RunDeferred = false;
            DeferredRun = null;
        }

        public void CommitPending()
        {
            if (PendingEnd is null)
                return;
            Failed = true;
            Violating += PendingSec;
            PendingSec = 0;
            PendingEnd = null;
        }

        // The takeoff roll started: a deferred taxi run was the roll itself and does not count.
        public void DropRoll()
        {
            // While the run is held for the corridor, it is first moved to Held; the clearing
            // below then also discards any pending seconds.
            if (RunDeferred && HoldForLiftoff)
                ResetRun();
            if (RunDeferred)
            {
                RunStarted = null;
                RunCommitted = 0;
                RunDeferred = false;
                DeferredRun = null;
            }
            PendingSec = 0;
            PendingEnd = null;
        }

        public void ResolveHeld(DepartureRunwayCorridor departure, double? takeoffT)
        {
            // An unknown corridor falls back to timing against the takeoff start.
            bool known = departure != null && departure.Known;
            foreach (var run in Held)
            {
                if (!known)
                {
                    // Without a corridor, a run ending within the grace before takeoff is the roll.
                    if (takeoffT is { } takeoff && takeoff - run[^1].T <= TakeoffGraceSec)
                        continue;
                    Failed = true;
                    // The whole span of the run is booked, from its first to its last recorded
                    // position.
                    Violating += run[^1].T - run[0].T;
                }
                else
                {
                    double? since = null, last = null;
                    foreach (var point in run)
                    {
                        // Only the stretches outside the corridor count. Each point inside the
                        // corridor closes the current stretch.
                        if (departure!.Contains(point.Lat, point.Lon))
                        {
                            Flush(since, last);
                            since = null;
                        }
                        else
                        {
                            since ??= point.T;
                            last = point.T;
                        }
                    }
                    Flush(since, last);
                }
            }
            Held.Clear();
        }

        private void Flush(double? since, double? last)
        {
            // Each stretch must itself reach HoldSec to count, measured from its first to its last
            // point outside the corridor.
            if (since is not { } start || last is not { } end || end - start < Rule.HoldSec)
                return;
            Failed = true;
            Violating += end - start;
        }
    }
}

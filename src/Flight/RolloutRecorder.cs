/*
 * Feed keeps recent non-suspended frames in a time-trimmed ring and passes each one to the open
 * window, if there is one. Touchdown opens that window (or re-aims it on a touch-and-go) and
 * backfills it from the ring. Append thins the samples into rows and decides when the window ends.
 * Totals are capped at three windows and 1500 rows by evicting older windows. Snapshot flattens
 * every window's rows into one column table, and Describe gives a text summary. Times passed to
 * Feed must rise, because the ring trim and the row filter both rely on that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Api;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

// Per-touchdown body of a run for the «Пробег» diagnostic. Feeds every tick, keeps 30 s
// of pre-touchdown history, and opens a window at touchdown that fills 10 Hz to +90 s,
// ending at taxi speed or liftoff.
public sealed class RolloutRecorder
{
    private const double RingSec = 30;
    /// <summary>
    /// The taxi end threshold depends on touchdown ground speed: at 90 kt or more the window ends
    /// below 30 kt, otherwise below 15 kt.
    /// </summary>
    internal const double BeforeSec = 15, TaxiFastKt = 30, TaxiSlowKt = 15, TaxiFastFromKt = 90,
        TaxiHoldSec = 2, LiftoffSec = 5, MaxAfterSec = 90, CoreSec = 2,
        FarStepSec = 0.1, CoreStepSec = 0.015666666666666666;
    internal const int MaxWindows = 3, MaxRowsPerWindow = 1300, MaxRows = 1500;

    readonly List<Sample> _ring = new();
    readonly List<Window> _windows = new();
    Window? _open;
    /// <summary>
    /// Shared by all windows and raised only when a row is stored, so no two windows ever store the
    /// same or an earlier sample; a backfill skips history already written elsewhere.
    /// </summary>
    double _lastT = double.NegativeInfinity;
    int _droppedWindows;
    public int DroppedWindows => _droppedWindows;
    public int TotalRows => _windows.Sum(w => w.Rows.Count);

    // After a HID/sim recovery gap the ring holds pre-gap history; a later touchdown must
    // not merge gapped rows into one rollout spanning the gap.
    internal void BreakForRecoveryGap()
    {
        var o = _open;
        // Clearing the ring means the next touchdown backfills only post-gap samples.
        if (o != null) Close(o, EndReason.Timeout);
        _ring.Clear();
    }

    public void Feed(double t, RunFrame f)
    {
        if (f.Suspended) return;
        var s = new Sample(t, f);
        _ring.Add(s);
        int cut = 0;
        while (cut < _ring.Count && _ring[cut].T < t - RingSec) cut++;
        if (cut > 0) _ring.RemoveRange(0, cut);
        if (_open != null) Append(_open, s);
    }

    public void Touchdown(double tdT, bool? spoilersArmed)
    {
        // A touch-and-go re-aims the open window at the new touchdown and restarts both end
        // timers; TaxiKt and SplArmed keep their first-touchdown values.
        if (_open is { } o)
        {
            // Touch-and-go: the run covers only the first touchdown; keep one rollout continuous.
            o.TdT = tdT;
            o.BelowTaxiSince = null;
            o.LiftoffT = null;
            RefillCore(o);
            return;
        }
        double? gsBefore = null;  // last ground speed at or before touchdown
        foreach (var s in _ring)
        {
            // The ring is ordered, so this keeps the latest ground speed not after tdT.
            if (s.F.GroundSpeedKt is { } gs && s.T <= tdT) gsBefore = gs;
        }
        var w = new Window
        {
            TdT = tdT,
            TaxiKt = (gsBefore ?? 0) >= TaxiFastFromKt ? TaxiFastKt : TaxiSlowKt,
            SplArmed = spoilersArmed,
        };
        _open = w;
        Evict();
        _windows.Add(w);
        // The backfill starts 15 s before touchdown and stops if an after-touchdown sample ends
        // the window during the backfill.
        foreach (var s in _ring) { if (_open == null) break; if (s.T >= tdT - BeforeSec) Append(w, s); }
    }

    // Touch-and-go: grade deceleration from the second touchdown, not the first.
    void RefillCore(Window w)
    {
        var have = new HashSet<double>(w.Rows.Select(r => r.T));  // rows are immutable samples: same T ⇒ same row
        foreach (var s in _ring)
        {
            if (w.Rows.Count >= MaxRowsPerWindow) break;
            if (TotalRows >= MaxRows) break;
            // Only samples within ±2 s of the new touchdown, not later than the window's last
            // appended row and not already present, are inserted.
            if (Math.Abs(s.T - w.TdT) > CoreSec || s.T > w.LastT || have.Contains(s.T)) continue;
            int at = w.Rows.FindIndex(r => r.T > s.T);
            // A sample closer than CoreStepSec to either neighbour is skipped: with rows at 10.00
            // and 10.10, a sample at 10.01 is 0.01 s from 10.00 and is dropped.
            if (at > 0 && s.T - w.Rows[at - 1].T < CoreStepSec) continue;
            if (at >= 0 && w.Rows[at].T - s.T < CoreStepSec) continue;
            if (at < 0) w.Rows.Add(s);
            else w.Rows.Insert(at, s);
            have.Add(s.T);
        }
    }

    void Append(Window w, Sample s)
    {
        if (s.T <= _lastT || _open != w) return;  // also stops a Touchdown backfill once the window closed
        var f = s.F;
        bool after = s.T > w.TdT;
        // Example: tdT=100 and a sample at 190.05 is 90.05 s after touchdown, so the window closes
        // as Timeout without that row.
        if (after && s.T - w.TdT > MaxAfterSec) { Close(w, EndReason.Timeout); return; }

        bool terminator = false;
        var end = EndReason.Open;
        if (after)
        {
            // Ends on either: speed stays below the taxi threshold for 2 s,
            // or on-ground stays false for 5 s.
            if (f.GroundSpeedKt is { } vel)
            {
                if (vel < w.TaxiKt) w.BelowTaxiSince ??= s.T;
                else w.BelowTaxiSince = null;   // at/above threshold, even momentarily
                // Example: TaxiKt 15 and speeds below it from 120.0; the sample at 122.0 ends the
                // window as Taxi.
                if (w.BelowTaxiSince is { } since && s.T - since >= TaxiHoldSec)
                {
                    terminator = true;
                    end = EndReason.Taxi;
                }
            }

            // A null OnGround leaves the liftoff timer unchanged; only a true value resets it.
            if (f.OnGround == false) w.LiftoffT ??= s.T;
            else if (f.OnGround == true) w.LiftoffT = null;   // strictly consecutive
            // This is checked after the taxi test, so when both hold on one sample the window ends
            // as Liftoff.
            if (w.LiftoffT is { } lift && s.T - lift >= LiftoffSec)
            {
                terminator = true;
                end = EndReason.Liftoff;
            }
        }

        double step = Math.Abs(s.T - w.TdT) <= CoreSec ? CoreStepSec : FarStepSec;
        // A terminating sample bypasses the spacing rule, so the window's last row is the sample
        // that ended it.
        if (terminator || s.T - w.LastT >= step)
        {
            // Room may evict other windows to free rows. If nothing can be evicted, the row is
            // lost but the window stays open.
            if (w.Rows.Count < MaxRowsPerWindow && Room()) { w.Rows.Add(s); w.LastT = s.T; _lastT = s.T; }
        }

        if (terminator) Close(w, end);
    }

    void Close(Window w, EndReason why)
    {
        w.End = why;
        if (_open == w) _open = null;
    }

    void Evict()
    {
        // The loop stops when fewer than three windows remain or when only the open window is
        // left.
        while (_windows.Count >= MaxWindows && DropOne()) { }
    }

    bool Room()
    {
        while (TotalRows >= MaxRows) if (!DropOne()) return false;
        return true;
    }

    bool DropOne()
    {
        // Prefers the oldest closed window that ended in liftoff, and otherwise takes the oldest
        // window that is not open.
        var victim = _windows.FirstOrDefault(x => x.End == EndReason.Liftoff && x != _open)
                  ?? _windows.FirstOrDefault(x => x != _open);
        if (victim == null) return false;
        _windows.Remove(victim);
        _droppedWindows++;
        return true;
    }

    /// <summary>
    /// Null, NaN and infinite values become null; all others are rounded to 1 or 3 decimals.
    /// </summary>
    static double? R1(double? v) => v is { } x && double.IsFinite(x) ? Math.Round(x, 1) : null;
    static double? R3(double? v) => v is { } x && double.IsFinite(x) ? Math.Round(x, 3) : null;

    static readonly (string, Func<RunFrame, double?>)[] Head =
    {
        ("tm", f => f.SimTimeSec > 0 ? Math.Round(f.SimTimeSec, 3) : null),
        ("gs", f => R1(f.GroundSpeedKt)),
        ("agl", f => R1(f.AglFt)),
        ("og", f => f.OnGround is { } b ? (b ? 1 : 0) : null),
    };
    static readonly (string, Func<RunFrame, double?>)[] Tail =
    {
        ("brkL", f => R1(f.BrakeLeft)),
        ("brkR", f => R1(f.BrakeRight)),
        ("spl", f => R1(f.Spoilers)),
        ("ax", f => R3(f.DecelG)),
        ("ay", f => R3(f.LateralG)),
    };

    // Dynamic per-column row: columns with no valid sample at all are dropped;
    // nulls inside a column are kept.
    public RolloutDto? Snapshot()
    {
        var rows = _windows.SelectMany(w => w.Rows).ToList();
        if (rows.Count == 0) return null;
        // The engine column count is the largest EngineCount in any row, limited to 0–4.
        int engines = Math.Clamp(rows.Max(r => r.F.EngineCount), 0, 4);
        var cols = new List<(string Name, Func<RunFrame, double?> Get)>(Head);
        // i copies k so that each lambda captures its own engine index.
        for (int k = 0; k < engines; k++) { int i = k; cols.Add(($"thr{i + 1}", f => R1(f.Throttle[i]))); }
        for (int k = 0; k < engines; k++) { int i = k; cols.Add(($"n1_{i + 1}", f => R1(f.N1[i]))); }
        for (int k = 0; k < engines; k++) { int i = k; cols.Add(($"rev{i + 1}", f => R1(f.Reverse[i]))); }
        cols.AddRange(Tail);
        // Columns whose values are null in every row are removed here.
        var data = cols.Select(g => (g.Name, Vals: rows.Select(r => g.Get(r.F)).ToArray()))
                       .Where(c => c.Vals.Any(v => v != null)).ToList();
        var dto = new RolloutDto { Cols = new List<string> { "t" } };
        dto.Cols.AddRange(data.Select(c => c.Name));
        dto.Rows = new List<double?[]>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            var row = new double?[data.Count + 1];
            row[0] = Math.Round(rows[i].T, 3);
            for (int d = 0; d < data.Count; d++) row[d + 1] = data[d].Vals[i];
            dto.Rows.Add(row);
        }
        // If no row has an engine kind, LastOrDefault returns a default Sample whose F is null, so
        // Eng becomes null.
        dto.Eng = rows.LastOrDefault(r => r.F.EngineKind != null).F?.EngineKind switch
        {
            RunEngineKind.Jet => "jet",
            RunEngineKind.Turboprop => "turboprop",
            RunEngineKind.Piston => "piston",
            _ => null,
        };
        dto.Spoilers = rows.LastOrDefault(r => r.F.SpoilersAvailable != null).F?.SpoilersAvailable;
        // rows is non-empty here, so at least one window exists.
        dto.SplArmed = _windows[^1].SplArmed;
        return dto;
    }

    // One summary line: per-window parts, or a note when there are no windows.
    public string Describe()
    {
        if (_windows.Count == 0) return "пробег: окон нет";
        var parts = _windows.Select(w =>
        {
            // A window that is still open falls through to the default branch.
            string end = w.End switch
            {
                EndReason.Taxi => $"до {w.TaxiKt:0} уз",
                EndReason.Liftoff => "отрыв",
                EndReason.Timeout => $"+{MaxAfterSec:0} с",
                _ => "до конца записи",
            };
            return $"{w.TdT:0.0} с — {w.Rows.Count} строк, {end}";
        });
        return "пробег: " + string.Join("; ", parts) + (_droppedWindows > 0 ? $"; выброшено окон {_droppedWindows}" : "");
    }

    enum EndReason { Open, Taxi, Liftoff, Timeout }

    readonly record struct Sample(double T, RunFrame F);

    sealed class Window
    {
        /// <summary>
        /// TaxiKt is the ground speed below which the taxi end timer runs.
        /// </summary>
        public double TdT, TaxiKt;
        public bool? SplArmed;
        public EndReason End;
        public readonly List<Sample> Rows = new();
        /// <summary>
        /// Start times of the current below-taxi and off-ground streaks; null when no streak is
        /// running.
        /// </summary>
        public double? BelowTaxiSince, LiftoffT;
        /// <summary>
        /// Time of the last row Append stored; RefillCore inserts rows without changing it.
        /// </summary>
        public double LastT = double.NegativeInfinity;
    }
}

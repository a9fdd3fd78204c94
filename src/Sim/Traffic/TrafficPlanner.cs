using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Api;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// Turns each traffic target's last two fixes into a series of <see cref="TrafficPose"/>s, extrapolating
/// past the newest fix for up to <see cref="ExtrapolateMax"/> and blending a new fix in over a short
/// window, and plans which simulator objects to create, move and remove on every tick.
/// </summary>
public sealed class TrafficPlanner
{
    private enum HoldKind
    {
        None = 0,
        Timed = 1,
        InView = 2,
    }

    private sealed class Target
    {
        public required TrafficItemDto Cur;
        public required DateTime CurAt;
        public DateTime GotAt;
        public TrafficItemDto? Prev;
        public DateTime PrevAt;
        public double TrackDeg;
        /// <summary>Turn rate from the last fix pair (deg/s, derived from the heading delta), clamped to
        /// <see cref="MaxTurnDps"/>.</summary>
        public double TurnDps;
        public DateTime? MissingSince;   // when the target was last absent from an answer
        public HoldKind Hold;
        public IGroundPath? Path;
        public string? PathPhase;
        /// <summary>Sim time at which the active path's local zero sits. Meaningless without a path.</summary>
        public DateTime PathStart;
        /// <summary>The pose this target last drew, for blending a new path in from its actual position.</summary>
        public TrafficPose? LastPose;
        /// <summary>Sim time the last pose was produced at.</summary>
        public DateTime LastPoseAt;
        /// <summary>Where a freshly-applied path is blended in from over <see cref="Blend"/>.</summary>
        public TrafficPose? BlendFrom;
        public DateTime BlendAt;
        /// <summary>Ground clock, set while a path is ridden against ground contacts.</summary>
        public TrafficGroundClock? LocalClock;
        /// <summary>Fixes deferred behind the ground clock, applied once the clock has ridden past them.</summary>
        public List<DeferredFix>? Deferred;
        /// <summary>True once the deferred queue exceeded its bound; the ground clock is then frozen.</summary>
        public bool DeferredOverflow;
        public TrafficPose? FallbackHold;
        /// <summary>The local airport circuit flown by this target, if any.</summary>
        public TrafficLocalApproach? LocalApproach;
        /// <summary>Last known <see cref="TrafficLocalApproach.Circuit"/> number, for change detection.</summary>
        public int ApproachCircuit;
        /// <summary>Go-around order, bumped whenever the circuit number changes.</summary>
        public long MissedOrdinal;
        /// <summary>True when the last sample held this target behind a ground restraint.</summary>
        public bool GroundHeld;
    }

    private sealed record DeferredFix(TrafficItemDto Item, DateTime At, DateTime GotAt)
    {
        public IGroundPath? Path { get; set; }
        public DateTime PathStart { get; set; }
    }

    private readonly Dictionary<string, Target> _targets = new();
    private DateTime _answerAt = DateTime.MinValue;
    private long _nextMissedOrdinal;

    public const double SpawnMinNm = 3;
    public const double InViewHoldNm = 5;
    public const double GroundJumpM = 150;
    private const double MaxBankDeg = 25;
    private const double MaxTurnDps = 6;
    private const double FpmPerKt = 101.27;
    private const double MinMoveM = 3;
    public const double ClimbOutFpm = 1500;
    private const double ClimbOutPitchDeg = 8;
    private const int MaxDeferredFixes = 360;
    private const double LocalApproachAirportHoldNm = 12;
    private const double Rad = Math.PI / 180;

    public static readonly TimeSpan ExtrapolateMax = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan GroundExtrapolateMax = TimeSpan.FromSeconds(3);
    /* Turns are integrated as an arc for this long; past that the aircraft continues straight on the turned track. */
    public static readonly TimeSpan TurnExtrapolateMax = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan StaleAfter  = TimeSpan.FromSeconds(75);   // past this without an answer, everything is removed
    public static readonly TimeSpan MissingHold = TimeSpan.FromSeconds(15);   // a Timed target absent from the answers lingers this long
    public static readonly TimeSpan Blend       = TimeSpan.FromSeconds(3);    // new fix eased against the previous one
    /* A fresh live fix's pose handoff, shorter than Blend. */
    public static readonly TimeSpan LiveBlend   = TimeSpan.FromSeconds(1);

    /// <summary>Hard ceiling on how far a fix may be back-dated by its reported age.</summary>
    static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(60);
    /* A live ground report counts as a ground contact for this long after its sample time. */
    static readonly TimeSpan FreshGroundContact = TimeSpan.FromSeconds(8);

    static HoldKind HoldOf(TrafficItemDto i)
    {
        if (!i.Live)
        {
            if (i.Ground != null) return i.OnStand || i.OnTaxi ? HoldKind.InView : HoldKind.None;
            return HoldKind.Timed;
        }
        return i.OnGround == true ? HoldKind.None : HoldKind.Timed;
    }

    public int TargetCount => _targets.Count;
    public IReadOnlyCollection<string> Ids => _targets.Keys.ToList();
    internal bool HasPath(string id) => _targets.TryGetValue(id, out var t) && t.Path != null;
    internal (bool Held, long MissedOrdinal) EvidenceOf(string id)
        => _targets.TryGetValue(id, out var t) ? (t.GroundHeld, t.LocalApproach == null ? 0L : t.MissedOrdinal) : default;
    internal int PlayerGoAroundsOf(string id)
        => _targets.TryGetValue(id, out var t) && t.LocalApproach is { } a ? a.PlayerGoArounds : 0;
    /// <summary>The pose this target last drew, or null if unknown.</summary>
    internal TrafficPose? LastPoseOf(string id) => _targets.TryGetValue(id, out var t) ? t.LastPose : null;

    public void SetPath(string id, IGroundPath path, DateTime startAt, DateTime nowUtc)
    {
        if (!_targets.TryGetValue(id, out var t)) return;
        if (t.LocalApproach is { } a) { a.OfferTaxi(t.Cur, path); return; }
        // A path offered for a fix that is still queued behind the ground clock is attached to that
        // queued fix, so it is applied together with it.
        var dq = t.Deferred;
        // Matches on GotAt equal to nowUtc, which holds only when the fix was queued in the same
        // Update call that precedes this SetPath.
        if (dq is { Count: > 0 } && dq[^1].GotAt == nowUtc)
        {
            dq[^1].Path = path;
            dq[^1].PathStart = startAt;
            return;
        }
        // After overflow the clock is frozen and queued fixes are never applied, so a new path is
        // dropped too.
        if (t.DeferredOverflow) return;
        ApplyPath(t, path, startAt, nowUtc);
    }

    static void ApplyPath(Target t, IGroundPath path, DateTime startAt, DateTime nowUtc)
    {
        // Re-offering the same path object only shifts its start time and does not restart the
        // blend.
        if (ReferenceEquals(t.Path, path)) { t.PathStart = startAt; return; }
        t.Path = path; t.PathPhase = t.Cur.GroundPhase; t.PathStart = startAt;
        StartBlend(t, nowUtc);
    }

    /* Sim time a target's active path replays from. Null when no path. */
    internal DateTime? PathStartOf(string id) =>
        _targets.TryGetValue(id, out var t) && t.Path != null ? t.PathStart : null;

    /// <summary>Targets carrying the InView hold or flying a local approach.</summary>
    public IReadOnlyCollection<string> GroundInView =>
        _targets.Where(kv => kv.Value.Hold == HoldKind.InView || kv.Value.LocalApproach is not null)
                .Select(kv => kv.Key).ToList();

    /// <summary>Forget a target whose simulator object got torn down under it.</summary>
    public void Forget(string id) => _targets.Remove(id);

    public void Update(IReadOnlyList<TrafficItemDto> traffic, DateTime nowUtc)
    {
        var seen = new HashSet<string>();
        foreach (var item in traffic)
        {
            if (string.IsNullOrEmpty(item.Id) || !seen.Add(item.Id)) continue;
            // Never retain a target that cannot be projected.
            if (!double.IsFinite(item.Lat) || !double.IsFinite(item.Lon) || !double.IsFinite(item.AltFt))
                continue;
            // The sample time, not arrival time, anchors extrapolation, so a late report is
            // projected forward by its age.
            var at = SampleAt(item, nowUtc);
            if (_targets.TryGetValue(item.Id, out var t))
            {
                t.MissingSince = null;
                // A target whose ground clock is delayed queues the fix until the clock has ridden past it.
                if (t.LocalClock?.Delayed is true)
                {
                    var dq = t.Deferred ??= [];
                    // Past 360 queued fixes further fixes are dropped and the overflow flag pins
                    // the ground clock in place.
                    if (dq.Count >= MaxDeferredFixes) t.DeferredOverflow = true;
                    else dq.Add(new DeferredFix(item, at, nowUtc));
                }
                else ApplyFix(t, item, at, nowUtc);
            }
            else
            {
                var nt = new Target { Cur = item, CurAt = at, GotAt = nowUtc, Hold = HoldOf(item) };
                Derive(nt);
                _targets[item.Id] = nt;
            }
        }

        // Not listed in this answer: start (or continue) the missing clock, and retire targets whose hold has lapsed.
        foreach (var (id, t) in _targets.Where(kv => !seen.Contains(kv.Key)).ToList())
        {
            if (t.LocalApproach != null)
                t.MissingSince ??= nowUtc;
            else switch (t.Hold)
            {
                // Targets with no hold vanish as soon as an answer omits them.
                case HoldKind.None: _targets.Remove(id); break;
                default:
                    t.MissingSince ??= nowUtc;
                    // A timed target lingers MissingHold after it first goes missing; InView
                    // targets stay until Tick drops them for range or absence from the simulator.
                    if (t.Hold == HoldKind.Timed && nowUtc - t.MissingSince.Value >= MissingHold) _targets.Remove(id);
                    break;
            }
        }
        _answerAt = nowUtc;
    }

    static void ApplyFix(Target t, TrafficItemDto item, DateTime at, DateTime nowUtc)
    {
        t.Hold = HoldOf(item);
        // A path never outlives its ground phase.
        if (t.Path != null && item.GroundPhase != t.PathPhase)
        {
            t.Path = null; t.PathPhase = null;
            StartBlend(t, nowUtc);
        }
        // A re-published copy of the same sample only refreshes the item; it must not overwrite Prev
        // with a zero-span duplicate.
        if (SameFix(t.Cur, item))
        {
            // Only a repeat within half a second counts as a duplicate; the same position reported
            // much later is kept as a new sample, as for a parked aircraft.
            if (Math.Abs((at - t.CurAt).TotalSeconds) < .5) { t.Cur = item; return; }
        }
        // A fix back-dated to or before the current one is nudged 1 ms later, so dt in Derive and
        // the blend span are never zero or negative.
        if (at <= t.CurAt) at = t.CurAt.AddMilliseconds(1);   // keep samples strictly ordered
        t.Prev = t.Cur; t.PrevAt = t.CurAt;
        t.Cur = item; t.CurAt = at; t.GotAt = nowUtc;
        Derive(t);
    }

    /* Restart the handoff from wherever the target is being drawn right now, over Blend. */
    static void StartBlend(Target t, DateTime nowUtc)
    {
        t.BlendFrom = t.LastPose;
        t.BlendAt = nowUtc;
    }

    public void Clear() { _targets.Clear(); _answerAt = DateTime.MinValue; }

    /// <summary>
    /// Plan every target and return what the simulator should create, move, and remove.
    /// </summary>
    public TrafficPlan Tick(
        DateTime nowUtc, double userLat, double userLon,
        IReadOnlyCollection<string> inSim, int cap, bool canCreate,
        ISet<string>? skip = null, DateTime? poseAt = default, bool playerOnGround = false,
        IReadOnlyList<(double Lat, double Lon)>? occupiedGround = null,
        PlayerAir? playerAir = null)
    {
        var plan = new TrafficPlan();

        // Repeats the timed-hold expiry so targets lapse even when no new answer arrives.
        foreach (var id in _targets.Where(kv => kv.Value.LocalApproach is null && kv.Value.Hold == HoldKind.Timed
                                              && kv.Value.MissingSince is { } missing && nowUtc - missing >= MissingHold)
                                   .Select(kv => kv.Key).ToList())
            _targets.Remove(id);

        // Drop held in-view targets the answers no longer list once gone from the simulator or out of range.
        ISet<string> present = inSim as ISet<string> ?? new HashSet<string>(inSim);
        foreach (var (id, t) in _targets.Where(kv => kv.Value.LocalApproach is null && kv.Value.Hold == HoldKind.InView
                                                    && kv.Value.MissingSince is not null).ToList())
        {
            var last = t.LastPose ?? new TrafficPose(t.Cur.Lat, t.Cur.Lon, t.Cur.AltFt, 0, 0, 0, 0, false, null);
            // A target not yet drawn is measured from its raw fix.
            if (!present.Contains(id) || DistanceNm(userLat, userLon, last.Lat, last.Lon) > InViewHoldNm)
                _targets.Remove(id);
        }
        // A local approach is forgotten once out of range and either parked or far from its airport.
        foreach (var (id, t) in _targets.Where(kv => kv.Value.LocalApproach is not null).ToList())
        {
            if (t.LastPose is { } last && DistanceNm(userLat, userLon, last.Lat, last.Lon) > InViewHoldNm
                && (t.LocalApproach!.Parked || t.LocalApproach.DistanceFromAirportNm(userLat, userLon) > LocalApproachAirportHoldNm))
                _targets.Remove(id);
        }

        // With no answer for StaleAfter every simulator object is removed and nothing is planned.
        var staleTick = nowUtc - _answerAt > StaleAfter;
        foreach (var id in inSim)
        {
            if (staleTick || !_targets.ContainsKey(id)) plan.Remove.Add(id);
        }
        if (staleTick) return plan;

        var drawAt = poseAt ?? nowUtc;
        var contacts = GroundContacts(nowUtc, userLat, userLon, playerOnGround, occupiedGround);
        present = new HashSet<string>(inSim);
        // Slots in use are the simulator objects not already marked for removal.
        var activeGround = present.Count - plan.Remove.Count;

        // Present targets are moved; absent ones become spawn candidates.
        var arrivals = new List<(TrafficItemDto Item, TrafficPose Pose, double Nm)>();
        foreach (var (id, t) in _targets)
        {
            t.GroundHeld = false;
            if (t.LocalApproach is { } ta)
            {
                if (present.Contains(id))
                {
                    var drawn = ta.At(drawAt, contacts, playerAir);
                    // A change of circuit number counts as a go-around and gets a new global order
                    // number.
                    if (ta.Circuit != t.ApproachCircuit) { t.ApproachCircuit = ta.Circuit; t.MissedOrdinal = ++_nextMissedOrdinal; }
                    t.GroundHeld = ta.HeldOnTaxi;
                    plan.Move.Add(drawn);
                    t.LastPose = drawn.Item2; t.LastPoseAt = drawAt;
                    // Once the approach can hand off to the reported fix, normal fix tracking
                    // resumes on the next tick.
                    if (ta.CanHandOffTo(t.Cur, drawn.Item2)) t.LocalApproach = null;
                }
                continue;
            }
            var pose = GuardedPose(t, drawAt, contacts);
            var runwayLocked = t.Cur.OnRunway && t.Cur.GroundPhase is "lineup" or "takeoff";
            var runwayOccupied = runwayLocked && TrafficGroundSeparation.RunwayOccupied(t.Cur.RunwayStrip, contacts);
            if (present.Contains(id))
            {
                if (TrafficLocalApproach.TryStart(t.Cur, pose, drawAt, contacts, playerAir) is { } la)
                {
                    // Starting a local approach discards the ground clock and any deferred fixes,
                    // which no longer apply.
                    t.LocalApproach = la; t.ApproachCircuit = la.Circuit; t.MissedOrdinal = ++_nextMissedOrdinal; t.LocalClock = null; t.Deferred = null; t.DeferredOverflow = false;
                    var drawn = la.At(drawAt, contacts, null); plan.Move.Add(drawn); t.LastPose = drawn.Item2; t.LastPoseAt = drawAt;
                    continue;
                }
                if (runwayOccupied)
                {
                    if (t.FallbackHold is null)
                    {
                        // A fallback hold is set only for an aircraft that came from a stand and
                        // has been drawn before; others keep moving while the runway is occupied.
                        if (t.Prev?.OnStand ?? false)
                        {
                            if (t.LastPose is { } p) t.FallbackHold = p with { GsKt = 0 };
                        }
                    }
                    if (t.FallbackHold is { } held) { pose = held; t.GroundHeld = true; }
                }
                else t.FallbackHold = null;
                plan.Move.Add((t.Cur, pose));
                t.LastPose = pose; t.LastPoseAt = drawAt;
            }
            else if (t.MissingSince is null)
            {
                var exclude = skip is not null && skip.Contains(id);
                if (runwayOccupied || exclude) continue;
                if (t.Cur.Npc && pose.OnGround && TrafficGroundSeparation.NearContact(pose, t.Cur.WingspanM, contacts)) continue;
                var nm = DistanceNm(userLat, userLon, pose.Lat, pose.Lon);
                // Estimates closer than SpawnMinNm are not spawned, so they do not pop into sight;
                // live and ground targets may spawn at any distance.
                if (t.Cur.Live || t.Cur.Ground != null || nm >= SpawnMinNm)
                    arrivals.Add((t.Cur, pose, nm));
            }
        }

        if (canCreate && activeGround >= cap && arrivals.Count > 0)
        {
            // At the cap, free the slot of the longest-missing present target first.
            var held = _targets.Where(kv => kv.Value.LocalApproach is null && kv.Value.MissingSince is not null && present.Contains(kv.Key))
                               .OrderBy(static kv => kv.Value.MissingSince).Select(static kv => kv.Key).FirstOrDefault();
            if (held is not null)
            {
                plan.Remove.Add(held);
                plan.Move.RemoveAll(m => m.Item1.Id == held);
                _targets.Remove(held);
                activeGround--;
            }
        }

        if (canCreate && activeGround < cap && arrivals.Count > 0)
        {
            // At most one aircraft is created per tick.
            var best = arrivals.OrderBy(static f => f.Item.Live ? 0 : 1)   // a live report ranks ahead of an estimate
                               .ThenBy(static f => f.Nm).First();
            plan.Create.Add((best.Item, best.Pose));
            if (_targets.TryGetValue(best.Item.Id, out var t)) { t.LastPose = best.Pose; t.LastPoseAt = drawAt; }
        }
        return plan;
    }

    /// <summary>Ground contacts that restrain the next move: the player when on the ground, the occupied
    /// ground positions, and fresh live ground reports.</summary>
    List<GroundContact> GroundContacts(DateTime now, double lat, double lon, bool onGround,
                                       IReadOnlyList<(double Lat, double Lon)>? occupiedGround)
    {
        var contacts = new List<GroundContact>();
        if (onGround) contacts.Add(new GroundContact(lat, lon, 20));
        if (occupiedGround is not null)
            foreach (var c in occupiedGround) contacts.Add(new GroundContact(c.Lat, c.Lon, 20));
        foreach (var t in _targets.Values)
        {
            if (!t.Cur.Live) continue;
            if (t.Cur.OnGround is not true) continue;
            if (t.MissingSince is { } _) continue;
            // Only live ground reports sampled within FreshGroundContact count, so stale positions
            // do not block taxiing.
            if (now - t.CurAt > FreshGroundContact) continue;
            contacts.Add(new GroundContact(t.Cur.Lat, t.Cur.Lon, 20));
        }
        return contacts;
    }

    /// <summary>The target's pose with its ground clock held back by runway and taxi restraints.</summary>
    static TrafficPose GuardedPose(Target t, DateTime at, IReadOnlyList<GroundContact> contacts)
    {
        if (t.LocalClock is null && (t.Path is null || contacts.Count == 0)) return PoseAt(t, at);
        // The clock starts from the last drawn time when known, so an aircraft first restrained
        // mid-path continues from where it was drawn instead of jumping.
        var clock = t.LocalClock ??= new TrafficGroundClock(t.LastPoseAt == default ? at : t.LastPoseAt);

        DateTime? limit = null;
        // A clock whose deferred queue overflowed is pinned where it is.
        if (t.DeferredOverflow) limit = clock.DisplayAt;
        else if (t.Path is { } blockedPath)
        {
            var pathElapsed = (clock.DisplayAt - t.PathStart).TotalSeconds;
            // A taxi-out is held at its hold-short point while the runway strip is occupied; the 1
            // ms tolerance keeps it held exactly at that point. A taxi conflict afterwards holds
            // it where it is.
            if (t.Cur.TaxiOut && blockedPath.HoldShortSec is { } hold
                && pathElapsed <= hold + .001 && TrafficGroundSeparation.RunwayOccupied(t.Cur.RunwayStrip, contacts))
                limit = t.PathStart.AddSeconds(hold);
            if (TrafficGroundSeparation.BlocksTaxi(blockedPath, pathElapsed, t.Cur.WingspanM, contacts))
                limit = clock.DisplayAt;
        }
        clock.Advance(at, limit);
        // Held is reported only when a restraint actually stopped the clock; a pinned overflow
        // clock is not counted as held.
        t.GroundHeld = !t.DeferredOverflow && limit is { } restraint && clock.Pace == 0;
        // Apply the deferred fixes the clock has ridden past.
        var displayAt = clock.DisplayAt;
        if (!t.DeferredOverflow && t.Deferred is { Count: > 0 } dq)
        {
            int folded = 0;
            foreach (var d in dq)
            {
                // Queued fixes are applied in arrival order, stopping at the first the clock has
                // not reached, so later fixes never overtake earlier ones.
                if (displayAt < d.GotAt) break;
                ApplyFix(t, d.Item, d.At, d.GotAt);
                if (d.Path is { } dpath) ApplyPath(t, dpath, d.PathStart, d.GotAt);
                folded++;
            }
            dq.RemoveRange(0, folded);
        }
        var pose = PoseAt(t, displayAt);
        if (!pose.OnGround) return pose;
        // Speed is scaled by the clock pace, so a held aircraft reads zero ground speed.
        return pose with { GsKt = pose.GsKt * clock.Pace };   // readout matches the pace actually drawn
    }

    /* Sample time of a fix: its arrival back-dated by its reported age, capped at MaxAge. */
    static DateTime SampleAt(TrafficItemDto i, DateTime got)
    {
        if (i.AgeMs is not { } age || !double.IsFinite(age) || age < 0) return got;
        return got - TimeSpan.FromMilliseconds(Math.Min(age, MaxAge.TotalMilliseconds));
    }

    /* Same position (and, for NPCs, the same attitude): a repeat of the previous sample. */
    static bool SameFix(TrafficItemDto a, TrafficItemDto b) =>
        a.Lat == b.Lat && a.Lon == b.Lon && a.AltFt == b.AltFt
        && (!a.Npc || (a.PitchDeg == b.PitchDeg && a.BankDeg == b.BankDeg));

    static void Derive(Target t)
    {
        var c = t.Cur;
        t.TrackDeg = Norm360(c.TrackDeg);
        t.TurnDps = 0;
        if (!c.Live) return;
        // On the ground or below 30 kt, reported heading replaces track, since track is unreliable
        // at low speed.
        if (c.HdgDeg is { } h && (c.OnGround == true || c.GsKt < 30)) t.TrackDeg = Norm360(h);
        if (t.Prev is not { } p) return;
        var dt = (t.CurAt - t.PrevAt).TotalSeconds;
        // Fix pairs closer than 0.2 s or further apart than 10 s give no track or turn rate, since
        // either would be noise or stale.
        if (dt <= 0.2 || dt > 10) return;
        // Track is taken from the bearing between the two fixes only when the aircraft moved at
        // least 3 m at 30 kt or more.
        if (DistanceNm(p.Lat, p.Lon, c.Lat, c.Lon) * 1852 >= MinMoveM && c.GsKt >= 30)
            t.TrackDeg = Bearing(p.Lat, p.Lon, c.Lat, c.Lon);
        var ph = p.HdgDeg ?? (p.Live ? p.TrackDeg : (double?)null);
        var ch = c.HdgDeg ?? (c.Live ? c.TrackDeg : (double?)null);
        if (ph is { } a && ch is { } b)
            t.TurnDps = Math.Clamp(AngleDiff(a, b) / dt, -MaxTurnDps, MaxTurnDps);
    }

    /* Pose at `now`, sampled from the active path or the fix pair and blended. */
    static TrafficPose PoseAt(Target t, DateTime now)
    {
        if (t.Path is { } path)
        {
            var elapsed = (now - t.PathStart).TotalSeconds;
            // Elapsed path time is clamped to the path's duration, so a finished path holds its
            // last pose; altitude comes from the fix and bank is zeroed on the ground.
            var onPath = path.PoseAt(Math.Clamp(elapsed, 0, Math.Max(0, path.DurationSec))) with
                { AltFt = t.Cur.AltFt, OnGround = true, AglFt = 0, BankDeg = 0 };
            return BlendIn(t, onPath, now);
        }
        var extrapolated = Project(t.Cur, t.CurAt, now, t.TrackDeg, t.TurnDps);
        // A pending path handoff blend overrides the fix-pair ease until Blend has passed.
        if (t.BlendFrom is not null && now - t.BlendAt < Blend) return BlendIn(t, extrapolated, now);
        var window = t.Cur.Live ? LiveBlend : Blend;
        if (t.Prev is null || now - t.GotAt >= window) return extrapolated;
        var prevPose = Project(t.Prev, t.PrevAt, now, PrevTrack(t), t.TurnDps);
        /* Ground aircraft: never ease across a jump larger than GroundJumpM. */
        if (!t.Cur.Live && (t.Cur.OnStand || t.Cur.OnTaxi || t.Prev.OnStand || t.Prev.OnTaxi)
            && DistanceNm(prevPose.Lat, prevPose.Lon, extrapolated.Lat, extrapolated.Lon) * 1852 > GroundJumpM)
            return extrapolated with { BankDeg = 0 };
        // Ease fraction runs 0 to 1 over the window since the fix arrived. Example: 0.5 s after a
        // live fix with a 1 s window gives f = 0.5.
        var f = Math.Clamp((now - t.GotAt).TotalSeconds / window.TotalSeconds, 0.0, 1.0);
        var bank = Lerp(prevPose.BankDeg, extrapolated.BankDeg, f);
        /* NPCs without a reported bank: derive it from the turn between the two fixes. */
        if (t.Cur.Npc && t.Cur.BankDeg is null && t.Prev.BankDeg is null)
        {
            var dt = (t.CurAt - t.PrevAt).TotalSeconds;
            if (dt > 1)
            {
                var rateDegS = AngleDiff(t.Prev.TrackDeg, t.Cur.TrackDeg) / dt;
                bank = BankForTurn(t.Cur.GsKt, rateDegS);
            }
        }
        return new TrafficPose(
            Lerp(prevPose.Lat, extrapolated.Lat, f),
            Lerp(prevPose.Lon, extrapolated.Lon, f),
            Lerp(prevPose.AltFt, extrapolated.AltFt, f),
            Norm360(prevPose.HeadingDeg + AngleDiff(prevPose.HeadingDeg, extrapolated.HeadingDeg) * f),
            Lerp(prevPose.PitchDeg, extrapolated.PitchDeg, f),
            bank,
            Lerp(prevPose.GsKt, extrapolated.GsKt, f),
            extrapolated.OnGround,
            extrapolated.AglFt is { } gAgl ? (prevPose.AglFt is { } pAgl ? Lerp(pAgl, gAgl, f) : gAgl) : null);
    }

    /* Ease from the pose the target was drawn at into the new one over Blend; a jump past GroundJumpM cuts instead. */
    static TrafficPose BlendIn(Target t, TrafficPose to, DateTime now)
    {
        if (t.BlendFrom is not { } from) return to;
        var f = (now - t.BlendAt) / Blend;
        // A blend longer than GroundJumpM cuts straight to the target; BlendFrom is cleared only
        // once the window has ended, not on a cut.
        if (f >= 1 || f < 0 || DistanceNm(from.Lat, from.Lon, to.Lat, to.Lon) * 1852 > GroundJumpM) { if (f >= 1) t.BlendFrom = null; return to; }
        return to with
        {
            Lat = Lerp(from.Lat, to.Lat, f),
            Lon = Lerp(from.Lon, to.Lon, f),
            HeadingDeg = Norm360(from.HeadingDeg + AngleDiff(from.HeadingDeg, to.HeadingDeg) * f),
            PitchDeg = Lerp(from.PitchDeg, to.PitchDeg, f),
            BankDeg = Lerp(from.BankDeg, to.BankDeg, f),
            GsKt = Lerp(from.GsKt, to.GsKt, f),
        };
    }

    static double PrevTrack(Target t) =>
        Norm360(t.Prev!.Live && t.Prev.HdgDeg is { } h && (t.Prev.OnGround == true || t.Prev.GsKt < 30) ? h : t.Prev.TrackDeg);

    // ---------- geodesy + motion ----------

    public static TrafficPose Extrapolate(TrafficItemDto i, DateTime at, DateTime now) =>
        Project(i, at, now, Norm360(i.TrackDeg), 0);

    /// <summary>Project a fix with track <paramref name="trackDeg"/> turning at <paramref name="turnDps"/>
    /// deg/s forward from <paramref name="at"/> to <paramref name="now"/>. The turn is integrated as an arc
    /// for up to <see cref="TurnExtrapolateMax"/>, then the aircraft continues straight.</summary>
    public static TrafficPose Project(TrafficItemDto i, DateTime at, DateTime now, double trackDeg, double turnDps)
    {
        if (i.Npc && i.Ground is not null) return ProjectGround(i, at, now, trackDeg);
        var onGround = i.Live && i.OnGround == true;
        var cap = onGround ? GroundExtrapolateMax : ExtrapolateMax;
        var elapsed = Math.Clamp((now - at).TotalSeconds, 0, cap.TotalSeconds);
        var gs = Math.Max(0, i.GsKt);
        var nmPerSec = gs / 3600;   // knots are nm/h
        var turnSec = Math.Min(elapsed, TurnExtrapolateMax.TotalSeconds);

        var track = trackDeg;
        double northNm, eastNm;
        if (Math.Abs(turnDps) < 0.05 || turnSec <= 0)
        {
            northNm = nmPerSec * elapsed * Math.Cos(track * Rad);
            eastNm = nmPerSec * elapsed * Math.Sin(track * Rad);
        }
        else
        {
            var omega = turnDps * Rad;
            var startRad = track * Rad;
            var endRad = (track + turnDps * turnSec) * Rad;
            // Closed-form integral of a constant-rate arc: dividing by omega in radians per second
            // turns the change in sin and cos of the track into nm. The 0.05 deg/s floor above
            // keeps omega away from zero.
            northNm = nmPerSec * (Math.Sin(endRad) - Math.Sin(startRad)) / omega;
            eastNm = nmPerSec * (Math.Cos(startRad) - Math.Cos(endRad)) / omega;
            // Past TurnExtrapolateMax the aircraft continues straight on the end-of-arc track, so
            // a clamped 6 deg/s turn bends it at most 30 degrees.
            var straightSec = elapsed - turnSec;
            track = Norm360(track + turnDps * turnSec);
            northNm += nmPerSec * straightSec * Math.Cos(endRad);
            eastNm += nmPerSec * straightSec * Math.Sin(endRad);
        }

        var lat = i.Lat + northNm / 60;
        // The cosine floor of 0.01 keeps the longitude step finite near the poles.
        var cosLat = Math.Max(0.01, Math.Cos(i.Lat * Rad));
        var lon = i.Lon + eastNm / (60 * cosLat);
        // Wraps across the antimeridian; a single wrap is enough because the step is at most about
        // 30 s of travel.
        if (lon > 180) lon -= 360; else if (lon < -180) lon += 360;
        var vs = onGround ? 0 : i.VsFpm;
        var alt = i.AltFt + vs * elapsed / 60;
        double? agl = onGround ? 0 : i.AglFt is { } a ? Math.Max(0, a + vs * elapsed / 60) : null;

        // Live heading is turned by the same arc time as the track, so nose and path stay in step.
        var heading = i.Live && i.HdgDeg is { } h ? Norm360(h + turnDps * turnSec) : Norm360(track);

        var pitch = i.PitchDeg is { } p && double.IsFinite(p)
            ? p
            : gs > 1 ? Math.Clamp(Math.Atan2(i.VsFpm, gs * FpmPerKt) * 180 / Math.PI + 2, -10, 15) : 0;
        var roll = i.BankDeg is { } b && double.IsFinite(b)
            ? b
            : (i.Live && !onGround ? BankForTurn(gs, turnDps) : 0);   // no reported bank while turning: bank for the turn rate
        return new TrafficPose(lat, lon, alt, heading, pitch, roll, gs, onGround, agl);
    }

    /// <summary>
    /// Ground position = fix advanced along its track: accelerating while the takeoff roll is unfinished,
    /// then climbing out at <see cref="ClimbOutFpm"/>.
    /// </summary>
    public static TrafficPose ProjectGround(TrafficItemDto i, DateTime at, DateTime now, double trackDeg)
    {
        var elapsed = Math.Clamp((now - at).TotalSeconds, 0, ExtrapolateMax.TotalSeconds);
        var gs = Math.Max(0, i.GsKt);
        var accel = i.OnRunway && i.AccelKtS is { } a && double.IsFinite(a) ? a : 0;
        var rollSec = Math.Max(0, i.RollSec ?? 0);
        // Acceleration applies only for the unfinished roll; with zero acceleration the whole
        // elapsed time is treated as rolling at constant speed. Example: 10 kt, 2 kt/s, 5 s roll,
        // 8 s elapsed gives 20 kt at roll end, 0.0208 nm rolled plus 0.0167 nm after.
        var rollElapsed = accel != 0 ? Math.Min(elapsed, rollSec) : elapsed;
        var endGs = Math.Max(0, gs + accel * rollElapsed);
        var nm = (gs + endGs) / 2 * rollElapsed / 3600;
        var airborneElapsed = elapsed - rollElapsed;
        var climb = 0.0;
        if (airborneElapsed > 0)
        {
            nm += endGs * airborneElapsed / 3600;
            if (accel > 0) climb = ClimbOutFpm * airborneElapsed / 60;
        }
        // A stationary fix with no positive acceleration never drifts, even though a negative
        // acceleration over the roll could otherwise feed a nonzero distance.
        if (gs <= 0 && accel <= 0) { nm = 0; endGs = 0; }
        trackDeg = Norm360(trackDeg);
        var lat = i.Lat + nm * Math.Cos(trackDeg * Rad) / 60;
        var cosLat = Math.Max(0.01, Math.Cos(i.Lat * Rad));
        var lon = i.Lon + nm * Math.Sin(trackDeg * Rad) / (60 * cosLat);
        if (lon > 180) lon -= 360; else if (lon < -180) lon += 360;
        // The pose counts as airborne only once climb is positive, which needs positive
        // acceleration and time past the roll; otherwise it stays on the ground with zero pitch
        // and the climb doubles as the AGL value.
        var airbornePose = climb > 0;
        return new TrafficPose(lat, lon, i.AltFt + climb, trackDeg, airbornePose ? ClimbOutPitchDeg : 0, 0, endGs, !airbornePose, climb);
    }

    /// <summary>Bank for a coordinated turn: tan(bank) = v*omega/g, v in knots.</summary>
    static double BankForTurn(double gsKt, double rateDegS)
    {
        const double g = 9.81;
        // Knots are converted to m/s (0.514444) and the rate to rad/s before dividing by g.
        // Example: 250 kt at 3 deg/s gives about 40 degrees, clamped to 25.
        return Math.Clamp(Math.Atan(gsKt * Taxi.TaxiRouter.MsPerKt * rateDegS * Rad / g) * 180 / Math.PI, -MaxBankDeg, MaxBankDeg);
    }

    public static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = (lat2 - lat1) * Rad;
        var dLon = (lon2 - lon1) * Rad;
        var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * Rad) * Math.Cos(lat2 * Rad) * Math.Pow(Math.Sin(dLon / 2), 2);
        // 6880.13 is the earth radius in nm used by this haversine; the Min(1, ...) guards Asin
        // against rounding just above 1.
        return 6880.13 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    public static double Bearing(double lat1, double lon1, double lat2, double lon2)
    {
        var φ1 = lat1 * Rad;
        var φ2 = lat2 * Rad;
        var Δλ = (lon2 - lon1) * Rad;
        var y = Math.Sin(Δλ) * Math.Cos(φ2);
        var x = Math.Cos(φ1) * Math.Sin(φ2) - Math.Sin(φ1) * Math.Cos(φ2) * Math.Cos(Δλ);
        return Norm360(Math.Atan2(y, x) / Rad);
    }

    public static double AngleDiff(double a, double b)
    {
        var v = Norm360(b - a);
        // Signed shortest turn from a to b in (-180, 180]. Example: 350 to 10 gives +20.
        return v <= 180 ? v : v - 360;
    }

    /// <summary>
    /// The double modulo maps negative inputs into [0, 360); a single % would keep the sign of v.
    /// </summary>
    static double Norm360(double v) => ((v % 360) + 360) % 360;

    static double Lerp(double a, double b, double f) => a + (b - a) * f;
}

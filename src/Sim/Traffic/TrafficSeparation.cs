namespace ValdaTec.Sim.Traffic;

/// <summary>
/// Your own aircraft: position and height above ground.
/// </summary>
public readonly record struct PlayerAir(double Lat, double Lon, double AglFt);

/// <summary>
/// World-anchored ground-separation contacts. Each one marks where another aircraft sits,
/// independent of its 3D model.
/// </summary>
internal readonly record struct GroundContact(double Lat, double Lon, double RadiusM = 20d);

/// <summary>
/// The display-time clock for ground traffic, advancing on the app clock between
/// sim frames. It halts dead at a stop bound. Afterwards the pace eases back up
/// to 1× over three seconds, so a resuming captain is never jumped.
/// </summary>
internal sealed class TrafficGroundClock
{
    /// <summary>Seconds for the pace to climb from a stop back to 1×.</summary>
    private const double SpinupSec = 3d;

    private DateTime _lastReal;

    public TrafficGroundClock(DateTime start)
    {
        _lastReal = start;
        DisplayAt = start;
        Pace = 1d;
    }

    public DateTime DisplayAt { get; private set; }
    public double Pace { get; private set; }

    /// <summary>True while the display trails real time (post-pause).</summary>
    public bool Delayed => DisplayAt < _lastReal;

    /// <summary>
    /// Advance over real elapsed time. <paramref name="stopAt"/> is the pause
    /// bound. Reaching it halts the clock dead there, with the pace dropped to zero.
    /// </summary>
    public void Advance(DateTime realAt, DateTime? stopAt)
    {
        // A real time earlier than the last one is ignored and leaves the clock and pace
        // unchanged, so display time never runs backwards.
        if (realAt < _lastReal) return;
        TimeSpan elapsed = realAt - _lastReal;
        _lastReal = realAt;
        // The pace climbs linearly by elapsed/3 s, capped at 1. For example, from pace 0 after 1 s
        // the target is 1/3.
        double target = Math.Min(1d, Pace + elapsed.TotalSeconds / SpinupSec);
        // While ramping, the advance uses the average of the old and new pace. For 1 s from pace 0
        // to 1/3 that is 1 s × (1/6) ≈ 0.167 s of display time.
        TimeSpan advance = Pace == 1d
            ? elapsed
            : TimeSpan.FromTicks((long)(elapsed.Ticks * ((Pace + target) / 2d)));
        // Reaching or passing the stop bound pins the clock there and sets the pace to zero, so
        // the next advance starts a fresh three-second spin-up.
        if (stopAt is { } stop && DisplayAt + advance >= stop)
        {
            // If display time is already past the bound it is left where it is rather than pulled
            // back.
            if (stop > DisplayAt) DisplayAt = stop;
            Pace = 0d;
            return;
        }
        DisplayAt += advance;
        Pace = target;
    }
}

/// <summary>
/// Ground (and final-approach) conflict bounds between NPC traffic and the
/// captain.
/// </summary>
internal static class TrafficGroundSeparation
{
    /// <summary>Steered look-ahead rungs, seconds ahead on the ground path.</summary>
    private static readonly double[] LookAheadSec = [0, 3, 6, 9, 12];

    /// <summary>Clearance beyond the two ground radii, metres.</summary>
    private const double ExtraClearanceM = 12d;

    /// <summary>
    /// The captain counts as on final within 6 NM of the threshold, below
    /// 2 000 ft and within 1.1 km of the centreline. Traffic keeps 3 NM spacing.
    /// </summary>
    public const double PlayerFinalNm = 6d;

    public const double PlayerFinalAglFt = 2_000d;
    public const double PlayerFinalCrossM = 1_100d;
    public const double PlayerSpacingNm = 3d;

    /// <summary>
    /// True when the pose lies within the clearance of any contact. The clearance
    /// is the contact's radius plus half the wingspan plus a margin.
    /// </summary>
    public static bool NearContact(
        TrafficPose pose, double? wingspanM, IReadOnlyList<GroundContact> contacts)
    {
        // A missing wingspan, or one outside (0, 100] m, falls back to an 18 m radius. A 36 m span
        // against a 20 m contact gives 20 + 18 + 12 = 50 m of clearance.
        double ownRadius = wingspanM is > 0 and <= 100d ? wingspanM.Value / 2d : 18d;
        return contacts.Any(p => StandAssigner.DistanceM(p.Lat, p.Lon, pose.Lat, pose.Lon)
            <= p.RadiusM + ownRadius + ExtraClearanceM);
    }

    /// <summary>
    /// True when a contact sits on the worker's own ground path within
    /// the look-ahead window. Not a promise of a clear path ahead.
    /// </summary>
    public static bool BlocksTaxi(
        IGroundPath path, double elapsedSec, double? wingspanM,
        IReadOnlyList<GroundContact> contacts)
    {
        // A negative time, a time at or past the path end, or an empty contact list never blocks.
        if (elapsedSec < 0d || elapsedSec >= path.DurationSec || contacts.Count == 0)
            return false;
        // Rungs beyond the path end are clamped to its final pose, so the end pose may be tested
        // more than once.
        return LookAheadSec.Any(dt => NearContact(
            path.PoseAt(Math.Min(path.DurationSec, elapsedSec + dt)), wingspanM, contacts));
    }

    /// <summary>
    /// The captain is established on the prepared runway's final corridor.
    /// </summary>
    public static bool PlayerOnFinal(ValdaTec.Api.TrafficRunwayStrip? strip, PlayerAir? player)
    {
        if (strip is null || player is not { } p || p.AglFt > PlayerFinalAglFt) return false;
        // A runway with no usable axis is never treated as a final corridor.
        if (AlongCross(strip, p.Lat, p.Lon) is not (var along, var cross, var length)) return false;
        // -11 112 m is 6 NM × 1 852. Along is negative before the threshold, so the corridor runs
        // from 6 NM out to the far end.
        return along >= -11_112d && along <= length && cross <= PlayerFinalCrossM;
    }

    /// <summary>
    /// True when the captain is on final and an NPC would come within
    /// 3 NM of the captain along the same corridor.
    /// </summary>
    public static bool PlayerConflicts(
        ValdaTec.Api.TrafficRunwayStrip? strip, PlayerAir? player, TrafficPose npc)
    {
        if (!PlayerOnFinal(strip, player)) return false;
        if (AlongCross(strip!, npc.Lat, npc.Lon) is not (var a, _, _)
            || AlongCross(strip!, player!.Value.Lat, player.Value.Lon) is not (var pa, _, _))
            return false;
        // Along is negative on the approach side, so negating it gives the distance still to fly
        // to the threshold.
        double playerToThreshold = -pa;
        double npcToThreshold = -a;
        // This conflicts when the captain is less than 3 NM (5 556 m) further out than the NPC. A
        // captain at 8 000 m and an NPC at 4 000 m conflict because 8 000 < 9 556.
        return playerToThreshold < npcToThreshold + PlayerSpacingNm * 1852d;
    }

    /// <summary>Metres along (+ toward the far end), metres cross (≥0) and the axis length.</summary>
    private static (double Along, double Cross, double Length)? AlongCross(
        ValdaTec.Api.TrafficRunwayStrip strip, double lat, double lon)
    {
        double length = StandAssigner.DistanceM(strip.Lat, strip.Lon, strip.EndLat, strip.EndLon);
        // Axes shorter than 100 m or longer than 10 km are rejected as unusable.
        if (!(length is >= 100d and <= 10_000d)) return null;
        double axis = TrafficPlanner.Bearing(strip.Lat, strip.Lon, strip.EndLat, strip.EndLon);
        double d = StandAssigner.DistanceM(strip.Lat, strip.Lon, lat, lon);
        // This is a flat projection from the threshold: the angle off the runway heading splits
        // the distance into along-track and cross-track parts.
        double brg = (TrafficPlanner.Bearing(strip.Lat, strip.Lon, lat, lon) - axis) * Math.PI / 180d;
        return (d * Math.Cos(brg), Math.Abs(d * Math.Sin(brg)), length);
    }

    /// <summary>Fallback runway width, metres.</summary>
    private const double DefaultRunwayWidthM = 45d;

    /// <summary>
    /// True when a contact sits inside the runway rectangle. The rectangle runs
    /// from threshold to end, at runway width, widened by each contact's radius.
    /// </summary>
    public static bool RunwayOccupied(
        ValdaTec.Api.TrafficRunwayStrip? strip, IReadOnlyList<GroundContact> contacts)
    {
        if (strip is null || contacts.Count == 0) return false;
        double length = StandAssigner.DistanceM(strip.Lat, strip.Lon, strip.EndLat, strip.EndLon);
        if (!(length is >= 100d and <= 10_000d)) return false;
        double axis = TrafficPlanner.Bearing(strip.Lat, strip.Lon, strip.EndLat, strip.EndLon);
        // A width outside 3–120 m, or none at all, uses the 45 m default.
        double width = strip.WidthM is >= 3d and <= 120d ? strip.WidthM.Value : DefaultRunwayWidthM;
        return contacts.Any(p =>
        {
            double d = StandAssigner.DistanceM(strip.Lat, strip.Lon, p.Lat, p.Lon);
            double brg = (TrafficPlanner.Bearing(strip.Lat, strip.Lon, p.Lat, p.Lon) - axis) * Math.PI / 180d;
            double along = d * Math.Cos(brg);
            double cross = Math.Abs(d * Math.Sin(brg));
            // Each contact widens the rectangle on all sides by its own radius. A 45 m runway and
            // a 20 m contact give a 42.5 m cross limit.
            return along >= -p.RadiusM && along <= length + p.RadiusM && cross <= width / 2d + p.RadiusM;
        });
    }
}

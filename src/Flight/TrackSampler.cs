/*
 * Decides for each frame whether to keep a track point, and buffers kept points as numeric arrays.
 * Drain hands the buffer to a sender, and Requeue puts points back at the front if the send fails.
 * Below FullRateCap kept points, frames are kept about once a second, or every 10 s when paused or
 * parked, and flag changes are saved early. After that, a sparser rule applies: a growing
 * interval, low altitude, a large change or a hard flag flip. At Cap nothing more is kept.
 * TrackSkipDecision uses TrackSkipCompatibility to check a prepared recovery batch against a
 * server snapshot, first when inspecting and again before confirming the skip.
 */
using System.Text.Json;
using ValdaTec.Api;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>Decides which frames are kept for the track sent to the server.</summary>
public sealed class TrackSampler
{
    /// <summary>Full-rate cap, a flight over it is a marathon (1Hz x12h = 43200)</summary>
    public const int FullRateCap = 43200;
    /// <summary>Stop saving once this many points have gone out, so a forgotten session does not fill a database.</summary>
    public const int Cap = 48000;
    private const double ParkedGroundSpeedKt = 1;
    private const double ParkedIntervalSec = 10;
    private const double FullRateIntervalSec = 1;
    private const double SoftFlagDebounceSec = 5;
    /// <summary>
    /// Bits 1 and 2 of Flags.
    /// </summary>
    private const int HardFlags = 3;  // on ground, paused

    /// <summary>
    /// The last kept point. Its columns 3 (MSL), 6 (IAS), 7 (VS), 8 (heading) and 9 (flags) are the
    /// baselines for the next decision.
    /// </summary>
    private double[]? _lastSaved;
    /// <summary>
    /// The gap between fed frames, capped at 1 s. It stays 0 until a second frame arrives, which
    /// makes Tolerance 0.
    /// </summary>
    private double _framePeriod;
    private int _totalSaved;
    private readonly List<double[]> _pending = new();
    private double _lastSavedT = double.NegativeInfinity;
    private double _lastFedT = double.NegativeInfinity;

    /// <summary>
    /// Lets a frame slightly early still count, for example: a 0.25 s frame period gives 0.125, so
    /// a 1 s interval is met at 0.875 s.
    /// </summary>
    private double Tolerance => Math.Min(_framePeriod / 2, 0.5);

    public int TotalSaved => _totalSaved;
    public int PendingCount => _pending.Count;

    /// <summary>Bit mask of the frame's state, stored in column 9 of a point.</summary>
    public static int Flags(SimFrame f)
    {
        var m = 0;
        if (f.OnGround)             m |= 1;
        if (f.Paused)               m |= 2;
        if (f.GearDown)             m |= 4;
        if (f.LandingLight)         m |= 8;
        if (f.Overspeed)            m |= 16;
        if (f.Stall)                m |= 32;
        if (f.SpoilersArmed)        m |= 64;
        if (f.TaxiLight)            m |= 128;
        if (f.BeaconLight)          m |= 256;
        if (f.NavLight)             m |= 512;
        if (f.StrobeLight)          m |= 1024;
        if (f.FlapsPercent > 0)     m |= 2048;
        // RotorBrakePct is nullable, and the pattern is false for null, so the bit stays clear.
        if (f.RotorBrakePct is > 50) m |= 4096;
        return m;
    }

    /// <summary>Spoiler percentage, plus 200 when the spoilers are armed.</summary>
    private static int SpoilerCol(SimFrame f)
        => (int)Math.Clamp(Math.Round(f.SpoilersPercent), 0, 100)
           + (f.SpoilersArmed ? 200 : 0);

    private double Interval()
    {
        // Used only in sparse mode. Below 45200 saved points the interval is 5 s, from 45200 it is
        // 10 s, and from 46200 it is 20 s.
        if (_totalSaved >= FullRateCap + 2000) return _totalSaved >= FullRateCap + 3000 ? 20 : ParkedIntervalSec;
        return 5;
    }

    private double _lastSoftFlagSaveT = double.NegativeInfinity;
    private static double HdgDelta(double a, double b)
    {
        // Shortest angle between headings, for example 350 and 10 give 340, which becomes 20.
        var d = Math.Abs(a - b) % 360;
        return d > 180 ? 360 - d : d;
    }
    public bool Feed(double tSec, SimFrame f)
    {
        // Once Cap is reached, every frame is rejected and nothing more is counted.
        if (_totalSaved >= Cap) return false;
        // The period only updates when time moves forward; a repeated or earlier time keeps the
        // old period but still becomes _lastFedT.
        if (double.IsFinite(_lastFedT) && tSec > _lastFedT) _framePeriod = Math.Min(tSec - _lastFedT, 1.0);
        _lastFedT = tSec;
        var flags = Flags(f);
        bool keep;

        if (_lastSaved is null)
        {
            keep = true;
        }
        else if (_totalSaved < FullRateCap)
        {
            var elapsed = tSec - _lastSavedT;
            // XOR leaves exactly the flag bits that differ from the last kept point.
            var flagChange = flags ^ (int)_lastSaved[9];
            // hard flags save at once; other flag changes at most once per debounce period
            var flagSave = (flagChange & HardFlags) != 0
                || ((flagChange & ~HardFlags) != 0 && tSec - _lastSoftFlagSaveT >= SoftFlagDebounceSec);
            // Any saved frame that carries a soft change restarts the debounce, even when a hard
            // flag caused the save.
            if (flagSave && (flagChange & ~HardFlags) != 0) _lastSoftFlagSaveT = tSec;
            // Paused, or on the ground below 1 kt, waits 10 s, unless a flag change forces a save.
            var interval = (f.Paused || (f.OnGround && f.GroundSpeedKt < ParkedGroundSpeedKt)) && !flagSave
                ? ParkedIntervalSec
                : FullRateIntervalSec;
            keep = flagSave || elapsed >= interval - Tolerance;
        }
        else
        {
            var elapsed = tSec - _lastSavedT;
            var due = elapsed >= Interval();
            // Below 3000 ft AGL, sparse mode still keeps a point each second.
            var nearGround = f.AltitudeAglFt < 3000 && elapsed >= FullRateIntervalSec;
            // Heading is normalised to 0–360 like column 8; thresholds are 4°, 150 ft, 400 fpm and
            // 15 kt.
            var changed = HdgDelta((f.HeadingDeg % 360 + 360) % 360, _lastSaved[8]) > 4
                || Math.Abs(f.AltitudeMslFt - _lastSaved[3]) > 150
                || Math.Abs(f.VerticalSpeedFpm - _lastSaved[7]) > 400
                || Math.Abs(f.IasKt - _lastSaved[6]) > 15;
            var hardFlip = ((flags ^ (int)_lastSaved[9]) & HardFlags) != 0;
            keep = due || nearGround || changed || hardFlip;
        }

        if (!keep) return false;

        // Columns are 0 time, 1–2 lat and lon, 3 MSL, 4 AGL, 5 ground speed, 6 IAS, 7 VS, 8
        // heading, 9 flags, 10 transponder state and 11 spoilers.
        double[] p = new double[]
        {
            Math.Round(tSec), Math.Round(f.Lat, 5), Math.Round(f.Lon, 5),
            Math.Round(f.AltitudeMslFt), Math.Round(f.AltitudeAglFt), Math.Round(f.GroundSpeedKt),
            Math.Round(f.IasKt), Math.Round(f.VerticalSpeedFpm), Math.Round((f.HeadingDeg % 360 + 360) % 360), flags, f.XpdrState,
            SpoilerCol(f)
        };
        // Rotorcraft add columns 12–14, with a missing value written as 0.
        if (f.IsRotorcraft)
            p = p.Concat(new[] { Math.Round(f.RotorRpmPct ?? 0), Math.Round(f.RotorTorquePct ?? 0), Math.Round(f.CollectivePct ?? 0) }).ToArray();

        // A point with a NaN or infinite value is dropped without moving the baselines or counts,
        // so the next frame is compared with the older point.
        if (!p.All(double.IsFinite)) return false;

        _pending.Add(p);
        Saved?.Invoke(p);
        _lastSaved = p;
        _lastSavedT = tSec;
        _totalSaved++;
        return true;
    }

    /// <summary>Raised for every point kept, so a local stream can follow the sampler.</summary>
    public Action<double[]>? Saved { get; set; }

    public List<double[]> Drain()
    {
        var pts = new List<double[]>(_pending);
        _pending.Clear();
        return pts;
    }

    /// <summary>Put points back at the front after a failed send, so the next batch carries them first.</summary>
    public void Requeue(List<double[]> points)
    {
        // Requeued points are not counted again, so they do not use up more of Cap.
        if (points.Count > 0) _pending.InsertRange(0, points);
    }
}

/// <summary>A prepared skip no longer fits the server — and its exact reason.</summary>
internal sealed class TrackSkipConflictException(TrackSkipConflict reason)
        : Exception(reason.ToString())
{ public TrackSkipConflict Reason { get; } = reason; }

internal static class TrackSkipCompatibility
{
    /// <summary>
    /// True only for a batch without a recovery gap whose points, events and SOP samples each
    /// contain the snapshot's lists in order. Empty snapshot lists always pass.
    /// </summary>
    public static bool IsCompatible(TrackBatchDto prepared, TrackSkipSnapshot snapshot)
    {
        // A batch carrying a recovery gap is never skipped
        var deterministic = prepared.RecoveryGapSummary is null
            && !prepared.Events.Any(e => e.Type == "RECOVERY_GAP");
        return deterministic
            && Subsequence(prepared.Points, snapshot.Points)
            && Subsequence(prepared.Events, snapshot.Events)
            && Subsequence(prepared.Sop?.Samples ?? [], snapshot.Sop);
    }

    private static bool Subsequence<T>(IReadOnlyList<T> original, IReadOnlyList<T> saved)
    {
        // Greedy in-order match, for example: original [a,b,c] with saved [a,c] matches, but saved
        // [c,a] does not.
        var matched = 0;
        foreach (var item in original)
        {
            if (matched >= saved.Count) break;
            // Equality is on the serialized JSON with the API's options, not on reference or
            // Equals.
            if (JsonElement.DeepEquals(
                JsonSerializer.SerializeToElement(item, ApiClient.JsonOpts),
                JsonSerializer.SerializeToElement(saved[matched], ApiClient.JsonOpts)))
                matched++;
        }
        return matched == saved.Count;
    }

}

/// <summary>Checks and confirms skipping a prepared recovery batch.</summary>
internal static class TrackSkipDecision
{
    /// <summary>Read-only recovery diagnosis, so opening the dialog cannot approve a skip.</summary>
    internal static async Task<TrackSkipSnapshot> InspectAsync(
        RecoveryJournal journal, Func<int, CancellationToken, Task<TrackSkipSnapshot>> snapshot,
        CancellationToken ct)
    {
        var prepared = journal.Prepared
            ?? throw new InvalidDataException("No prepared recovery batch");
        if (journal.SkipIntent is not null)
            throw new InvalidDataException("Recovery decision already recorded");
        // The snapshot is fetched for the prepared batch's sequence number.
        var saved = await snapshot(prepared.Seq, ct);
        if (!TrackSkipCompatibility.IsCompatible(prepared, saved))
            throw new TrackSkipConflictException(TrackSkipConflict.DifferentContent);
        // Only an empty server snapshot is returned. A compatible snapshot that holds content
        // still fails, as ExistingContent.
        if (saved.Points.Count > 0 || saved.Events.Count > 0 || saved.Sop.Count > 0)
            throw new TrackSkipConflictException(TrackSkipConflict.ExistingContent);
        return saved;
    }

    internal static async Task SendApprovedAsync(
        RecoveryJournal journal, Func<int, string, CancellationToken, Task<TrackSkipAck>> confirm,
        CancellationToken ct, Action<IOException>? journalFailure = null)
    {
        var prepared = journal.Prepared
            ?? throw new InvalidDataException("No prepared recovery batch");
        // The recorded decision is checked again against the current prepared batch before
        // anything is sent.
        var saved = journal.SkipIntent
            ?? throw new InvalidDataException("No approved recovery decision");
        if (!TrackSkipCompatibility.IsCompatible(prepared, saved))
            throw new InvalidDataException("Recovery decision conflicts with the prepared batch");
        if (saved.Points.Count > 0 || saved.Events.Count > 0 || saved.Sop.Count > 0)
            throw new InvalidDataException("Existing server track requires support");
        var ack = await confirm(prepared.Seq, saved.SnapshotHash, ct);
        // The server must echo both the sequence number and the snapshot hash, or the decision
        // counts as unconfirmed.
        if (!ack.Ok || ack.Seq != prepared.Seq || ack.SnapshotHash != saved.SnapshotHash)
            throw new InvalidDataException("Server did not confirm the recovery decision");
        // The journal is updated only after the server confirms. An IOException is passed to the
        // callback and rethrown, so the caller still sees the failure.
        try { journal.AcknowledgeSkip(prepared.Seq, saved.SnapshotHash); }
        catch (IOException ex) { journalFailure?.Invoke(ex); throw; }
    }
}

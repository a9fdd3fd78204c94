using ValdaTec.Api;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>
/// Turns frames, phase changes and the recorder's own findings into track events. Events wait in
/// a queue for the track upload (Drain/Requeue) and are also handed to <see cref="Emitted"/> as
/// they happen, so the backup and the recovery journal follow them.
/// </summary>
public sealed class EventDetector
{
    private readonly List<TrackEventDto> _pending = [];
    private Phase? _phase;
    private bool _gap;
    private double? _vacatedNoted;

    /// <summary>Raised for every event as it is queued.</summary>
    public Action<TrackEventDto>? Emitted { get; set; }

    /// <summary>The queued events; the caller owns the returned list.</summary>
    public List<TrackEventDto> Drain()
    {
        var events = new List<TrackEventDto>(_pending);
        _pending.Clear();
        return events;
    }

    /// <summary>Puts events back at the head after a failed send, so the next batch carries them first.</summary>
    public void Requeue(List<TrackEventDto> events)
    {
        if (events.Count > 0) _pending.InsertRange(0, events);
    }

    public void Feed(double t, Phase phase, SimFrame f)
    {
        // The first frame after a recovery gap marks where the recording picks up again.
        if (_gap)
        {
            _gap = false;
            Emit(new TrackEventDto { T = t, Type = "RECOVERY_GAP", Phase = phase.ToString() });
        }
        // A go-around is reported by ForceGoAround; the phase it leaves for is a change again.
        else if (_phase is { } was && was != phase && phase != Phase.GoAround)
            Emit(new TrackEventDto { T = t, Type = "PHASE", Phase = phase.ToString() });
        _phase = phase;
    }

    /// <summary>Reports the runway exit once per touchdown.</summary>
    public void NoteRunway(RunwayExitTracker runway)
    {
        if (!runway.HasTouchdown || !runway.Vacated || runway.VacatedAt is not { } at)
        {
            _vacatedNoted = null;
            return;
        }
        if (_vacatedNoted == at) return;
        _vacatedNoted = at;
        Emit(new TrackEventDto { T = at, Type = "RUNWAY_EXIT", Reason = runway.VacatedKind, Detail = runway.VacatedReason });
    }

    public void ForceCrash(double t) => Emit(new TrackEventDto { T = t, Type = "CRASH" });

    public void ForceGoAround(double t) => Emit(new TrackEventDto { T = t, Type = "GO_AROUND" });

    public void ForceTeleport(double t, double km) =>
        Emit(new TrackEventDto { T = t, Type = "TELEPORT", Km = Math.Round(km, 1) });

    public void ForceFuelRiseAir(double t, double fromKg, double toKg, Phase phase) =>
        Emit(new TrackEventDto
        {
            T = t, Type = "FUEL_RISE_AIR", FromKg = Math.Round(fromKg, 1), ToKg = Math.Round(toKg, 1), Phase = phase.ToString(),
        });

    public void ForceRecoveryFallback(double t, string where, string reason, string version, string? detail = null) =>
        Emit(new TrackEventDto { T = t, Type = "RECOVERY_FALLBACK", Where = where, Reason = reason, Version = version, Detail = detail });

    /// <summary>
    /// After a restart gap the next frame reports the gap with the phase it resumes in, instead of
    /// a phase change across the gap.
    /// </summary>
    public void BreakForRecoveryGap()
    {
        _gap = true;
        _phase = null;
    }

    private void Emit(TrackEventDto e)
    {
        e.T = Math.Round(e.T, 2);
        _pending.Add(e);
        Emitted?.Invoke(e);
    }
}

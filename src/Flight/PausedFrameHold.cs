namespace ValdaTec.Flight;

using ValdaTec.Sim;

// SimConnect keeps delivering simulation data while the sim is paused or
// replaying. Recording those frames stacks a phantom ground track and
// positions no live flight produced. Held instead: the last live frame.
// Frames of a session that begins paused are dropped until the first live
// one, and the note says so instead of a paused duration.
// Treat as single-threaded.

public sealed class PausedFrameHold
{
    private SimFrame? _live;
    private double? _since;
    private double _driftKm;
    private int _dropped;
    private const double NoteDriftKm = 0.5;
    public SimFrame? LastLive => _live;

    public void Reset() { _live = null; _since = null; _driftKm = 0; _dropped = 0; }

    // The frame the ticker should deliver, plus a skip note when the
    // stretch cost something worth writing down.
    public SimFrame? Pass(double t, SimFrame f, out string? note)
    {
        note = null;
        if (!f.Paused)
        {
            // Frames dropped at the start of a session take priority in the note, and a paused
            // duration is never reported for them.
            if (_dropped > 0)
                note = $"запись начата на паузе или в повторе: {_dropped} кадров до первого живого никому не отданы";
            else if (_since is { } since && _driftKm >= NoteDriftKm)
                note = $"пауза или повтор {DiagTrace.Num(t - since, "F0")} с: кадры сима уводили борт " +
                       $"до {DiagTrace.Num(_driftKm, "F1")} км — в запись шёл последний живой кадр";
            _since = null; _driftKm = 0; _dropped = 0;
            _live = f;
            return f;
        }
        // Before any live frame there is nothing to hold, so the frame is dropped and counted.
        if (_live is null) { _dropped++; return null; }
        _since ??= t;
        // Keeps the largest distance from the held position, not the last one, so a sim that
        // drifts and returns is still noted.
        _driftKm = Math.Max(_driftKm, Geo.DistanceKm(_live.Lat, _live.Lon, f.Lat, f.Lon));
        // The held frame takes the slew flag from the current frame, while its position stays the
        // last live one.
        return _live.Held(f.Slew);
    }
}

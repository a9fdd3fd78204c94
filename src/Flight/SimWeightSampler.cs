/*
 * Captures aircraft weight snapshots on the ground and queues at most one per stage for a consumer
 * to send. Feed reads valid weights from each unpaused ground frame. It queues a session snapshot
 * on the first reading and whenever a non-empty aircraft identity changes, and a taxi snapshot on
 * the first TaxiOut frame. On the first airborne frame it re-queues the last ground reading as
 * takeoff, then ignores frames until Reset. The consumer Peeks the oldest pending snapshot and
 * Acks it once sent.
 */
using ValdaTec.Sim;

namespace ValdaTec.Flight;

public sealed record SimWeightSnapshot(
    string Stage, double TotalKg, double? EmptyKg, double FuelKg, double? PayloadKg, double T);

/// Выборка полного веса симулятора: из памяти в память, редко, без бухгалтерии.
public sealed class SimWeightSampler
{
    public const string StageSession = "session";
    public const string StageTaxi = "taxi";
    public const string StageTakeoff = "takeoff";

    private readonly List<SimWeightSnapshot> _pending = new();
    private SimWeightSnapshot? _lastGround;
    private SimAircraftIdent? _sessionIdent;
    private bool _sessionTaken;
    private bool _taxiTaken;
    private bool _airborneSeen;

    public void Reset()
    {
        _pending.Clear();
        _lastGround = null;
        _sessionIdent = null;
        _sessionTaken = _taxiTaken = _airborneSeen = false;
    }

    public void Feed(double t, Phase phase, SimFrame f)
    {
        // Paused frames are skipped entirely, so liftoff is only seen on an unpaused airborne
        // frame.
        if (_airborneSeen || f.Paused) return;

        if (!f.OnGround)
        {
            _airborneSeen = true;
            if (_lastGround is { } last) Queue(last with { Stage = StageTakeoff });
            return;
        }

        var snap = Read(t, f);
        if (snap is null) return;
        _lastGround = snap;

        var ident = f.AircraftIdent is { IsEmpty: false } i ? i : null;
        if (!_sessionTaken || ident is not null && ident != _sessionIdent)
        {
            _sessionTaken = true;
            _sessionIdent = ident;
            Queue(snap with { Stage = StageSession });
        }
        if (!_taxiTaken && phase == Phase.TaxiOut)
        {
            _taxiTaken = true;
            Queue(snap with { Stage = StageTaxi });
        }
    }

    public SimWeightSnapshot? Peek() => _pending.Count > 0 ? _pending[0] : null;

    /// <summary>
    /// Removal goes by record equality, so acking a snapshot already replaced by a newer same-stage
    /// one leaves the newer one queued.
    /// </summary>
    public void Ack(SimWeightSnapshot sent) => _pending.Remove(sent);

    public int PendingCount => _pending.Count;

    /// Любая считанная стадия заменяет одноимённую — свежее всегда полезнее.
    private void Queue(SimWeightSnapshot s)
    {
        _pending.RemoveAll(p => p.Stage == s.Stage);
        _pending.Add(s);
    }

    private static SimWeightSnapshot? Read(double t, SimFrame f)
    {
        if (f.TotalWeightKg is not { } total || !double.IsFinite(total) || total <= 0) return null;
        if (!double.IsFinite(f.FuelKg) || f.FuelKg < 0) return null;
        // Stage is left empty here; each caller sets it through a with expression.
        return new SimWeightSnapshot("", total, f.EmptyWeightKg, f.FuelKg, f.PayloadKg, t);
    }
}

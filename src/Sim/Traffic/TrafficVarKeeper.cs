namespace ValdaTec.Sim.Traffic;

/// <summary>
/// Доводит одну записываемую переменную до нужного значения. Установка идёт
/// через SimConnect, который может не принять с первого раза — тогда просим
/// ещё раз, но не через каждые полсекунды, а не чаще <see cref="RetryEvery"/>
/// и не больше <see cref="MaxTries"/> раз: без этого мы бы бомбардили сим и
/// флудили журнал всякий раз, когда запись отвергается.
/// </summary>
public sealed class TrafficVarKeeper
{
    public const int MaxTries = 10;
    public static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(3);

    private readonly double _tolerance;
    private double? _want;
    private DateTime _sentAt;
    private int _tries;
    private bool? _outcome;
    private bool _outcomeTaken;

    public TrafficVarKeeper(double tolerance = 0.01) => _tolerance = tolerance;

    /// <summary>Просить ли записать на этом тике.</summary>
    public bool Due(double want, double? have, DateTime now)
    {
        // A new target resets the count and is sent at once; this first send counts as try 1, so
        // at most MaxTries sends happen per target.
        if (_want is null || Math.Abs(_want.Value - want) > _tolerance)
        {
            _want = want;
            _tries = 1;
            _sentAt = now;
            _outcome = null; _outcomeTaken = false;
            return true;
        }
        // With no reading from the sim yet, nothing is known, so neither retry nor outcome.
        if (have is not { } h) return false;
        if (Math.Abs(h - want) <= _tolerance)
        {
            // ??= keeps the first verdict, so a value that later drifts or fails after success
            // still reports success once.
            _outcome ??= true;
            return false;
        }
        if (now - _sentAt < RetryEvery) return false;
        // After MaxTries sends the keeper gives up silently until the wanted value changes.
        if (_tries >= MaxTries) { _outcome ??= false; return false; }
        _tries++;
        _sentAt = now;
        return true;
    }

    public bool Due(bool want, bool? have, DateTime now)
        => Due(want ? 1 : 0, have is null ? null : have.Value ? 1 : 0, now);

    /// <summary>
    /// Исход желаемого значения, если он уже известен и его ещё не брали.
    /// Так о нём сообщают в журнале один раз, а не на каждом тике.
    /// </summary>
    public bool? TakeOutcome()
    {
        // Each outcome is handed out at most once per target; a new target clears both flags.
        if (_outcomeTaken || _outcome is not { } o) return null;
        _outcomeTaken = true;
        return o;
    }

    public double? Want => _want;
}

namespace ValdaTec.Flight;

/// <summary>
/// Every fact the countdown reads, copied off the sim thread in one snapshot, so a single
/// tick sees one coherent state.
/// </summary>
public readonly record struct AutoSubmitSnapshot(
    bool AwaitingSubmit,
    bool EnginesShutDown,
    bool EngineRunning,
    double GroundSpeedKt,
    bool Diverted,
    bool Free,
    int Remarks);

public enum AutoSubmitPhase { Idle, Counting, Fired, Stopped }

/// <summary>Why the countdown stopped, so the panel can say what happened.</summary>
public enum AutoSubmitStop
{
    None,
    Declined,
    Free,
    Diverted,
    Remarks,
    Moved,
    EnginesRestarted,
    Offline
}

/// <summary>
/// Once Fired or Stopped it stays there until AwaitingSubmit goes false, so one finished flight
/// fires at most once.
/// </summary>
public sealed class AutoSubmitCountdown
{
    /// <summary>Any ground speed past this counts as the aircraft moving.</summary>
    public const double MoveGroundSpeedKt = 5.0;

    public AutoSubmitPhase Phase { get; private set; }
    public AutoSubmitStop Reason { get; private set; }
    public int SecondsLeft { get; private set; }
    public double Remaining { get; private set; }

    private DateTime _deadline;
    private int _total;

    /// <summary>Advances the countdown. Returns true exactly once, on the tick the deadline
    /// passes, at which point the caller submits and then calls <see cref="Submitted"/>.
    /// Submission stays the caller's job so this object holds no reference to the aircraft,
    /// the client or the window.</summary>
    public bool Tick(DateTime now, AutoSubmitSnapshot s, AutoSubmitSettings cfg)
    {
        // Leaving the awaiting state re-arms the countdown for the next flight.
        if (!s.AwaitingSubmit)
        {
            Reset();
            return false;
        }

        if (Phase is AutoSubmitPhase.Fired or AutoSubmitPhase.Stopped)
            return false;

        if (!cfg.Enabled)
        {
            // Disabling mid-count returns to Idle rather than Stopped, so enabling again restarts
            // the full delay.
            if (Phase == AutoSubmitPhase.Counting)
                Reset();
            return false;
        }

        if (Phase == AutoSubmitPhase.Idle)
        {
            // Only a flight that actually ended starts counting.
            if (!s.EnginesShutDown || s.EngineRunning || s.GroundSpeedKt > MoveGroundSpeedKt)
                return false;

            var quiet = StaticStop(s, cfg);
            if (quiet != AutoSubmitStop.None)
            {
                Stop(quiet);
                return false;
            }

            // A negative delay is treated as zero, which fires on this same tick.
            _total = Math.Max(0, cfg.DelaySeconds);
            _deadline = now.AddSeconds(_total);
            Phase = AutoSubmitPhase.Counting;
        }

        // The static conditions are judged every tick, not only at the start, so going free
        // or diverting during the countdown still holds the submit.
        var why = StaticStop(s, cfg);
        if (why != AutoSubmitStop.None)
        {
            Stop(why);
            return false;
        }

        // Engine running is checked before ground speed, so a restart taxiing away reports
        // EnginesRestarted.
        if (cfg.SkipIfMoved)
        {
            if (s.EngineRunning)
            {
                Stop(AutoSubmitStop.EnginesRestarted);
                return false;
            }
            if (s.GroundSpeedKt > MoveGroundSpeedKt)
            {
                Stop(AutoSubmitStop.Moved);
                return false;
            }
        }

        // With a 30 s total and 12.4 s left, SecondsLeft is 13 and Remaining is about 0.41.
        var left = (_deadline - now).TotalSeconds;
        if (left <= 0)
        {
            Phase = AutoSubmitPhase.Fired;
            SecondsLeft = 0;
            Remaining = 0;
            return true;
        }

        SecondsLeft = (int)Math.Ceiling(left);
        // A zero total gives 0 rather than dividing by zero.
        Remaining = _total > 0 ? Math.Clamp(left / _total, 0, 1) : 0;
        return false;
    }

    /// <summary>The user clicking Submit themselves; the countdown steps aside.</summary>
    public void Decline()
    {
        // A fired countdown keeps its Fired state; declining after the submit changes nothing.
        if (Phase == AutoSubmitPhase.Fired) return;
        Stop(AutoSubmitStop.Declined);
    }

    public void Submitted()
    {
        Phase = AutoSubmitPhase.Fired;
        Reason = AutoSubmitStop.None;
        SecondsLeft = 0;
        Remaining = 0;
    }

    public void Reset()
    {
        Phase = AutoSubmitPhase.Idle;
        Reason = AutoSubmitStop.None;
        SecondsLeft = 0;
        Remaining = 0;
    }

    private void Stop(AutoSubmitStop why)
    {
        Phase = AutoSubmitPhase.Stopped;
        Reason = why;
        SecondsLeft = 0;
        Remaining = 0;
    }

    private static AutoSubmitStop StaticStop(AutoSubmitSnapshot s, AutoSubmitSettings cfg)
    {
        if (cfg.SkipIfFree && s.Free)
            return AutoSubmitStop.Free;
        // A free flight is never reported as diverted, even with SkipIfFree off.
        if (cfg.SkipIfDiverted && s.Diverted && !s.Free)
            return AutoSubmitStop.Diverted;
        if (cfg.SkipIfRemarks && s.Remarks > 0)
            return AutoSubmitStop.Remarks;
        return AutoSubmitStop.None;
    }
}

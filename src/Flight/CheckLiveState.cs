namespace ValdaTec.Flight;

/// <summary>
/// Live status of one per-phase behaviour check. Four states plus the judged-now flag:
/// - Pending       — gate or debounce still filling.
/// - Pass          — the check resolved to a judgment and passed.
/// - Violated      — the check resolved to a judgment and failed.
/// - NotApplicable — the check cannot run, with the reason.
///
/// JudgedNow marks the tick on which the shown state first became the judgment.
///
/// Pending carries optional progress (both null when no timer is running): GateLeft is
/// the remaining gate seconds; DebounceLeft / DebounceWindow are the remaining / total
/// debounce seconds.
///
/// Na carries why the check could not run.
/// </summary>
public sealed record CheckLiveState(
    string Key,
    CheckStatus Status,
    bool JudgedNow,
    double? DebounceLeft,
    double? DebounceWindow,
    double? GateLeft,
    NaReason? Na);

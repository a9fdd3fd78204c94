namespace ValdaTec.Flight;

/// <summary>One displayed row. A revised verdict keeps the status it replaced in
/// RevisedFrom, so the change explains itself.</summary>
public sealed record CheckRowInfo(
    string Key,
    CheckStatus Status,
    bool Soft,
    DateTime? RecoveredAt,
    DateTime? FailedAt,
    CheckStatus? RevisedFrom,
    bool ApproachReset,
    // The telemetry these sockets were read against, carried with the status that depended
    // on them, so the surface can mark the row stale once the live values move on.
    // Null when nothing captured a verdict, in which case there is nothing to be stale against.
    CheckSnapshot? AtVerdict);

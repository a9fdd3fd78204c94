/*
 * Immutable records that carry a check's status change with its optional details, check keys
 * grouped as passed, failed and not applicable, and a cockpit item change.
 */
namespace ValdaTec.Flight;

public sealed record CheckChange(
    string Key,
    CheckStatus Status,
    CheckStatus Was,
    double T,
    string? Observed = null,
    double? SecondsLeft = null,
    bool Final = false,
    bool Reset = false);

public sealed record CheckSummary(
    IReadOnlyList<string> Passed,
    IReadOnlyList<string> Failed,
    IReadOnlyList<string> NotApplicable);

public sealed record CockpitChange(
    CockpitItem Item,
    bool? On,
    double? Percent,
    bool Initial = false);

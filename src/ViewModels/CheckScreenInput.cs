/*
 * Gathers everything a check screen shows into one immutable record; the parameters with defaults
 * describe a checks page with nothing submitted.
 */
using ValdaTec.Flight;
// The sim snapshot + live flight-state fields a check page reads.
namespace ValdaTec.ViewModels;

/// <summary>
/// Record equality compares PriorViolations, Toggled and Replaced by reference, so two inputs
/// holding equal but separate sets are not equal.
/// </summary>
public sealed record CheckScreenInput(CheckSource Source, CheckBoardView Board, CheckLimits Limits,
    bool SimConnected, bool AutoRunning, bool AircraftKnown,
    string FlightLine, string AircraftLine, string AircraftType,
    DateTime Now, DateTime? ResumedAt, DateTime? LinkLostAt,
    IReadOnlyCollection<string> PriorViolations, bool CompactHeight, bool Narrow,
    IReadOnlySet<string> Toggled,
    bool OnChecksPage = true, bool OnMonitoringPage = false,
    bool AwaitingSubmit = false, bool Filed = false, CheckSubmitState SubmitState = CheckSubmitState.None,
    string? SubmitError = null,
    IReadOnlySet<string>? Replaced = null,
    bool OnHomePage = false,
    int? AutoSubmitIn = null);

/*
 * Declares immutable records carrying recovery inputs: aircraft category data or a category
 * failure with its request time, and runway data with ICAO and error.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using ValdaTec.Api;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

internal sealed record RecoveryCategoryInput(
    AircraftCategoryDto? Data,
    string? Title,
    double RequestedAt);

internal sealed record RecoveryCategoryFailure(string ErrorType, double RequestedAt);

internal sealed record RecoveryRunwaysInput(
    SimRunwaysDto Data,
    string? Icao,
    string? Error);

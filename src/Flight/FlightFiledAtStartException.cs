using ValdaTec.Api;

namespace ValdaTec.Flight;

/// <summary>The flight was already filed when its recording started (a held submission went
/// through, or the session is complete); the filed PIREP when known.</summary>
public sealed class FlightFiledAtStartException(PirepResultDto? pirep)
    : Exception("The flight is already filed")
{
    public PirepResultDto? Pirep { get; } = pirep;
}

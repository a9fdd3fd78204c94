namespace ValdaTec.Flight;

/// <summary>Fuel flow for the live panel: the burn over the last minute of sim time. A rise
/// (refuelling) starts the window over.</summary>
public sealed class FuelFlowMeter
{
    private const double WindowSec = 60;
    private const double MinSpanSec = 10;
    private readonly Queue<(double T, double Kg)> _samples = new();

    /// <summary>Kilograms per hour, null until the window spans <see cref="MinSpanSec"/>.</summary>
    public double? KgPerHour { get; private set; }

    public void Feed(double simSec, double fuelKg)
    {
        if (!double.IsFinite(fuelKg) || !double.IsFinite(simSec)) return;
        if (_samples.Count > 0 && (fuelKg > _samples.Last().Kg + 1 || simSec < _samples.Last().T))
            _samples.Clear();
        _samples.Enqueue((simSec, fuelKg));
        while (_samples.Count > 1 && simSec - _samples.Peek().T > WindowSec) _samples.Dequeue();
        var (t0, kg0) = _samples.Peek();
        var span = simSec - t0;
        KgPerHour = span >= MinSpanSec ? Math.Max(0, (kg0 - fuelKg) / span * 3600) : null;
    }

    /// <summary>The flow as shown: whole kilograms, to the nearest ten above 100 kg/h so the
    /// readout doesn't flicker; null when unknown or nothing burns.</summary>
    public static long? Display(double? kgPerHour) => kgPerHour is not { } x || !double.IsFinite(x) || x < 1 ? null
        : x < 100 ? (long)Math.Round(x) : (long)Math.Round(x / 10) * 10;
}

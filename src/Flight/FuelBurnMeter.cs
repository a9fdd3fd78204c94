using ValdaTec.Api;

namespace ValdaTec.Flight;

/// <summary>
/// Fuel burned over the flight: the fuel at the start plus every rise (refuelling) less the
/// fuel now. A rise while airborne or rolling fast is also handed out once, for the event log.
/// </summary>
public sealed class FuelBurnMeter
{
    /// <summary>A rise smaller than this (or 0.5 % of the load) is gauge noise, not fuel added.</summary>
    private const double RiseNoiseKg = 5;

    private double? _lastKg;
    private double _lowKg;
    private double _addedKg;
    private (double FromKg, double ToKg)? _airRise;

    /// <summary>Fuel on board at the start of the recording; null before the first reading.</summary>
    public double? StartKg { get; private set; }

    /// <summary>Fuel burned up to <paramref name="nowKg"/>, or up to the last reading when null;
    /// null before any reading.</summary>
    public double? BurnedKg(double? nowKg)
    {
        if (StartKg is not { } start) return null;
        var now = nowKg is { } n && double.IsFinite(n) && n >= 0 ? n : _lastKg;
        return now is { } kg ? Math.Max(0, start + _addedKg - kg) : null;
    }

    public void Feed(double kg, bool airborneOrFast, double t)
    {
        if (!double.IsFinite(kg) || kg < 0) return;
        if (StartKg is null || _lastKg is null)
        {
            StartKg ??= kg;
            _lastKg = _lowKg = kg;
            return;
        }
        // The rise is measured from the lowest reading since the last one counted, so fuel
        // creeping up a few kilograms a frame still adds up to a rise.
        var rise = kg - _lowKg;
        if (rise > Math.Max(RiseNoiseKg, _lowKg * 0.005))
        {
            _addedKg += rise;
            if (airborneOrFast) _airRise = (_lowKg, kg);
            _lowKg = kg;
        }
        else _lowKg = Math.Min(_lowKg, kg);
        _lastKg = kg;
    }

    /// <summary>The last rise seen while airborne or fast (from, to kg), once; null when none.</summary>
    public (double FromKg, double ToKg)? TakeAirRise()
    {
        var rise = _airRise;
        _airRise = null;
        return rise;
    }

    /// <summary>Continues a resumed session from the server's fuel figures: its start fuel and
    /// last reading. A fresh session (no sequence yet) starts from the first frame.</summary>
    public void Seed(SessionStateDto? state)
    {
        if (state is not { NextSeq: > 0 }) return;
        if (state.FuelStartKg is { } start && double.IsFinite(start) && start >= 0) StartKg = start;
        if (state.FuelEndKg is { } end && double.IsFinite(end) && end >= 0) _lastKg = _lowKg = end;
    }
}

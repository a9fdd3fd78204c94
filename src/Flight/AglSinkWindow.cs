namespace ValdaTec.Flight;

/// <summary>Sink rate measured from height-above-ground samples over a short sliding window, for
/// when the sim's vertical speed is missing at touchdown.</summary>
public sealed class AglSinkWindow(double windowSec)
{
    private readonly Queue<(double T, double Agl)> _samples = new();

    public void Push(double t, double aglFt)
    {
        // A clock stepping back restarts the window rather than mixing two timelines.
        if (_samples.Count > 0 && t < _samples.Last().T) _samples.Clear();
        _samples.Enqueue((t, aglFt));
        while (_samples.Count > 0 && t - _samples.Peek().T > windowSec) _samples.Dequeue();
    }

    public void Reset() => _samples.Clear();

    /// <summary>Least-squares slope of AGL over the window in ft/min (negative while sinking);
    /// null until the window spans <paramref name="minSpanSec"/> with at least
    /// <paramref name="minSamples"/> samples.</summary>
    public double? VsFpm(double minSpanSec, int minSamples)
    {
        if (_samples.Count < Math.Max(2, minSamples)) return null;
        double t0 = _samples.Peek().T;
        if (_samples.Last().T - t0 < minSpanSec) return null;
        double n = _samples.Count, st = 0, sa = 0, stt = 0, sta = 0;
        foreach (var (t, a) in _samples)
        {
            var x = t - t0;
            st += x; sa += a; stt += x * x; sta += x * a;
        }
        var den = n * stt - st * st;
        return den <= 0 ? null : (n * sta - st * sa) / den * 60;
    }
}

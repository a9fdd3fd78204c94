using System.Globalization;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>
/// The flight's diagnostic trace: one line per rule, phase or sim event with its time, kind, check
/// key and, when given, the frame's key figures. Sent with the flight's completion; kept in
/// memory only and bounded, the lines over the bound are counted, not kept.
/// </summary>
public sealed class DiagTrace
{
    public const int MaxLines = 5000;
    private readonly object _lock = new();
    private readonly List<string> _lines = [];
    private int _dropped;

    /// <summary>Number in the invariant culture, so the trace reads the same on every machine.</summary>
    public static string Num(double v, string fmt) => v.ToString(fmt, CultureInfo.InvariantCulture);

    public int Count { get { lock (_lock) return _lines.Count; } }

    public void Add(double t, string kind, string msg, string? key = null, SimFrame? f = null)
    {
        var line = $"{Num(t, "F1")}s [{kind}]" + (key is null ? "" : $" {key}") + ": " + msg;
        if (f is not null)
            line += $" | AGL {Num(f.AltitudeAglFt, "F0")} фт, MSL {Num(f.AltitudeMslFt, "F0")} фт, " +
                    $"IAS {Num(f.IasKt, "F0")} уз, GS {Num(f.GroundSpeedKt, "F0")} уз, VS {Num(f.VerticalSpeedFpm, "F0")} fpm, " +
                    $"тангаж {Num(f.PitchDeg, "F1")}°, крен {Num(f.BankDeg, "F1")}°" + (f.OnGround ? ", на земле" : "");
        lock (_lock)
        {
            if (_lines.Count < MaxLines) _lines.Add(line);
            else _dropped++;
        }
    }

    /// <summary>A copy of the lines, with a closing note when some did not fit.</summary>
    public List<string> Snapshot()
    {
        lock (_lock)
        {
            var copy = new List<string>(_lines);
            if (_dropped > 0) copy.Add($"строк трассы не вошло: {_dropped}");
            return copy;
        }
    }
}

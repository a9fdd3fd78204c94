using System.Text.Json;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>
/// The pilot's own stick and pedals, read from the device axes. An axis is learned when, over
/// the samples the pilot flew by hand, it moves with the sim's stick (or, without one, with the
/// control surface) closely enough; learned axes then stand in for the sim's stick values in the
/// burst. Every read of the source goes to <see cref="SnapshotRead"/>, so a replay that is handed
/// the same reads learns and fills the same way.
/// </summary>
public sealed class DeviceStick : IDisposable
{
    /// <summary>Hand-flown samples an axis needs before it can be learned.</summary>
    internal const int LearnSamples = 120;
    /// <summary>Correlation an axis must reach against its reference.</summary>
    internal const double LearnR = 0.9;
    /// <summary>Both the axis and the reference must have moved at least this much (of -1…1).</summary>
    internal const double LearnSpan = 0.3;

    private readonly IDeviceAxesSource _source;
    private readonly DeviceAxesFile _file;
    private readonly Action<string> _log;
    private readonly Action<string>? _warn;
    private readonly bool _replay;
    private readonly Dictionary<(string Key, StickRole Role, AxisRef Ref), Fit> _fits = [];
    private bool _learned, _disposed;

    public DeviceStick(IDeviceAxesSource source, DeviceAxesFile file, Action<string> log, Action<string>? warn, bool replay)
    {
        _source = source;
        _file = file;
        _log = log;
        _warn = warn;
        _replay = replay;
    }

    /// <summary>The layout in use: loaded from device-axes.json, plus what this flight learned.</summary>
    public DeviceAxesFile Configuration => _file;

    /// <summary>Receives every snapshot read from the source.</summary>
    public Action<DeviceAxesSnapshot>? SnapshotRead { get; set; }

    private DeviceAxesSnapshot Read()
    {
        var snapshot = _source.Read();
        SnapshotRead?.Invoke(snapshot);
        return snapshot;
    }

    /// <summary>The controls with the learned axes' readings in place of the sim's stick values;
    /// <see cref="ControlInputs.FromDevice"/> marks which ones came from a device.</summary>
    public ControlInputs? Fill(double t, ControlInputs? controls)
    {
        if (!_file.Enabled || _file.Axes.Count == 0) return controls;
        var snapshot = Read();
        double? pitch = null, roll = null, pedals = null;
        foreach (var stored in _file.Axes)
        {
            var index = IndexOf(snapshot, stored.Key);
            if (index < 0 || ControlInputs.FromRatio(snapshot.Values[index], stored.Sign) is not { } v) continue;
            switch (stored.Role)
            {
                case StickRole.Pitch: pitch ??= v; break;
                case StickRole.Roll: roll ??= v; break;
                default: pedals ??= v; break;
            }
        }
        if (pitch is null && roll is null && pedals is null) return controls;
        var c = controls ?? new ControlInputs();
        return c with
        {
            StickPitch = pitch ?? c.StickPitch,
            StickRoll = roll ?? c.StickRoll,
            Pedals = pedals ?? c.Pedals,
            FromDevice = (pitch is null ? 0 : ControlInputs.DeviceBitPitch)
                | (roll is null ? 0 : ControlInputs.DeviceBitRoll)
                | (pedals is null ? 0 : ControlInputs.DeviceBitPedals),
        };
    }

    /// <summary>One controls sample: while the pilot flies by hand (<paramref name="pilotInput"/>),
    /// each unlearned role's device axes are compared with the sim's stick, else its surface.</summary>
    public void Feed(double t, ControlsSample sample, bool pilotInput)
    {
        if (!_file.Enabled) return;
        var snapshot = Read();
        if (!pilotInput) return;
        var c = sample.Controls;
        Learn(snapshot, StickRole.Pitch, c.SimStickPitch, c.Elevator);
        Learn(snapshot, StickRole.Roll, c.SimStickRoll, c.Aileron);
        Learn(snapshot, StickRole.Pedals, c.SimPedals, c.Rudder);
    }

    private void Learn(DeviceAxesSnapshot snapshot, StickRole role, double? simStick, double? surface)
    {
        if (_file.Axes.Any(a => a.Role == role)) return;
        var (reference, kind) = simStick is { } s && double.IsFinite(s) ? (s, AxisRef.SimStick)
            : surface is { } f && double.IsFinite(f) ? (f, AxisRef.Surface) : (double.NaN, AxisRef.SimStick);
        if (!double.IsFinite(reference)) return;
        for (int i = 0; i < snapshot.Axes.Count && i < snapshot.Values.Length; i++)
        {
            var axis = snapshot.Axes[i];
            var value = snapshot.Values[i];
            if (!double.IsFinite(value) || _file.Skip.Contains(axis.Key) || _source.Quarantined.Contains(axis.Key)
                || _file.Axes.Any(a => a.Key == axis.Key)) continue;
            if (!_fits.TryGetValue((axis.Key, role, kind), out var fit)) _fits[(axis.Key, role, kind)] = fit = new Fit();
            fit.Add(value, reference);
            if (fit.N < LearnSamples || fit.SpanX < LearnSpan || fit.SpanY < LearnSpan || Math.Abs(fit.R) < LearnR) continue;
            _file.Axes.Add(new StoredAxis
            {
                Device = axis.Device, Name = axis.DeviceName, Role = role, Axis = axis.Axis.ToString(),
                Sign = fit.R < 0 ? -1 : 1, R = Math.Round(Math.Abs(fit.R), 3), Ref = kind,
                LearnedUtc = _replay ? default : DateTime.UtcNow,
            });
            _learned = true;
            _log($"ось {axis.DeviceName} [{axis.Key}] выучена как {role}: r={Math.Abs(fit.R):F2} по {(kind == AxisRef.SimStick ? "ручке сима" : "поверхности")}");
            if (kind == AxisRef.Surface)
                _warn?.Invoke($"{role}: ручки сима нет, ось {axis.Key} выучена по отклонению поверхности");
            _fits.Keys.Where(k => k.Role == role).ToList().ForEach(k => _fits.Remove(k));
            return;
        }
    }

    private static int IndexOf(DeviceAxesSnapshot snapshot, string key)
    {
        for (int i = 0; i < snapshot.Axes.Count && i < snapshot.Values.Length; i++)
            if (snapshot.Axes[i].Key == key) return i;
        return -1;
    }

    /// <summary>End of the flight: what was learned is kept in device-axes.json (a replay keeps nothing).</summary>
    public void Finish()
    {
        if (_replay || !_learned) return;
        _learned = false;
        _file.Save();
    }

    /// <summary>Whether this replayed stick ended where the live one is, so the live one's source
    /// can carry on in its place.</summary>
    public bool CanAdoptLiveSource(DeviceStick live)
    {
        static string Layout(DeviceAxesFile f) => JsonSerializer.Serialize(new
        {
            f.Enabled, f.Skip, Axes = f.Axes.Select(a => new { a.Key, a.Role, a.Sign, a.Ref }),
        });
        return _replay && !live._replay && !live._disposed && Layout(_file) == Layout(live._file);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _source.Dispose();
    }

    /// <summary>Running sums for the correlation of an axis (x) with its reference (y).</summary>
    private sealed class Fit
    {
        private double _sx, _sy, _sxx, _syy, _sxy, _minX = double.MaxValue, _maxX = double.MinValue,
            _minY = double.MaxValue, _maxY = double.MinValue;
        public int N { get; private set; }
        public double SpanX => _maxX - _minX;
        public double SpanY => _maxY - _minY;

        public void Add(double x, double y)
        {
            N++;
            _sx += x; _sy += y; _sxx += x * x; _syy += y * y; _sxy += x * y;
            _minX = Math.Min(_minX, x); _maxX = Math.Max(_maxX, x);
            _minY = Math.Min(_minY, y); _maxY = Math.Max(_maxY, y);
        }

        public double R
        {
            get
            {
                var vx = N * _sxx - _sx * _sx;
                var vy = N * _syy - _sy * _sy;
                return vx <= 0 || vy <= 0 ? 0 : (N * _sxy - _sx * _sy) / Math.Sqrt(vx * vy);
            }
        }
    }
}

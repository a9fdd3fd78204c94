using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValdaTec.Sim;

/// <summary>
/// Оси <b>реальных устройств</b> Windows — рули, штурвал, газ, педали — по <c>winmm.dll</c>.
/// Каждая ось нормализуется в диапазон −1…1 и отдаётся снимком через <see cref="Read"/>.
///
/// Устройства перебираются <b>по идентификатору Windows</b> и пересматриваются раз в
/// <see cref="RescanEvery"/> или сразу, когда устройство перестало отвечать. Имя устройства
/// берётся из реестра (OEMName), иначе из WinMM, иначе им служит его VID:PID.
/// </summary>
public sealed class WinMmDeviceAxes : IDeviceAxesSource, System.IDisposable
{
    static readonly System.TimeSpan RescanEvery = System.TimeSpan.FromSeconds(30);
    const int PollMs = 10;

    const uint JOYERR_NOERROR = 0;
    const uint JOY_RETURNAXES = 63;
    const uint JOYCAPS_HASZ = 1;
    const uint JOYCAPS_HASR = 2;
    const uint JOYCAPS_HASU = 4;
    const uint JOYCAPS_HASV = 8;

    readonly System.Threading.Thread _thread;
    volatile bool _stop;

    readonly object _lock = new();
    Device[] _devices = System.Array.Empty<Device>();
    DeviceAxesSnapshot _snapshot = DeviceAxesSnapshot.Empty;

    /// <summary>Поднимает опрос настоящих устройств; в не-Windows и без winmm —
    /// <see langword="null"/>, и керн живёт без осей устройств.</summary>
    public static WinMmDeviceAxes? Start()
    {
        // On any platform other than Windows no source is created, so callers must handle a null
        // result.
        if (!System.OperatingSystem.IsWindows())
            return null;
        try
        {
            // The result is discarded. The call only forces winmm.dll and its entry point to load,
            // so a missing library is caught here rather than on the polling thread.
            joyGetNumDevs();
        }
        catch (System.Exception e) when (e is System.DllNotFoundException or System.EntryPointNotFoundException)
        {
            CrashLog.Note($"оси устройств: winmm недоступна ({e.GetType().Name}) — ручка с устройства не пишется");
            return null;
        }
        // Rescan runs before the thread starts. The first Read therefore already lists every axis
        // found, with NaN values until the first Poll.
        var source = new WinMmDeviceAxes();
        source.Rescan();
        source._thread.Start();
        return source;
    }

    /// <summary>
    /// The background thread does not keep the process alive. Below-normal priority keeps the 10 ms
    /// polling from competing with the simulation.
    /// </summary>
    WinMmDeviceAxes() =>
        _thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "DeviceAxes", Priority = System.Threading.ThreadPriority.BelowNormal };

    public DeviceAxesSnapshot Read()
    {
        lock (_lock)
            return _snapshot;
    }

    public void Dispose()
    {
        _stop = true;
        // If Dispose is called from the polling thread itself, it skips the join, because a thread
        // waiting on itself would simply time out. Otherwise it waits at most 500 ms, and the loop
        // exits at its next check of _stop.
        if (!ReferenceEquals(System.Threading.Thread.CurrentThread, _thread) && _thread.IsAlive) _thread.Join(500);
    }

    void Loop()
    {
        var clock = Stopwatch.StartNew();
        var lastRescan = System.TimeSpan.Zero;
        while (!_stop)
        {
            try
            {
                // The first rescan from this loop happens RescanEvery after the thread starts,
                // since Start has already done one.
                if (clock.Elapsed - lastRescan >= RescanEvery)
                {
                    lastRescan = clock.Elapsed;
                    Rescan();
                }
                Poll();
            }
            catch (System.Exception e)
            {
                CrashLog.Note($"оси устройств: опрос сорвался ({e.GetType().Name}: {e.Message})");
                // After a failure the loop sleeps one extra second, so a persistent error is
                // logged about once a second rather than every PollMs.
                System.Threading.Thread.Sleep(1000);
            }
            System.Threading.Thread.Sleep(PollMs);
        }
    }

    void Poll()
    {
        // Rescan can replace _devices at any time. A local copy keeps this pass iterating over one
        // consistent array.
        var devices = _devices;
        if (devices.Length == 0)
            return;

        // Values are written device by device, axis by axis, in the same order Rescan used to
        // build the snapshot's axis list. If a device fails to answer, every one of its axes reads
        // NaN.
        var axes = _snapshot.Axes;
        var values = new double[axes.Count];
        var index = 0;
        var lost = false;
        foreach (var device in devices)
        {
            var info = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNAXES };
            var ok = joyGetPosEx(device.Id, ref info) == JOYERR_NOERROR;
            if (!ok)
                lost = true;
            for (var n = 0; n < device.Axes.Length; n++)
                values[index++] = ok ? Normalize(Raw(in info, device.Slots[n]), device.Ranges[n].Min, device.Ranges[n].Max) : double.NaN;
        }

        lock (_lock)
            _snapshot = new DeviceAxesSnapshot(axes, values);

        // A device that stopped answering triggers an immediate rescan instead of waiting for the
        // 30-second cycle.
        if (lost)
            Rescan();
    }

    void Rescan()
    {
        var devices = new List<Device>();
        var seen = new Dictionary<string, int>();
        // At most 16 joystick ids are probed, however many joyGetNumDevs reports.
        var count = System.Math.Min(joyGetNumDevs(), 16u);
        for (uint id = 0; id < count; id++)
        {
            var caps = default(JOYCAPSW);
            if (joyGetDevCapsW(id, ref caps, (uint)Marshal.SizeOf<JOYCAPSW>()) != JOYERR_NOERROR)
                continue;
            var info = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNAXES };
            // Ids that have capabilities but do not return a position are skipped, so unplugged
            // slots never become axes.
            if (joyGetPosEx(id, ref info) != JOYERR_NOERROR)
                continue;

            var hardware = $"{caps.wMid:X4}:{caps.wPid:X4}";
            // Devices sharing a VID:PID get distinct keys. For example, two identical pedals
            // become "VID:PID" and "VID:PID#2", numbered in id order.
            seen[hardware] = seen.TryGetValue(hardware, out var copies) ? copies + 1 : 1;
            var deviceKey = seen[hardware] == 1 ? hardware : $"{hardware}#{seen[hardware]}";
            // The name comes from the registry OEM name first, then the WinMM product name, and
            // finally the device key itself.
            var name = OemName(caps.wMid, caps.wPid) ?? caps.szPname?.Trim() ?? deviceKey;
            var axes = new List<DeviceAxis>();
            var ranges = new List<(uint Min, uint Max)>();
            var slots = new List<int>();

            // An axis whose reported max is not above its min is dropped. Its slot records which
            // JOYINFOEX field Raw reads for it.
            void AddAxis(char letter, int slot, uint min, uint max)
            {
                if (max <= min)
                    return;
                axes.Add(new DeviceAxis($"{deviceKey}/{letter}", deviceKey, name, letter));
                ranges.Add((min, max));
                slots.Add(slot);
            }

            // X and Y are always attempted. Z, R, U and V are added only when the matching wCaps
            // bit is set.
            AddAxis('X', 0, caps.wXmin, caps.wXmax);
            AddAxis('Y', 1, caps.wYmin, caps.wYmax);
            if ((caps.wCaps & JOYCAPS_HASZ) != 0)
                AddAxis('Z', 2, caps.wZmin, caps.wZmax);
            if ((caps.wCaps & JOYCAPS_HASR) != 0)
                AddAxis('R', 3, caps.wRmin, caps.wRmax);
            if ((caps.wCaps & JOYCAPS_HASU) != 0)
                AddAxis('U', 4, caps.wUmin, caps.wUmax);
            if ((caps.wCaps & JOYCAPS_HASV) != 0)
                AddAxis('V', 5, caps.wVmin, caps.wVmax);

            // A device left with no usable axes is ignored entirely.
            if (axes.Count != 0)
                devices.Add(new Device { Id = id, Axes = axes.ToArray(), Ranges = ranges.ToArray(), Slots = slots.ToArray() });
        }

        var allAxes = devices.SelectMany(d => d.Axes).ToArray();
        bool changed;
        lock (_lock)
        {
            // Only a change in the ordered list of axis keys resets all values to NaN. An
            // unchanged rescan keeps the last polled values.
            changed = !allAxes.Select(a => a.Key).SequenceEqual(_snapshot.Axes.Select(a => a.Key));
            _devices = devices.ToArray();
            if (changed)
                _snapshot = new DeviceAxesSnapshot(allAxes, Enumerable.Repeat(double.NaN, allAxes.Length).ToArray());
        }

        // Logging happens only when the axis set changed, so the periodic rescans stay quiet.
        if (changed)
            CrashLog.Note(devices.Count == 0
                ? "оси устройств: игровых устройств Windows не видно"
                : "оси устройств: " + string.Join("; ", devices.Select(d =>
                    $"{d.Axes[0].DeviceName} [{d.Axes[0].Device}] оси {new string(d.Axes.Select(a => a.Axis).ToArray())}")));
    }

    /// <summary>
    /// This maps the raw range linearly onto −1…1 and clamps it. For example, with min 0 and max
    /// 65535, raw 0 gives −1, raw 65535 gives 1, and raw 16384 gives about −0.5.
    /// </summary>
    internal static double Normalize(uint raw, uint min, uint max)
    {
        if (max <= min)
            return double.NaN;
        return System.Math.Clamp(((double)raw - min) / ((double)max - min) * 2 - 1, -1, 1);
    }

    /// <summary>
    /// Slots 0–5 correspond to X, Y, Z, R, U and V. Any slot above 4 reads the V position.
    /// </summary>
    static uint Raw(in JOYINFOEX info, int slot) => slot switch
    {
        0 => info.dwXpos,
        1 => info.dwYpos,
        2 => info.dwZpos,
        3 => info.dwRpos,
        4 => info.dwUpos,
        _ => info.dwVpos,
    };

    /// <summary>
    /// The current user's registry hive is checked before the machine-wide one, and a blank OEMName
    /// is treated as absent. Any registry exception yields null, so the caller falls back to the
    /// WinMM name.
    /// </summary>
    static string? OemName(ushort vid, ushort pid)
    {
        if (!System.OperatingSystem.IsWindows())
            return null;
        try
        {
            var path = $"System\\CurrentControlSet\\Control\\MediaProperties\\PrivateProperties\\Joystick\\OEM\\VID_{vid:X4}&PID_{pid:X4}";
            foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                using var key = root.OpenSubKey(path);
                if (key?.GetValue("OEMName") is string oem && oem.Trim().Length > 0)
                    return oem.Trim();
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Axes, Ranges and Slots are parallel arrays of equal length. Index n in each describes the
    /// same axis.
    /// </summary>
    sealed class Device
    {
        public required uint Id { get; init; }
        public required DeviceAxis[] Axes { get; init; }
        public required (uint Min, uint Max)[] Ranges { get; init; }
        public required int[] Slots { get; init; }
    }

    [DllImport("winmm.dll", EntryPoint = "joyGetNumDevs")]
    static extern uint joyGetNumDevs();

    [DllImport("winmm.dll", EntryPoint = "joyGetDevCapsW", CharSet = CharSet.Unicode)]
    static extern uint joyGetDevCapsW(uint uJoyID, ref JOYCAPSW pjc, uint cbjc);

    [DllImport("winmm.dll", EntryPoint = "joyGetPosEx")]
    static extern uint joyGetPosEx(uint uJoyID, ref JOYINFOEX pji);

    /// <summary>
    /// The field order and the fixed string lengths must match the native structure. The size
    /// passed to joyGetDevCapsW is taken from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct JOYCAPSW
    {
        public ushort wMid;
        public ushort wPid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint wXmin;
        public uint wXmax;
        public uint wYmin;
        public uint wYmax;
        public uint wZmin;
        public uint wZmax;
        public uint wNumButtons;
        public uint wPeriodMin;
        public uint wPeriodMax;
        public uint wRmin;
        public uint wRmax;
        public uint wUmin;
        public uint wUmax;
        public uint wVmin;
        public uint wVmax;
        public uint wCaps;
        public uint wMaxAxes;
        public uint wNumAxes;
        public uint wMaxButtons;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szRegKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szOEMVxD;
    }

    /// <summary>
    /// dwSize must be set to the marshalled size of this struct before every joyGetPosEx call.
    /// dwFlags selects which fields are filled in.
    /// </summary>
    struct JOYINFOEX
    {
        public uint dwSize;
        public uint dwFlags;
        public uint dwXpos;
        public uint dwYpos;
        public uint dwZpos;
        public uint dwRpos;
        public uint dwUpos;
        public uint dwVpos;
        public uint dwButtons;
        public uint dwButtonNumber;
        public uint dwPOV;
        public uint dwReserved1;
        public uint dwReserved2;
    }
}

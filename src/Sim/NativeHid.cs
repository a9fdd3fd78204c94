using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ValdaTec.Sim;

/// <summary>
/// The device axes decoded by <see cref="HidLayout"/> need raw HID reports, which .NET has no API
/// for. hid.dll + cfgmgr32.dll, taken as the OS shipped them. The DllImports are lazy, so their
/// absence is a null result, not a startup failure.
/// </summary>
internal sealed partial class NativeHid : IHidBackend
{
    Guid _hidGuid;

    [DllImport("hid.dll", EntryPoint = "HidD_GetHidGuid")]
    static extern void HidD_GetHidGuid(out Guid hidGuid);

    [DllImport("hid.dll", EntryPoint = "HidD_GetAttributes")]
    [return: MarshalAs(UnmanagedType.U1)]
    static extern bool HidD_GetAttributes(SafeFileHandle h, ref HIDD_ATTRIBUTES attributes);

    [DllImport("hid.dll", EntryPoint = "HidD_GetPreparsedData")]
    [return: MarshalAs(UnmanagedType.U1)]
    static extern bool HidD_GetPreparsedData(SafeFileHandle h, out nint preparsed);

    [DllImport("hid.dll", EntryPoint = "HidD_FreePreparsedData")]
    [return: MarshalAs(UnmanagedType.U1)]
    static extern bool HidD_FreePreparsedData(nint preparsed);

    [DllImport("hid.dll", EntryPoint = "HidD_GetProductString")]
    [return: MarshalAs(UnmanagedType.U1)]
    static extern bool HidD_GetProductString(SafeFileHandle h, byte[] buffer, int length);

    [DllImport("hid.dll", EntryPoint = "HidP_GetCaps")]
    static extern int HidP_GetCaps(nint preparsed, out HIDP_CAPS caps);

    [DllImport("hid.dll", EntryPoint = "HidP_GetValueCaps")]
    static extern int HidP_GetValueCaps(int reportType, [Out] HIDP_VALUE_CAPS[] caps,
        ref ushort length, nint preparsed);

    [DllImport("hid.dll", EntryPoint = "HidP_GetUsageValue")]
    static extern int HidP_GetUsageValue(int reportType, ushort usagePage, ushort linkCollection,
        ushort usage, out uint value, nint preparsed, byte[] report, uint reportLength);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_List_SizeW",
        CharSet = CharSet.Unicode)]
    static extern uint CM_Get_Device_Interface_List_SizeW(out uint length, ref Guid interfaceClass,
        nint deviceId, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_ListW",
        CharSet = CharSet.Unicode)]
    static extern uint CM_Get_Device_Interface_ListW(ref Guid interfaceClass, nint deviceId,
        [Out] char[] buffer, uint length, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode,
        SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
    static extern bool ReadFile(SafeFileHandle h, nint buffer, uint length, nint read, nint overlapped);

    [DllImport("kernel32.dll", EntryPoint = "GetOverlappedResult", SetLastError = true)]
    static extern bool GetOverlappedResult(SafeFileHandle h, nint overlapped,
        out uint transferred, [MarshalAs(UnmanagedType.Bool)] bool wait);

    [DllImport("kernel32.dll", EntryPoint = "CancelIoEx", SetLastError = true)]
    static extern bool CancelIoEx(SafeFileHandle h, nint overlapped);

    const uint GENERIC_READ = 0x80000000;
    const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2;
    const uint OPEN_EXISTING = 3, FILE_FLAG_OVERLAPPED = 0x40000000;
    const int ERROR_IO_PENDING = 997;
    const int HIDP_STATUS_SUCCESS = unchecked((int)0x00110000);
    const int HidP_Input = 0;
    const uint CR_SUCCESS = 0, CR_BUFFER_SMALL = 26, CM_GET_DEVICE_INTERFACE_LIST_PRESENT = 0x0;

    // The struct is 72 bytes: the value-data union and the five button-only fields sit between
    // these two. Explicit offsets keep the file's own offsets the ones authoritative.
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    struct HIDP_VALUE_CAPS
    {
        [FieldOffset(0)] public ushort UsagePage;
        [FieldOffset(2)] public byte ReportID;
        [FieldOffset(6)] public ushort LinkCollection;
        [FieldOffset(12)] public byte IsRange;
        [FieldOffset(18)] public ushort BitSize;
        [FieldOffset(20)] public ushort ReportCount;
        [FieldOffset(40)] public int LogicalMin;
        [FieldOffset(44)] public int LogicalMax;
        [FieldOffset(56)] public ushort UsageMin;
        [FieldOffset(58)] public ushort UsageMax;
    }

    struct HIDD_ATTRIBUTES
    {
        public int Size;
        public ushort VendorID, ProductID, VersionNumber;
    }

    struct HIDP_CAPS
    {
        public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength,
            FeatureReportByteLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps,
            NumberInputDataIndices, NumberOutputButtonCaps, NumberOutputValueCaps,
            NumberOutputDataIndices, NumberFeatureButtonCaps, NumberFeatureValueCaps,
            NumberFeatureDataIndices;
    }

    NativeHid(Guid hidGuid) => _hidGuid = hidGuid;

    /// <summary>
    /// The first use resolves HidD_GetHidGuid and runs one interface-list query; a machine without
    /// the HID stack gets a null result and the caller goes without device axes — never a start
    /// failure.
    /// </summary>
    internal static NativeHid? TryCreate()
    {
        try
        {
            HidD_GetHidGuid(out var guid);
            // HidD_GetHidGuid fills a local, and the ref call below gets its own copy, so the GUID
            // stored in the instance is the one hid.dll returned.
            var guidCopy = guid;
            // This probe is there only to bind cfgmgr32.dll now, so a missing DLL or entry point
            // is caught here rather than on the first enumeration. Its result is ignored.
            CM_Get_Device_Interface_List_SizeW(out _, ref guidCopy, 0, 0);
            return new(guid);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            CrashLog.Note($"оси устройств: hid.dll недоступна ({e.GetType().Name}) " +
                          "— ручка с устройства не пишется");
            return null;
        }
    }

    public IReadOnlyList<string>? ListPaths()
    {
        // The device list can grow between the size query and the list query, which gives
        // CR_BUFFER_SMALL. Each attempt asks for a fresh size, and three attempts in a row end as
        // that failure.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var guid = _hidGuid;
            var cr = CM_Get_Device_Interface_List_SizeW(out var length, ref guid, 0, 0);
            if (cr != CR_SUCCESS) { NoteFailure("размер", cr); return null; }
            // The length counts UTF-16 chars, including the final extra NUL, so a length of one is
            // an empty list.
            if (length <= 1) return [];
            var buffer = new char[length];
            var cr2 = CM_Get_Device_Interface_ListW(ref guid, 0, buffer, length, 0);
            if (cr2 == CR_BUFFER_SMALL) continue;
            if (cr2 != CR_SUCCESS) { NoteFailure("список", cr2); return null; }
            // The buffer holds paths separated by NUL and ends with an extra NUL.
            // RemoveEmptyEntries drops the empty tail.
            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
        NoteFailure("список", CR_BUFFER_SMALL);
        return null;
    }

    readonly HashSet<string> _notedFailures = [];

    /// <summary>
    /// Once per distinct failure step and code: a persistently broken HID stack shows up as one
    /// note, not a row per enumeration.
    /// </summary>
    void NoteFailure(string step, uint cr)
    {
        bool fresh;
        // The key is step plus code, for example "список:26". A repeat of the same pair is not
        // noted again.
        lock (_notedFailures) fresh = _notedFailures.Add($"{step}:{cr}");
        if (fresh)
            CrashLog.Note($"оси устройств: перечень HID не удался ({step}, CONFIGRET {cr}) " +
                          "— устройства не трогаю до следующего перечня");
    }

    public HidDeviceInfo? Describe(string path)
    {
        // Zero access rights: only attributes and capabilities are queried, and these need no read
        // access.
        using var h = CreateFileW(path, 0, FILE_SHARE_READ | FILE_SHARE_WRITE, 0, OPEN_EXISTING, 0, 0);
        if (h.IsInvalid) return null;

        // Size has to be set before the call.
        var attrs = new HIDD_ATTRIBUTES { Size = Marshal.SizeOf<HIDD_ATTRIBUTES>() };
        if (!HidD_GetAttributes(h, ref attrs)) return null;
        // From here on, pp has to be freed on every path, and the finally below does that.
        if (!HidD_GetPreparsedData(h, out var pp)) return null;
        try
        {
            if (HidP_GetCaps(pp, out var caps) != HIDP_STATUS_SUCCESS) return null;

            var info = new HidDeviceInfo(
                path, attrs.VendorID, attrs.ProductID, Product: null,
                caps.UsagePage, caps.Usage, Array.Empty<HidAxisCap>());

            // The string and the value caps are for controllers only — a keyboard or mouse stays
            // an exclusion decided from the two usages above.
            if (!HidLayout.IsController(info)) return info;

            return info with
            {
                Product = ProductString(h),
                Caps = ValueCaps(pp, caps.NumberInputValueCaps),
            };
        }
        finally { HidD_FreePreparsedData(pp); }
    }

    public IHidReader? Open(HidDeviceInfo info, HidAxisCap[] axes)
    {
        // The label is four hex digits each, for example vid 0x12 and pid 0xAB give "0012:00AB".
        var label = $"{info.Vid:X4}:{info.Pid:X4}";
        // FILE_SHARE_READ | FILE_SHARE_WRITE: the simulator keeps its own handle to the stick.
        var h = CreateFileW(info.Path, GENERIC_READ,
            FILE_SHARE_READ | FILE_SHARE_WRITE, 0, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        // An invalid result is still a SafeFileHandle, so it is disposed as well.
        if (h.IsInvalid)
        {
            // Access denied on a stick another app holds exclusively is an expected state, but it
            // is noted so a missing stick in the record is explainable.
            CrashLog.Note($"оси устройств: {label} не открылось на чтение " +
                          $"(код {Marshal.GetLastPInvokeError()})");
            h.Dispose(); return null;
        }
        if (!HidD_GetPreparsedData(h, out var pp)) { h.Dispose(); return null; }
        // A device with no input report length has nothing to read. Resources are released in
        // reverse order of acquisition.
        if (HidP_GetCaps(pp, out var caps) != HIDP_STATUS_SUCCESS || caps.InputReportByteLength == 0)
        {
            HidD_FreePreparsedData(pp);
            h.Dispose();
            return null;
        }
        // The handle and the preparsed data now belong to the Reader, and its thread frees both.
        return new Reader(h, pp, caps.InputReportByteLength, label, axes);
    }

    static HidAxisCap[] ValueCaps(nint pp, ushort count)
    {
        if (count == 0) return [];
        var raw = new HIDP_VALUE_CAPS[count];
        // n goes in as the array's capacity and comes back as the number of caps written. Only
        // that prefix is read.
        var n = count;
        if (HidP_GetValueCaps(HidP_Input, raw, ref n, pp) != HIDP_STATUS_SUCCESS) return [];

        var axes = new List<HidAxisCap>();
        foreach (var c in raw.AsSpan(0, n))
        {
            if (c.IsRange != 0)
            {
                // A range cap is many axes sharing one definition — expanded so a slider at usage
                // C0..C7 can be configured one at a time. Bounded, so a malformed range cannot
                // build a huge picker.
                for (var u = c.UsageMin; u <= c.UsageMax && u - c.UsageMin < 16; u++)
                    axes.Add(new(
                        c.UsagePage,
                        (ushort)u,
                        c.LinkCollection,
                        c.ReportID,
                        c.LogicalMin,
                        c.LogicalMax,
                        c.BitSize));
            }
            else if (c.ReportCount <= 1)
                axes.Add(new(
                    c.UsagePage,
                    c.UsageMin,
                    c.LinkCollection,
                    c.ReportID,
                    c.LogicalMin,
                    c.LogicalMax,
                    c.BitSize));
        }
        return [.. axes];
    }

    static string? ProductString(SafeFileHandle h)
    {
        // 256 bytes is 128 UTF-16 chars. The string ends at its first NUL, and the rest of the
        // buffer stays zero.
        var buf = new byte[256];
        if (!HidD_GetProductString(h, buf, buf.Length)) return null;
        var s = Encoding.Unicode.GetString(buf);
        var nul = s.IndexOf('\0');
        s = (nul >= 0 ? s[..nul] : s).Trim();
        return s.Length > 0 ? s : null;
    }

    /// <summary>One overlapped read at a time on a background thread: ReadFile, wait,
    /// GetOverlappedResult. A read error marks the device lost and ends the loop.</summary>
    sealed partial class Reader : IHidReader
    {
        readonly SafeFileHandle _h;
        readonly nint _pp;
        readonly int _len;
        readonly string _label;
        readonly HidAxisCap[] _axes;
        readonly double[] _values;
        readonly object _lock = new();
        readonly Thread _thread;
        volatile bool _lost, _stop;

        public bool Lost => _lost;

        public Reader(SafeFileHandle h, nint pp, int len, string label, HidAxisCap[] axes)
        {
            _h = h;
            _pp = pp;
            _len = len;
            _label = label;
            _axes = axes;
            // NaN means no reading, both before the first report and after the device is lost.
            _values = [.. Enumerable.Repeat(double.NaN, axes.Length)];
            _thread = new Thread((ThreadStart)Run) { IsBackground = true, Name = $"DeviceAxes {label}" };
            _thread.Start();
        }

        public void Read(Span<double> into)
        {
            // Only the overlap is copied. A longer span keeps its tail unchanged.
            lock (_lock) _values.AsSpan(0, Math.Min(into.Length, _values.Length)).CopyTo(into);
        }

        public void Dispose()
        {
            _stop = true;
            // The reader thread never joins itself. The loop checks _stop at least every 250 ms,
            // so the join normally ends well inside its bound. The handle is released by Run, not
            // here.
            if (Thread.CurrentThread != _thread && _thread.IsAlive) _thread.Join(1500);
        }

        void Run()
        {
            // The OS writes into the overlapped block and the buffer after ReadFile returns, so
            // both live in unmanaged memory that the GC cannot move.
            var ovLen = Marshal.SizeOf<NativeOverlapped>();
            var ovPtr = Marshal.AllocHGlobal(ovLen);
            var buf = Marshal.AllocHGlobal(_len);
            var data = new byte[_len];
            using var evt = new ManualResetEvent(false);
            var pending = false;
            try
            {
                while (!_stop)
                {
                    // A manual-reset event stays signalled from the last read until it is reset.
                    evt.Reset();
                    // A fresh OVERLAPPED is written for each read, so no status or offset carries
                    // over from the previous one.
                    Marshal.StructureToPtr(
                        new NativeOverlapped { EventHandle = evt.SafeWaitHandle.DangerousGetHandle() },
                        ovPtr, false);
                    // A read that completes at once also signals the event, so both outcomes go
                    // through the same wait.
                    if (!ReadFile(_h, buf, (uint)_len, 0, ovPtr))
                    {
                        var err = Marshal.GetLastPInvokeError();
                        if (err != ERROR_IO_PENDING) { Lose(err); return; }
                    }
                    // While this is set, the driver may still write into buf and ovPtr, and
                    // finally has to cancel and wait before freeing them.
                    pending = true;
                    while (!evt.WaitOne(250)) if (_stop) return;
                    pending = false;
                    if (!GetOverlappedResult(_h, ovPtr, out var transferred, false))
                    {
                        Lose(Marshal.GetLastPInvokeError());
                        return;
                    }
                    if (transferred == 0) continue;
                    // Cleared so that bytes past a short report read as zero rather than as the
                    // previous report.
                    Array.Clear(data);
                    Marshal.Copy(buf, data, 0, (int)Math.Min(transferred, (uint)_len));
                    Parse(data);
                }
            }
            catch (Exception e)
            {
                CrashLog.Note($"оси устройств: {_label} чтение сорвалось ({e.GetType().Name}: {e.Message})");
                Lose();
            }
            finally
            {
                if (pending)
                {
                    // Best effort; the wait event and the overlapped buffer outlive the read.
                    CancelIoEx(_h, ovPtr);
                    // Waiting here keeps the FreeHGlobal calls below until the cancelled read has
                    // finished.
                    GetOverlappedResult(_h, ovPtr, out _, true);
                }
                Marshal.FreeHGlobal(buf);
                Marshal.FreeHGlobal(ovPtr);
                // Every exit from the loop, whether stop, loss or exception, ends here, so the
                // handle and preparsed data are freed exactly once.
                HidD_FreePreparsedData(_pp);
                _h.Dispose();
            }
        }

        void Lose(int err = 0)
        {
            // Errors that arrive after a stop request come from shutting down and are not a lost
            // device.
            if (_stop) return;
            _lost = true;
            // Values are reset to NaN so readers see no position rather than the last stale one.
            lock (_lock) Array.Fill(_values, double.NaN);
            CrashLog.Note($"оси устройств: {_label} отвалилось (код {err}) — жду перечня");
        }
    }
}

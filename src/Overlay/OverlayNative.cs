using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace ValdaTec.Overlay;

/// <summary>
/// The overlay's window, made native. Avalonia alone gives none of this: there is no API for
/// click-through, no-focus, the host backdrop or the DPI the monitor reports.
///
/// <para>
/// Click-through is the load-bearing part. Without it the overlay is an ordinary topmost
/// window and swallows every click aimed at the sim. <c>WS_EX_TRANSPARENT</c> together with
/// <c>WS_EX_LAYERED</c> is what lets the input fall through; <c>WS_EX_NOACTIVATE</c> stops it
/// taking focus.
/// </para>
/// </summary>
internal static class OverlayNative
{
    /// <summary>
    /// HWND_TOPMOST for SetWindowPos's insert-after handle.
    /// </summary>
    private static readonly IntPtr HwndTopmost = new(-1);

    /// <summary>
    /// GWL_EXSTYLE index; the Ptr variant is needed so the call is right on 64-bit.
    /// </summary>
    private const int GwlExStyle = -20;

    private const long WsExTransparent = 0x00000020;
    private const long WsExToolWindow = 0x00000080;
    private const long WsExAppWindow = 0x00040000;
    private const long WsExLayered = 0x00080000;
    private const long WsExNoActivate = 0x08000000;

    /// <summary>
    /// LWA_ALPHA: use the alpha argument and ignore the colour key.
    /// </summary>
    private const uint LwaAlpha = 0x00000002;

    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    /// <summary>
    /// DWMWA_USE_HOSTBACKDROPBRUSH.
    /// </summary>
    private const int DwmUseHostBackdropBrush = 17;

    private const uint MonitorDefaultToPrimary = 1;

    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// MDT_EFFECTIVE_DPI, the scaled DPI that matches what the user set.
    /// </summary>
    private const int MdtEffectiveDpi = 0;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr h, int i);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr h, int i, IntPtr v);

    [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
    private static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr h, IntPtr after,
        int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr h, out Rect r);

    // Win32 RECT.
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(IntPtr h);

    [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);

    [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
    private static extern IntPtr MonitorFromPoint(Point p, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
    private static extern bool GetMonitorInfo(IntPtr mon, ref MonitorInfo mi);

    // The per-monitor DPI the monitor reports itself.
    [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
    private static extern int GetDpiForMonitor(IntPtr mon, int type, out uint x, out uint y);

    /// <summary>
    /// Adds the tool-window, no-activate, transparent and layered bits and drops the
    /// app-window bit, so the window takes no focus, lets clicks through and stays off the taskbar.
    /// </summary>
    public static void ApplyStyles(nint hwnd)
    {
        // Every entry point is a no-op off Windows or before a native handle exists.
        if (hwnd == IntPtr.Zero || !OperatingSystem.IsWindows()) return;

        var ex = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
        var to = (ex
            | WsExToolWindow
            | WsExNoActivate
            | WsExTransparent
            | WsExLayered)
            & ~WsExAppWindow;

        // Skipped when nothing changes so the style is not rewritten on every call.
        if (to != ex) SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(to));
    }

    /// <summary>
    /// Fades the layered window as a whole. The card content sits inside a fully
    /// transparent backdrop, so <c>Control.Opacity</c> alone would animate nothing.
    /// </summary>
    public static void SetAlpha(nint hwnd, byte alpha)
    {
        if (hwnd == IntPtr.Zero || !OperatingSystem.IsWindows()) return;
        // The colour key is ignored because only LWA_ALPHA is passed; 0 is fully transparent and
        // 255 is opaque.
        SetLayeredWindowAttributes(hwnd, 0, alpha, LwaAlpha);
    }

    /// <summary>Moves the window and puts it above all non-topmost windows, without activating it.</summary>
    public static void MoveTopmost(nint hwnd, int x, int y)
    {
        if (hwnd == IntPtr.Zero || !OperatingSystem.IsWindows()) return;
        // Size is kept; it is topmost without taking activation from the sim.
        SetWindowPos(hwnd, HwndTopmost, x, y, 0, 0, SwpNoActivate | SwpNoSize);
    }

    public static void Move(nint hwnd, int x, int y)
    {
        if (hwnd == IntPtr.Zero || !OperatingSystem.IsWindows()) return;
        // Position only: z-order, size and activation stay as they are.
        SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
    }

    /// <summary>The window's size as Win32 has it, in device pixels, or null off Windows.</summary>
    public static (int W, int H)? Size(nint hwnd)
    {
        if (hwnd == IntPtr.Zero || !OperatingSystem.IsWindows()) return null;
        // Width and height are derived from the rectangle, e.g. left 100 and right 500 give a
        // width of 400.
        return GetWindowRect(hwnd, out var r) ? (r.Right - r.Left, r.Bottom - r.Top) : null;
    }

    /// <summary>
    /// Turns the DWM host backdrop brush on or off for the window.
    /// </summary>
    public static void UseHostBackdrop(nint hwnd, bool on)
    {
        if (hwnd == IntPtr.Zero || !OperatingSystem.IsWindows()) return;

        int v = on ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DwmUseHostBackdropBrush, ref v, sizeof(int));
    }

    /// <summary>
    /// Whether Windows transparency effects are on. Null means read the registry; a test
    /// sets it, since HKCU is a thing tests should be able to change without touching it.
    /// </summary>
    public static bool? TransparencyEffectsOverride { get; set; }

    public static bool TransparencyEffectsOn()
    {
        // The override wins even off Windows.
        if (TransparencyEffectsOverride is { } o) return o;
        if (!OperatingSystem.IsWindows()) return false;

        // Absent means the Windows default, which is on, so absence is not false.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a missing value or a non-int value all count as on; only an explicit
            // 0 is off.
            return key?.GetValue("EnableTransparency") is not int v || v != 0;
        }
        catch
        {
            // An unreadable registry is treated like a missing value: on.
            return true;
        }
    }

    /// <summary>
    /// The running sim's monitor as X, Y, Width, Height. A test sets it, since which
    /// monitor the sim is on can only be known at run time.
    /// </summary>
    public static (int X, int Y, int W, int H)? SimMonitorOverride { get; set; }

    /// <summary>
    /// The bounds of the monitor the sim is on: x, y, width, height, in device pixels.
    /// Falls back to the primary monitor when no sim window is found.
    /// </summary>
    public static (int X, int Y, int W, int H) SimMonitor()
    {
        // The override skips the process scan entirely.
        if (SimMonitorOverride is { } o) return o;

        var mon = IntPtr.Zero;

        if (OperatingSystem.IsWindows())
        {
            // Names are tried in list order, and the first with a visible main window decides the
            // monitor.
            foreach (var h in SimWindows())
                if (IsWindowVisible(h)) { mon = MonitorFromWindow(h, MonitorDefaultToNearest); break; }

            // Point (0,0) is always on the primary monitor.
            if (mon == IntPtr.Zero)
                mon = MonitorFromPoint(new Point { X = 0, Y = 0 }, MonitorDefaultToPrimary);

            // GetMonitorInfo needs the Size field set before the call.
            var mi = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (mon != IntPtr.Zero && GetMonitorInfo(mon, ref mi))
                return (mi.Monitor.Left, mi.Monitor.Top,
                    mi.Monitor.Right - mi.Monitor.Left,
                    mi.Monitor.Bottom - mi.Monitor.Top);
        }

        // Last resort when nothing could be queried, for example off Windows.
        return (0, 0, 1920, 1080);
    }

    private static readonly string[] SimProcesses =
        ["FlightSimulator", "FlightSimulator2024", "X-Plane"];

    /// <summary>The main windows of the running simulator processes, in list order.</summary>
    internal static List<IntPtr> SimWindows()
    {
        var windows = new List<IntPtr>();
        foreach (var name in SimProcesses)
        {
            Process[] procs;
            // The lookup can throw, for instance when access is denied; that name is skipped.
            try { procs = Process.GetProcessesByName(name); }
            catch { continue; }
            foreach (var p in procs)
                using (p)
                {
                    try
                    {
                        var h = p.MainWindowHandle;
                        if (h != IntPtr.Zero) windows.Add(h);
                    }
                    catch { /* exited mid-probe */ }
                }
        }
        return windows;
    }

    // Win32 MONITORINFO, with plain RECTs.
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        /// <summary>
        /// Must hold the struct's size before calling GetMonitorInfo.
        /// </summary>
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
    }

    // Win32 POINT.
    [StructLayout(LayoutKind.Sequential)]
    private struct Point
    {
        public int X, Y;
    }

    /// <summary>
    /// DPI scale of the monitor containing the given desktop point, where 1.0 is 96 DPI.
    /// </summary>
    public static double MonitorScale(int x, int y)
    {
        if (!OperatingSystem.IsWindows()) return 1.0;

        try
        {
            var hmon = MonitorFromPoint(new Point { X = x, Y = y }, MonitorDefaultToNearest);
            // Only the X DPI is used; a zero or failing result falls back to 1.0. Example: 144 DPI
            // gives 1.5.
            if (GetDpiForMonitor(hmon, MdtEffectiveDpi, out var dx, out _) == 0 && dx > 0)
                return dx / 96.0;
        }
        catch
        {
            // No shcore, or it refused: fall through to 1.0.
        }
        return 1.0;
    }
}

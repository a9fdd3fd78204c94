using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace ValdaTec.Photos;

/// <summary>
/// The system-wide screenshot shortcut. On Windows a background thread owns the registration
/// (RegisterHotKey with no window posts WM_HOTKEY to that thread's queue) and raises
/// <see cref="Pressed"/>; elsewhere no shortcut can be registered and <see cref="SetAsync"/>
/// answers false.
/// </summary>
internal sealed class GlobalScreenshotHotkey
{
    public const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8;
    private const uint MOD_NOREPEAT = 0x4000, WM_HOTKEY = 0x0312, WM_APP = 0x8000;
    private const int HotkeyId = 1;

    private readonly ConcurrentQueue<(uint Mods, uint Key, TaskCompletionSource<bool> Done)> _requests = new();
    private readonly object _gate = new();
    private uint _threadId;
    private (uint Mods, uint Key)? _current;

    /// <summary>Raised on the hotkey thread; the view model posts it on to the UI thread.</summary>
    public event Action? Pressed;

    /// <summary>
    /// Registers the combination instead of the current one. False when the system refuses it
    /// (another program holds it); the previous combination then stays registered.
    /// </summary>
    public Task<bool> SetAsync(uint mods, uint vk)
    {
        if (!OperatingSystem.IsWindows()) return Task.FromResult(false);
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _requests.Enqueue((mods, vk, done));
        if (!PostThreadMessage(EnsureThread(), WM_APP, 0, 0)) done.TrySetResult(false);
        return done.Task;
    }

    private uint EnsureThread()
    {
        lock (_gate)
        {
            if (_threadId != 0) return _threadId;
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // The first PeekMessage creates this thread's queue, so posts from now on land.
                PeekMessage(out _, 0, 0, 0, 0);
                _threadId = GetCurrentThreadId();
                ready.Set();
                Pump();
            }) { IsBackground = true, Name = "Screenshot hotkey" };
            thread.Start();
            ready.Wait();
            return _threadId;
        }
    }

    private void Pump()
    {
        while (GetMessage(out var msg, 0, 0, 0) > 0)
        {
            if (msg.Message == WM_HOTKEY && msg.WParam == HotkeyId) Pressed?.Invoke();
            else if (msg.Message == WM_APP)
            {
                while (_requests.TryDequeue(out var r)) r.Done.TrySetResult(Register(r.Mods, r.Key));
            }
        }
    }

    private bool Register(uint mods, uint key)
    {
        if (_current is not null) UnregisterHotKey(0, HotkeyId);
        if (RegisterHotKey(0, HotkeyId, mods | MOD_NOREPEAT, key))
        {
            _current = (mods, key);
            return true;
        }
        if (_current is { } keep) RegisterHotKey(0, HotkeyId, keep.Mods | MOD_NOREPEAT, keep.Key);
        return false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint HWnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X, Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessage(out Msg msg, nint hWnd, uint min, uint max);

    [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
    private static extern bool PeekMessage(out Msg msg, nint hWnd, uint min, uint max, uint remove);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
    private static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}

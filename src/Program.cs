using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using ValdaTec.Config;
using ValdaTec.Overlay;

namespace ValdaTec;

/// <summary>
/// The program's start: keeps the command line for App and the view model, then runs Avalonia's
/// desktop lifetime. One program runs per config folder: a second start asks it to show its
/// window and ends.
/// </summary>
public static class Program
{
    /// <summary>The command-line flags App.cs and MainViewModel read (--tray, --demo, --page …).</summary>
    public static string[] Args { get; private set; } = Array.Empty<string>();

    [STAThread]
    public static void Main(string[] args)
    {
        Args = args;
        CrashLog.Install();
        if (AskRunningToShow()) return;
        _ = ListenForShowAsync();
        NativePin.LoadBundledNatives();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>The pipe of the program running on this config folder (a Unix socket on Linux).</summary>
    private static string PipeName => "ValdaTec-" + Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(AppConfig.ConfigDir))), 0, 8);

    /// <summary>True when a program already runs on this config folder and took the request.</summary>
    private static bool AskRunningToShow()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(500);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException) { return false; }
    }

    private static readonly CancellationTokenSource ShowListener = new();

    /// <summary>Closes the pipe before the updater starts the new build, which is no second start.</summary>
    internal static void StopListeningForShow() => ShowListener.Cancel();

    /// <summary>Each connection to the pipe is a later start asking for the window (App.RequestShow).</summary>
    private static async Task ListenForShowAsync()
    {
        try
        {
            while (true)
            {
                using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ShowListener.Token);
                App.RequestShow();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { CrashLog.Write("ShowPipe", ex); }
    }

    // The overlay changes LandingOverlay.Win32Options later, so that object must be the one
    // registered here.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().With(LandingOverlay.Win32Options);
}

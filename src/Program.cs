using Avalonia;
using ValdaTec.Overlay;

namespace ValdaTec;

/// <summary>
/// The program's start: keeps the command line for App and the view model, then runs Avalonia's
/// desktop lifetime.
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
        NativePin.LoadBundledNatives();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // The overlay changes LandingOverlay.Win32Options later, so that object must be the one
    // registered here.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().With(LandingOverlay.Win32Options);
}

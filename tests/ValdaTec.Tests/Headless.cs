using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

namespace ValdaTec.Tests;

/// <summary>Avalonia's headless platform with Skia drawing, started once for the tests that show views.</summary>
public sealed class HeadlessApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Localization.Loc.Attach(this);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<HeadlessApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(HeadlessApp)));

    /// <summary>Runs <paramref name="action"/> on the headless UI thread.</summary>
    public static Task Run(Func<Task> action) =>
        Session.Value.Dispatch(async () => { await action(); return true; }, CancellationToken.None);
}

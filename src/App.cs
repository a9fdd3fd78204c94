/*
 * Starts the desktop app: it loads the saved config, sets up localization and theme, then builds
 * the main view model, main window and tray icon and links them through callbacks. The _exiting
 * flag is shared state: it decides whether closing the window only hides it to the tray or really
 * closes it. Each exit path sets that flag before the tray is disposed or shutdown begins.
 * Command-line flags are read last, after the window is shown or kept in the tray.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using ValdaTec.Config;
using ValdaTec.Views;

namespace ValdaTec;

public class App : Application
{
    private MainWindow? _window;
    private ViewModels.MainViewModel? _vm;
    private TrayIcon? _tray;
    /// <summary>
    /// Once true, the Closing handler no longer cancels closes, so the window can really close
    /// during shutdown.
    /// </summary>
    private bool _exiting;

    // Внешний запрос показать уже работающее окно.
    public static event Action? ExternalShowRequested;
    /// <summary>
    /// If nothing has subscribed yet, this does nothing; the handler added during startup posts
    /// ShowWindow to the UI thread.
    /// </summary>
    public static void RequestShow() => ExternalShowRequested?.Invoke();
    public static bool StartedInTray { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Если кроме окна ничего не осталось (например, закрылось синглтон-окно ответа) — не гасим трекер.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var config = AppConfig.Load();
            // Loc must be attached and configured before SetupTray, because the tray menu reads
            // its labels through Loc.T.
            Localization.Loc.Attach(this);
            Localization.Loc.Configure(config.Language, config.AccountLocale);
            Config.ThemeChoice.Apply(config.Theme);

            // Необработанное исключение в обработчике UI-очереди не должно ронять процесс совсем.
            DispatcherGuard.Install(Dispatcher.UIThread, () => _vm?.ReportInternalError());

            // The dispatcher guard is installed before this point, so an error raised earlier
            // reaches a null _vm and is not reported.
            _vm = new ViewModels.MainViewModel();
            var icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ValdaTec/app.ico")));
            _window = new MainWindow { DataContext = _vm, Icon = icon };
            _vm.ShowWindowRequested = ShowWindow;
            _window.Opened += (_, _) => _vm.ScreenshotWindowShown();
            _vm.ExitRequested = () =>
            {
                _exiting = true;
                try { _tray?.Dispose(); } catch { }
                desktop.Shutdown();
            };

            // Крестик окна = свернуть в трей; реальное закрытие — только по команде Exit.
            _window.Closing += (_, e) =>
            {
                // For example, the user clicks the close button with _exiting false and reason
                // WindowClosed: the close is cancelled and the window is hidden instead.
                if (!HideInsteadOfClose(_exiting, e.CloseReason)) return;
                e.Cancel = true;
                _window.Hide();
            };

            desktop.ShutdownRequested += (_, _) =>
            {
                _exiting = true;
                // Waits at most two seconds for the active session to be abandoned, so a slow or
                // failing call cannot block shutdown.
                try { Task.Run(() => _vm.AbandonActiveOnExitAsync()).Wait(TimeSpan.FromSeconds(2)); } catch { }
                try { _tray?.Dispose(); } catch { }
            };

            SetupTray(icon, desktop);
            ExternalShowRequested += () => Dispatcher.UIThread.Post(ShowWindow);

            // Starting in the tray needs authorization: with --tray but no authorization, the
            // window is still shown.
            bool startInTray = (Program.Args.Contains("--tray") || _vm.StartMinimizedConfig) && _vm.IsAuthorized;
            StartedInTray = startInTray;
            if (!startInTray) _window.Show();
            if (Program.Args.Contains("--demo")) _vm.ApplyDemoState();
            else _vm.MaybeAutoStart();

            // control screenshots: --page <name> → preselect page
            var argv = Program.Args;
            // For example, "--page settings" is parsed case-insensitively; if the value is missing
            // or not a Page name, the page stays as it is.
            int pi = Array.IndexOf(argv, "--page");
            if (pi >= 0 && pi + 1 < argv.Length
                && Enum.TryParse(argv[pi + 1], true, out ViewModels.Page p)) _vm.Page = p;

            // --test-source: сразу запускает тестовый прогон.
            if (argv.Contains("--test-source")) _vm.StartTestSourceRun();

            // The sample is delayed by two seconds.
            if (argv.Contains("--overlay-sample"))
                DispatcherTimer.RunOnce(() => _vm.ShowOverlaySampleCommand.Execute(null), TimeSpan.FromSeconds(2));
        }
        base.OnFrameworkInitializationCompleted();
    }

    // Прятать в трей вместо закрытия, пока не идёт выход приложения и не завершается само приложение или ОС.
    internal static bool HideInsteadOfClose(bool exiting, WindowCloseReason reason) =>
        !exiting && reason is not (WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown);

    private void SetupTray(WindowIcon icon, IClassicDesktopStyleApplicationLifetime desktop)
    {
        var open = new NativeMenuItem(Localization.Loc.T("tray.open"));
        open.Click += (_, _) => ShowWindow();
        var exit = new NativeMenuItem(Localization.Loc.T("tray.exit"));
        // Unlike the ShutdownRequested handler, this path awaits the abandon call with no timeout
        // before shutting down.
        exit.Click += async (_, _) =>
        {
            _exiting = true;
            try { if (_vm is not null) await _vm.AbandonActiveOnExitAsync(); } catch { }
            try { _tray?.Dispose(); } catch { }
            desktop.Shutdown();
        };
        _tray = new TrayIcon
        {
            Icon = icon,
            ToolTipText = Localization.Loc.T("app.title"),
            Menu = new NativeMenu { open, exit }
        };
        _tray.Clicked += (_, _) => ShowWindow();
        TrayIcon.SetIcons(this, new TrayIcons { _tray });
        // зеркалим язык интерфейса и в системный пункт меню: Open / Exit → Открыть / Выход
        Localization.Loc.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            open.Header = Localization.Loc.T("tray.open");
            exit.Header = Localization.Loc.T("tray.exit");
            if (_tray is not null) _tray.ToolTipText = Localization.Loc.T("app.title");
        });
    }

    private void ShowWindow()
    {
        if (_window is null) return;
        _window.Show();
        // Normal restores a minimized window, and Activate then brings it to the front.
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    }
}

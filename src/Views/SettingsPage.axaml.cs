using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ValdaTec.ViewModels;

namespace ValdaTec.Views;

public partial class SettingsPage : UserControl
{
    MainViewModel? _diagnosticsOwner;
    /// <summary>
    /// Bumped on detach, resubscribe or leaving Settings so queued diagnostics jumps become stale.
    /// </summary>
    int _navigationEpoch;

    public SettingsPage()
    {
        InitializeComponent();

        // Subscription needs both a view model and a top level, so both events retry it.
        DataContextChanged += (_, _) => SubscribeDiagnostics();
        AttachedToVisualTree += (_, _) => SubscribeDiagnostics();
        DetachedFromVisualTree += (_, _) => UnsubscribeDiagnostics();
    }

    /// <summary>Click the chip to enter capture mode.</summary>
    void OnScreenshotKeyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.ScreenshotAwaitingKey = true;
        }
        (sender as Control)?.Focus();
    }

    /// <summary>
    /// Handles keys only while capture mode is on; otherwise the key routes normally.
    /// </summary>
    async void OnScreenshotKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm || !vm.ScreenshotAwaitingKey)
        {
            return;
        }

        // Bare modifiers — wait for the accompanying main key.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or
            Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
        {
            e.Handled = true;
            return;
        }

        // Any non-modifier key ends capture with the modifiers held at that moment.
        e.Handled = true;
        await vm.SetScreenshotKeyAsync(e.Key, e.KeyModifiers);
    }

    void OnScreenshotKeyLostFocus(object? sender, RoutedEventArgs e)
    {
        // Leaving the chip abandons capture without changing the setting.
        if (DataContext is MainViewModel vm)
        {
            vm.ScreenshotAwaitingKey = false;
        }
    }

    async void OnScreenshotKeyResetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Restores Ctrl+Shift+F12 as the screenshot key.
            await vm.SetScreenshotKeyAsync(Key.F12, KeyModifiers.Control | KeyModifiers.Shift);
        }
    }

    void SubscribeDiagnostics()
    {
        // Always drops the previous owner first, so repeated calls never double-subscribe.
        UnsubscribeDiagnostics();
        if (TopLevel.GetTopLevel(this) is null
            || DataContext is not MainViewModel vm)
        {
            return;
        }
        _diagnosticsOwner = vm;
        vm.RecoveryDiagnosticsRequested += OpenDiagnostics;
        vm.PropertyChanged += OnOwnerPropertyChanged;
    }

    void UnsubscribeDiagnostics()
    {
        if (_diagnosticsOwner is not null)
        {
            _diagnosticsOwner.RecoveryDiagnosticsRequested -= OpenDiagnostics;
            _diagnosticsOwner.PropertyChanged -= OnOwnerPropertyChanged;
        }
        _navigationEpoch++;
        _diagnosticsOwner = null;
    }

    void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to false counts; entering Settings leaves pending jumps valid.
        if (e.PropertyName == nameof(MainViewModel.IsSettings)
            && _diagnosticsOwner?.IsSettings == false)
        {
            _navigationEpoch++;
        }
    }

    void OpenDiagnostics()
    {
        // Owner and epoch are captured now and rechecked when the posted work runs.
        var owner = _diagnosticsOwner;
        var epoch = _navigationEpoch;
        // Loaded priority lets the page lay out before the note is scrolled into view.
        Dispatcher.UIThread.Post(() =>
        {
            // Skips the jump if navigation, owner, data context or visibility changed before
            // layout finished.
            if (owner is null
                || epoch != _navigationEpoch
                || !ReferenceEquals(_diagnosticsOwner, owner)
                || !ReferenceEquals(DataContext, owner)
                || !owner.IsSettings
                || !IsVisible
                || TopLevel.GetTopLevel(this) is not Window { IsVisible: true })
            {
                return;
            }
            DiagnosticsNote.BringIntoView();
            DiagnosticsNote.Focus();
        }, DispatcherPriority.Loaded);
    }
}

/*
 * Code-behind for the settings page. It captures a screenshot shortcut, writes two startup options
 * from checkbox clicks, and opens system pickers whose chosen path goes to a view model command.
 * It also focuses a diagnostics note when the view model asks. That subscription follows the data
 * context and visual tree attachment, and a navigation counter drops focus requests that went
 * stale before their posted work ran. LocText supplies option text that follows the current
 * language.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ValdaTec.Localization;
using ValdaTec.ViewModels;

namespace ValdaTec.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, or null while detached or without a MainViewModel
    /// context. It is kept so handlers are removed from the same instance even after DataContext
    /// has changed.
    /// </summary>
    MainViewModel? _diagnosticsOwner;
    /// <summary>
    /// Raised on every unsubscribe and whenever the owner leaves settings. A posted diagnostics
    /// focus compares it with the value captured at request time.
    /// </summary>
    int _navigationEpoch;

    public SettingsPage()
    {
        InitializeComponent();

        // Subscribing from both events covers a data context set before or after attachment. Each
        // call unsubscribes first, so repeated calls never double the handlers.
        DataContextChanged += (_, _) => SubscribeDiagnostics();
        AttachedToVisualTree += (_, _) => SubscribeDiagnostics();
        DetachedFromVisualTree += (_, _) => UnsubscribeDiagnostics();
    }

    /// <summary>Click the chip to enter capture mode.</summary>
    void OnScreenshotKeyClick(object? sender, RoutedEventArgs e)
    {
        // After the flag is set, focus moves to the chip so its key-down handler receives the next
        // key.
        if (DataContext is MainViewModel vm)
        {
            vm.ScreenshotAwaitingKey = true;
        }
        (sender as Control)?.Focus();
    }

    /// <summary>
    /// Acts only in capture mode. A lone modifier press keeps capture open. The first other key is
    /// passed on with the modifiers held, e.g. Ctrl+Shift+F12.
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

        // Handled must be set before the await, because routing continues once this async void
        // handler yields.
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

    /// <summary>
    /// Restores Ctrl+Shift+F12 through the same setter that capture uses.
    /// </summary>
    async void OnScreenshotKeyResetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            await vm.SetScreenshotKeyAsync(Key.F12, KeyModifiers.Control | KeyModifiers.Shift);
        }
    }

    /// <summary>
    /// The view model turns these two back, inside the very set, when the system refuses the change;
    /// a two-way binding misses a change made while it writes, so the box writes here and its
    /// one-way binding shows what was kept.
    /// </summary>
    void OnLaunchWithMsfsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm && sender is CheckBox box)
        {
            // IsChecked is nullable; only true counts as on, so an indeterminate box writes false.
            vm.OptLaunchWithMsfs = box.IsChecked == true;
        }
    }

    void OnStartWithWindowsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm && sender is CheckBox box)
        {
            vm.OptStartWithWindows = box.IsChecked == true;
        }
    }

    /// <summary>A folder or .vmr file from the system picker, opened at <paramref name="startAt"/> when it exists.</summary>
    async Task<string?> PickAsync(bool folder, string titleKey, string? startAt)
    {
        // Without a top level or storage provider, e.g. before attachment, nothing is picked and
        // null is returned.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return null;
        }
        // A null or empty start path skips the lookup. The start folder goes only to the folder
        // picker, never to the file picker.
        var start = string.IsNullOrEmpty(startAt) ? null : await storage.TryGetFolderFromPathAsync(startAt);
        IReadOnlyList<IStorageItem> picked = folder
            ? await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Loc.T(titleKey),
                SuggestedStartLocation = start,
            })
            : await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Loc.T(titleKey),
                FileTypeFilter = [new FilePickerFileType("vmr") { Patterns = ["*.vmr"] }],
            });
        // Only the first item is used. A cancelled picker yields an empty list and so null, as
        // does an item without a local path.
        return picked.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// Each picker handler runs its command only when a path came back; both folder pickers open at
    /// the path text currently shown.
    /// </summary>
    async void OnPickCommunityClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm
            && await PickAsync(true, "settings.pickFolderTitle", vm.CommunityPathText) is { } path)
        {
            vm.PickWasmFolderCommand.Execute(path);
        }
    }

    async void OnPickXPlaneClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm
            && await PickAsync(true, "scenery.xplanePickTitle", vm.XPlanePathText) is { } path)
        {
            vm.PickXPlaneFolderCommand.Execute(path);
        }
    }

    /// <summary>
    /// Model folders and .vmr files feed the same add command, and neither picker suggests a start
    /// location.
    /// </summary>
    async void OnAddModelFolderClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm
            && await PickAsync(true, "settings.trafficModelsPickFolder", null) is { } path)
        {
            vm.AddTrafficModelSourceCommand.Execute(path);
        }
    }

    async void OnAddVmrClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm
            && await PickAsync(false, "settings.trafficModelsPickVmr", null) is { } path)
        {
            vm.AddTrafficModelSourceCommand.Execute(path);
        }
    }

    void SubscribeDiagnostics()
    {
        // Subscription needs both a top level and a MainViewModel context. Otherwise the page
        // stays unsubscribed until a later event succeeds.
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
        // Incrementing here invalidates any focus request already posted for the previous owner.
        _navigationEpoch++;
        _diagnosticsOwner = null;
    }

    void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only leaving the settings page counts; arriving there leaves the epoch unchanged.
        if (e.PropertyName == nameof(MainViewModel.IsSettings)
            && _diagnosticsOwner?.IsSettings == false)
        {
            _navigationEpoch++;
        }
    }

    /// <summary>
    /// Owner and epoch are captured at request time and checked again when the posted work runs at
    /// Loaded priority. The note is scrolled into view and focused only if the page kept the same
    /// owner and context, and is still on settings, visible, and in a visible window.
    /// </summary>
    void OpenDiagnostics()
    {
        var owner = _diagnosticsOwner;
        var epoch = _navigationEpoch;
        Dispatcher.UIThread.Post(() =>
        {
            // Example: a request captures epoch 4. If the user leaves settings or the page
            // detaches before it runs, the epoch becomes 5 and the work returns without focusing.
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

/// <summary>
/// One choice of a settings list: the text of <see cref="Key"/> in the current language. A list
/// keeps the chosen item's content as it was when chosen, so the text is renewed here when the
/// language changes.
/// </summary>
public sealed class LocText : INotifyPropertyChanged
{
    /// <summary>
    /// Every Loc.Changed posts a Text change notification to the UI thread. Text is not cached, so
    /// each read translates Key afresh.
    /// </summary>
    public LocText() => Loc.Changed += () => Dispatcher.UIThread.Post(
        () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text))));

    public string Key { get; set; } = "";

    public string Text => Loc.T(Key);

    public event PropertyChangedEventHandler? PropertyChanged;
}

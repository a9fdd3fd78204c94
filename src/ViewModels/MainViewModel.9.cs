using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdaTec.ViewModels;

/// <summary>
/// MainViewModel.cs.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Bind and assign through the generated PilotName property; setting the field directly raises
    /// no change notification.
    /// </summary>
    [ObservableProperty]
    string pilotName;

    [ObservableProperty]
    bool isLinking;

    [ObservableProperty]
    string linkCode;

    [ObservableProperty]
    string linkStatusText;

    [ObservableProperty]
    bool unlinkArmed;

    [ObservableProperty]
    string phaseText;

    [ObservableProperty]
    int phaseIndex;

    [ObservableProperty]
    int phaseReached;

    [ObservableProperty]
    string readout;

    [ObservableProperty]
    string violationsText;

    [ObservableProperty]
    string landingText;

    [ObservableProperty]
    string resultText;

    /// <summary>
    /// Both computed Monitor*Shown properties read this flag, so it must notify for them; otherwise
    /// bindings to them would not refresh when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MonitorIdleShown))]
    [NotifyPropertyChangedFor(nameof(MonitorBusyShown))]
    bool isMonitoring;

    /// <summary>
    /// Needs the same notifications as isMonitoring. Any new flag feeding the monitor display needs
    /// them too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MonitorIdleShown))]
    [NotifyPropertyChangedFor(nameof(MonitorBusyShown))]
    bool monitorBusyAuto;

    [ObservableProperty]
    string frameCountText;

    [ObservableProperty]
    bool isAutoRunning;

    [ObservableProperty]
    string autoStateText;

    [ObservableProperty]
    bool canSubmit;

    [ObservableProperty]
    string previewText;

    [ObservableProperty]
    bool hasPreview;

    [ObservableProperty]
    string offlineText;

    [ObservableProperty]
    bool hasOfflineText;

    [ObservableProperty]
    bool showBookingSuggestion;

    [ObservableProperty]
    string bookingSuggestionText;

    [ObservableProperty]
    bool showUnfiled;

    [ObservableProperty]
    string unfiledText;

    [ObservableProperty]
    string unfiledHint;

    [ObservableProperty]
    bool unfiledCanFile;

    [ObservableProperty]
    bool discardArmed;

    [ObservableProperty]
    string discardConfirmText;

    [ObservableProperty]
    bool restartArmed;

    [ObservableProperty]
    string restartConfirmText;

    [ObservableProperty]
    string diagNote;

    [ObservableProperty]
    bool diagSending;

    /// <summary>
    /// Always the opposite of MonitorBusyShown: idle shows only when neither manual monitoring nor
    /// automatic tracking is busy.
    /// </summary>
    public bool MonitorIdleShown => !(IsMonitoring || MonitorBusyAuto);
    public bool MonitorBusyShown => IsMonitoring || MonitorBusyAuto;
}

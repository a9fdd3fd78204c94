using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ValdaTec.Messages;
using ValdaTec.Models;
using ValdaTec.Services;

namespace ValdaTec.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private string _previewTrip = "";

    // ===== In-game overlay =====

    [ObservableProperty] private int _overlayTargetIndex = -1;
    /// <summary>
    /// Every change of the overlay target is saved at once, so the choice survives a restart.
    /// </summary>
    partial void OnOverlayTargetIndexChanged(int value) => SaveSettings();

    [ObservableProperty] private string _overlaySimStatus = "";

    [ObservableProperty] private bool _showPendingFlights;
    /// <summary>
    /// Turning the pending list on hides the advisor catalog so only one of the two panels shows at
    /// a time. Turning it off bounces the overlay only when tracking is the screen left showing,
    /// not the add-flight or airport page.
    /// </summary>
    partial void OnShowPendingFlightsChanged(bool value) { if (value) ShowAdvisorCatalog = false; else if (ShowTracking && !ShowAddFlight && !ShowAirportPage) OverlayBounce?.Invoke(); }

    [ObservableProperty] private string _pendingMessage = "";

    // ===== Screenshot =====

    [ObservableProperty] private bool _screenshotLoading;
    [ObservableProperty] private int _screenshotLocalCount;
    /// <summary>
    /// Null means the server count is not known yet, which is not the same as zero screenshots.
    /// </summary>
    [ObservableProperty] private int? _screenshotServerCount;
    [ObservableProperty] private int _screenshotSelectedCount;
    [ObservableProperty] private ScreenshotFlight _screenshotFlight;
    [ObservableProperty] private bool _showScreenshotDialog;
    [ObservableProperty] private bool _screenshotBusy;
    [ObservableProperty] private bool _screenshotCanUpload;
    [ObservableProperty] private bool _screenshotHasResult;
    [ObservableProperty] private string _screenshotStatus = "";
    [ObservableProperty] private string _screenshotHotkeyText = "";
    [ObservableProperty] private string _screenshotHotkeyStatus = "";
    [ObservableProperty] private bool _screenshotAwaitingKey;

    // ===== Recovery =====

    [ObservableProperty] private bool _showRecoveryDecision;
    /// <summary>
    /// Each recovery prompt has its own flag, so the view can show each decision or notice
    /// separately.
    /// </summary>
    [ObservableProperty] private bool _showRecoverySkipDecision;
    [ObservableProperty] private bool _showRecoveryTrackLossDecision;
    [ObservableProperty] private bool _showRecoveryGapNotice;
    [ObservableProperty] private bool _showRecoveryStorageNotice;
    [ObservableProperty] private bool _showRecoveryIdentityNotice;
    [ObservableProperty] private bool _showRecoveryRejectedNotice;
    [ObservableProperty] private bool _recoveryActionBusy;
    [ObservableProperty] private bool _showRecoveryActionError;
    [ObservableProperty] private bool _recoverySkipConflict;

    // ===== Scenery =====

    [ObservableProperty] private bool _sceneryActive;
    [ObservableProperty] private string _sceneryCurrentText = "";
    [ObservableProperty] private string _sceneryProgressText = "";
    [ObservableProperty] private double _sceneryPercent;
    [ObservableProperty] private string _sceneryWaitingText = "";
    [ObservableProperty] private string _xPlanePathText = "";
}

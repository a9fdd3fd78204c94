/*
 * These partial methods are the change hooks that the CommunityToolkit.Mvvm source generator calls
 * after an observable property takes a new value. Most of them copy the new value into _config and
 * call Save at once, so each toggle is written immediately. Several also push the value into a
 * running service such as the overlay, Discord or Autostart. Others only raise PropertyChanged for
 * computed properties that read the changed field. The language, theme and autostart handlers
 * guard against running twice when the view model sets the property itself.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ValdaTec.Api;
using ValdaTec.Config;
using ValdaTec.Discord;
using ValdaTec.Flight;
using ValdaTec.Localization;
using ValdaTec.Overlay;
using ValdaTec.Sim;
using ValdaTec.Sim.Wasm;

namespace ValdaTec.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // --- Home: авто-выкладка ---

    partial void OnOptAutoSubmitChanged(bool value)
    {
        // The setting is written and saved on every toggle, with no batching. The same pattern
        // repeats in the other option handlers below.
        _config.AutoSubmit = value;
        _config.Save();
    }

    partial void OnAutoSubmitDelayIndexChanged(int value)
    {
        // The combo index is turned into seconds by AutoSubmitSettings.SecondsAt. The config is
        // saved only when the seconds differ from the stored value, so picking an index that maps
        // to the current delay writes nothing.
        int sec = AutoSubmitSettings.SecondsAt(value);
        if (sec != _config.AutoSubmitDelaySec)
        {
            _config.AutoSubmitDelaySec = sec;
            _config.Save();
        }
    }

    partial void OnOptAutoSubmitSkipMovedChanged(bool value)
    {
        _config.AutoSubmitSkipMoved = value;
        _config.Save();
    }

    partial void OnOptAutoSubmitSkipDivertedChanged(bool value)
    {
        _config.AutoSubmitSkipDiverted = value;
        _config.Save();
    }

    partial void OnOptAutoSubmitSkipRemarksChanged(bool value)
    {
        _config.AutoSubmitSkipRemarks = value;
        _config.Save();
    }

    partial void OnOptAutoSubmitSkipFreeChanged(bool value)
    {
        _config.AutoSubmitSkipFree = value;
        _config.Save();
    }

    partial void OnOptShowPreviewScoreChanged(bool value)
    {
        _config.ShowPreviewScore = value;
        _config.Save();
    }

    partial void OnShowAutoSubmitCountdownChanged(bool value)
    {
        // PreviewNoteText is computed from the countdown state, so its binding has to be told to
        // re-read.
        OnPropertyChanged(nameof(PreviewNoteText));
    }

    partial void OnAutoSubmitSecondsLeftChanged(int value)
    {
        // The seconds label is rebuilt with the count placeholder, and the preview note is
        // re-raised on each change of the remaining seconds.
        AutoSubmitSecondsText = Loc.T("home.autoSubmit.seconds", ("count", value));
        OnPropertyChanged(nameof(PreviewNoteText));
    }

    partial void OnStripKindChanged(StripKind value)
    {
        OnPropertyChanged(nameof(StripIsSummary));
    }

    // --- Настройки: язык, тема, редкие флаги ---

    partial void OnLanguageIndexChanged(int value)
    {
        // индекс режима: 0 = авто, 1 = русский, 2 = английский
        string? code = value switch
        {
            1 => "ru",
            2 => "en",
            _ => null
        };
        if (code == Loc.Manual) return; // взводилось программно (подгонка)
        // Index 0, and any index other than 1 or 2, gives null, which is stored as the automatic
        // language. The config is saved before Loc.SetManual applies the choice.
        _config.Language = code;
        _config.Save();
        Loc.SetManual(code);
    }

    partial void OnThemeIndexChanged(int value)
    {
        // The selected id is compared with the normalized stored theme. When they match, nothing
        // is saved or applied.
        string id = ThemeChoice.FromIndex(value);
        if (id == ThemeChoice.Normalize(_config.Theme)) return; // подгонка
        _config.Theme = id;
        _config.Save();
        ThemeChoice.Apply(id);
    }

    partial void OnIsLowWindowChanged(bool value)
    {
        // Low-window mode changes whether both the instruments and the journal lines are visible.
        OnPropertyChanged(nameof(ShowInstruments));
        OnPropertyChanged(nameof(ShowJournalLines));
    }

    partial void OnPageChanged(Page value)
    {
        // Leaving a page clears the unlink, restart and discard confirmations, so an armed action
        // does not carry over to the new page.
        UnlinkArmed = false;
        RestartArmed = false;
        DisarmDiscard();
        // Every page flag is re-raised because any of them may have flipped.
        OnPropertyChanged(nameof(IsHome));
        OnPropertyChanged(nameof(IsChecks));
        OnPropertyChanged(nameof(IsFlights));
        OnPropertyChanged(nameof(IsStats));
        OnPropertyChanged(nameof(IsMonitorPage));
        OnPropertyChanged(nameof(IsSettings));
        OnPropertyChanged(nameof(IsAbout));
        // Stats load only for an authorized user, and the task is discarded without being awaited.
        // X-Plane models refresh on entering Settings, and checks refresh on every page switch.
        if (value == Page.Stats && IsAuthorized) _ = LoadStatsAsync();
        if (value == Page.Settings) RefreshXPlaneModels();
        RefreshChecks();
    }

    partial void OnShowInProgressChanged(bool value)
    {
        // Only the change to true resets anything. It clears the landing time, the previewed
        // actual ICAO, the landed text and the divert flag, so a new flight starts with no landing
        // pill.
        if (!value) return;
        _landedUtc = null;
        _previewActualIcao = null;
        LandedText = "";
        LandedDiverted = false;
    }

    partial void OnShowFinishedChanged(bool value)
    {
        // Finishing a flight changes the progress display, the profile line and whether
        // instruments and journal lines are shown.
        OnPropertyChanged(nameof(ProfileProgress));
        UpdateProfileLine();
        OnPropertyChanged(nameof(ShowInstruments));
        OnPropertyChanged(nameof(ShowJournalLines));
    }

    partial void OnRouteTextChanged(string value)
    {
        // The text is split on the arrow into at most two trimmed parts, and both must be 3 to 4
        // characters long. For example, "UUEE → URSS" gives UUEE and URSS. "UUEE" alone, or
        // "A→B→C" (which splits into "A" and "B→C"), clears both ends.
        string[] parts = value.Split('→', 2, StringSplitOptions.TrimEntries);
        bool match = parts.Length == 2
            && parts[0].Length is >= 3 and <= 4
            && parts[1].Length is >= 3 and <= 4;
        RouteDep = match ? parts[0] : "";
        RouteArr = match ? parts[1] : "";
        // The fuel cost line is rebuilt after the route ends change, and again whenever the fuel
        // cost text changes.
        UpdateFuelCostLine();
    }

    partial void OnFuelCostTextChanged(string value) => UpdateFuelCostLine();

    partial void OnProgressPercentChanged(double value)
    {
        OnPropertyChanged(nameof(ProfileProgress));
    }

    partial void OnProgressLineChanged(string value) => UpdateProfileLine();

    partial void OnAltHistChanged(IReadOnlyList<double> value)
    {
        OnPropertyChanged(nameof(HasProfile));
    }

    // ---- v1.21.3: статус сервера на кнопках проверки ----

    partial void OnServerOkChanged(bool value) => OnPropertyChanged(nameof(ServerOkLinked));
    partial void OnServerDownChanged(bool value) => OnPropertyChanged(nameof(ServerDownLinked));

    // ---- v1.18: Настройки → «Запуск» и «Автоматика» ----

    partial void OnOptAutoStartChanged(bool value)
    {
        _config.AutoStart = value;
        _config.Save();
    }

    partial void OnOptStartMinimizedChanged(bool value)
    {
        _config.StartMinimized = value;
        _config.Save();
    }

    partial void OnOptLaunchWithMsfsChanged(bool value)
    {
        // While _revertingAutostart is true the handler returns at once, so a change made during a
        // revert does not call Autostart again.
        if (_revertingAutostart) return;
        // The result message is logged either way. The config is saved only on success. On failure
        // the checkbox is flipped back to the old value, and the config keeps its previous
        // setting.
        AutostartResult r = Autostart.SetLaunchWithMsfs(value);
        LogLine(r.Message);
        if (r.Ok)
        {
            _config.LaunchWithMsfs = value;
            _config.Save();
        }
        else RevertAutostart(() => OptLaunchWithMsfs = !value);
    }

    partial void OnOptStartWithWindowsChanged(bool value)
    {
        if (_revertingAutostart) return;
        // This follows the same success-or-revert flow as the Launch-with-MSFS handler.
        AutostartResult r = Autostart.SetStartWithWindows(value);
        LogLine(r.Message);
        if (r.Ok)
        {
            _config.StartWithWindows = value;
            _config.Save();
        }
        else RevertAutostart(() => OptStartWithWindows = !value);
    }

    partial void OnOptAutoFreeFlightChanged(bool value)
    {
        _config.AutoFreeFlight = value;
        _config.Save();
    }

    // v1.21.0: плашка посадки
    partial void OnOptLandingOverlayChanged(bool value)
    {
        _config.LandingOverlay = value;
        _config.Save();
        // The overlay is switched on or off immediately, after the setting has been saved.
        _overlay.SetEnabled(value);
    }

    // v1.31.0: ползунки плашки
    partial void OnOverlayOpacityIndexChanged(int value)
    {
        // The index is clamped to 0..2 before it is stored and applied, so a value of 5 becomes 2.
        int idx = Math.Clamp(value, 0, 2);
        _config.LandingOverlayOpacity = idx;
        _config.Save();
        _overlay.SetOpacityLevel(idx);
    }

    partial void OnOverlaySecondsChanged(double value)
    {
        // The slider value is rounded with Math.Round's default banker's rounding, so 6.5 gives 6
        // and 7.5 gives 8, and then clamped by LandingOverlay.ClampSeconds. The config is saved
        // only on a real change, but the overlay and the label are updated every time.
        int s = LandingOverlay.ClampSeconds((int)Math.Round(value));
        if (s != _config.LandingOverlaySeconds)
        {
            _config.LandingOverlaySeconds = s;
            _config.Save();
        }
        _overlay.SetTouchdownSeconds(s);
        OnPropertyChanged(nameof(OverlaySecondsText));
    }

    // v1.22.0: гейт стабилизации
    partial void OnOptGateOverlayChanged(bool value)
    {
        _config.StabilizedGateOverlay = value;
        _config.Save();
        // The stabilization gate overlay is enabled or disabled live.
        _overlay.SetGateEnabled(value);
    }

    // v1.25.0: выбор симулятора
    partial void OnSimSourceIndexChanged(int value)
    {
        // Index 1 selects MSFS, 2 selects X-Plane and any other index selects Auto. After saving,
        // the displayed sim name is refreshed from the config.
        _config.SimSource = value switch
        {
            1 => SimSource.Msfs,
            2 => SimSource.XPlane,
            _ => SimSource.Auto
        };
        _config.Save();
        UpdateSimNameFromConfig();
    }

    partial void OnXPlaneHostTextChanged(string value)
    {
        // An empty or whitespace-only host is stored as null. Otherwise the trimmed text is
        // stored.
        string? trimmed = value?.Trim();
        _config.XPlaneHost = string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
        _config.Save();
    }

    partial void OnIsAuthorizedChanged(bool value)
    {
        // Both linked server flags depend on authorization. Losing authorization also clears the
        // airline name.
        OnPropertyChanged(nameof(ServerOkLinked));
        OnPropertyChanged(nameof(ServerDownLinked));
        if (!value) AccountAirline = "";
    }

    partial void OnPilotNameChanged(string value)
    {
        OnPropertyChanged(nameof(PilotInitials));
        OnPropertyChanged(nameof(AccountLine));
    }

    partial void OnUnlinkArmedChanged(bool value) => RefreshConfirm();

    partial void OnPhaseIndexChanged(int value)
    {
        // A phase index of 6 or higher during an in-progress flight stamps the landing time once.
        // The stamp stays until the in-progress view is shown again, which clears it.
        if (value >= 6 && _landedUtc == null && ShowInProgress)
        {
            _landedUtc = DateTime.UtcNow;
            UpdateLandedPill();
        }
    }

    partial void OnLandingTextChanged(string value)
    {
        OnPropertyChanged(nameof(MonLandingText));
    }

    partial void OnIsAutoRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartBooking));
    }

    /// <summary>
    /// Every change to a confirmation flag or its text goes through RefreshConfirm.
    /// </summary>
    partial void OnDiscardArmedChanged(bool value) => RefreshConfirm();
    partial void OnDiscardConfirmTextChanged(string value) => RefreshConfirm();
    partial void OnRestartArmedChanged(bool value) => RefreshConfirm();
    partial void OnRestartConfirmTextChanged(string value) => RefreshConfirm();

    // --- v1.7.0: Discord Rich Presence ---

    partial void OnOptDiscordPresenceChanged(bool value)
    {
        _config.DiscordPresence = value;
        _config.Save();
        // Discord presence is enabled or disabled first, and then fed the current state.
        _discord.SetEnabled(value);
        FeedDiscord();
    }

    partial void OnOptDiscordHideRouteChanged(bool value)
    {
        _config.DiscordHideRoute = value;
        _config.Save();
        // The presence is refed so the route is shown or hidden right away.
        FeedDiscord();
    }

    partial void OnShowFlightHistoryChanged(bool value)
    {
        // The bookings tab depends on both the history flag and the pending-flights flag.
        OnPropertyChanged(nameof(ShowBookingsTab)); // v1.23.3
    }

    partial void OnAwaitedBookingsChanged(IReadOnlyList<AwaitPill> value)
    {
        OnPropertyChanged(nameof(HasAwaitedBookings));
    }

    // ---- v1.21.0: показ поля посадки ----

    partial void OnOverlayTargetIndexChanged(int value)
    {
        // Index 1 means the overlay is shown in the sim, and any other index means it is not. The
        // target is reapplied, and announced, even when the setting did not change.
        bool sim = value == 1;
        if (sim != _config.LandingOverlayInSim)
        {
            _config.LandingOverlayInSim = sim;
            _config.Save();
        }
        OnPropertyChanged(nameof(OverlayInSim));
        ApplyOverlayTarget(announce: true);
    }

    partial void OnShowPendingFlightsChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowBookingsTab)); // v1.23.3
    }

    partial void OnScreenshotLoadingChanged(bool value)
    {
        // Loading and busy both affect whether the screenshot can be edited and what the upload
        // button says.
        OnPropertyChanged(nameof(ScreenshotCanEdit));
        OnPropertyChanged(nameof(ScreenshotUploadText));
    }

    partial void OnScreenshotLocalCountChanged(int value)
    {
        OnPropertyChanged(nameof(ScreenshotHasChoices));
        OnPropertyChanged(nameof(ScreenshotLocalCountText));
    }

    partial void OnScreenshotServerCountChanged(int? value) =>
        OnPropertyChanged(nameof(ScreenshotAlbumCountText));

    partial void OnScreenshotSelectedCountChanged(int value) =>
        OnPropertyChanged(nameof(ScreenshotSelectedCountText));

    partial void OnScreenshotFlightChanged(ScreenshotFlight value)
    {
        // The selected flight's screenshots reload only while the dialog is open.
        if (ShowScreenshotDialog) _ = LoadScreenshotFlightAsync();
    }

    partial void OnScreenshotBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(ScreenshotCanEdit));
        OnPropertyChanged(nameof(ScreenshotUploadText));
    }

    /// <summary>
    /// Three decision flags feed ShowRecoveryDialog, so each of them re-raises it.
    /// </summary>
    partial void OnShowRecoveryDecisionChanged(bool value) =>
        OnPropertyChanged(nameof(ShowRecoveryDialog)); // v1.62.0

    partial void OnShowRecoverySkipDecisionChanged(bool value) =>
        OnPropertyChanged(nameof(ShowRecoveryDialog)); // v1.62.3

    partial void OnShowRecoveryTrackLossDecisionChanged(bool value) =>
        OnPropertyChanged(nameof(ShowRecoveryDialog));

    /// <summary>
    /// Three notice flags feed ShowAnyRecoveryNotice, so each of them re-raises it.
    /// </summary>
    partial void OnShowRecoveryGapNoticeChanged(bool value) =>
        OnPropertyChanged(nameof(ShowAnyRecoveryNotice));

    partial void OnShowRecoveryStorageNoticeChanged(bool value) =>
        OnPropertyChanged(nameof(ShowAnyRecoveryNotice));

    partial void OnShowRecoveryIdentityNoticeChanged(bool value) =>
        OnPropertyChanged(nameof(ShowAnyRecoveryNotice));
}

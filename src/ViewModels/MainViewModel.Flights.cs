using System.IO.Compression;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValdaTec.Api;
using ValdaTec.Config;
using ValdaTec.Flight;
using ValdaTec.Localization;

namespace ValdaTec.ViewModels;

// Flights on the Home page (the unfiled and hanging banners, discard and restart with their
// confirmations), the recovery notices and decisions of the running recording, diagnostics and
// the reports the server refused for good.
public partial class MainViewModel : ObservableObject
{
    /// <summary>The diagnostics archive stops taking older recordings past this size.</summary>
    private const long DiagMaxBytes = 8L << 20;

    /// <summary>The pilot asked for support: the Settings page brings the diagnostics note into view.</summary>
    public event Action? RecoveryDiagnosticsRequested;

    /// <summary>The simulator is connected, so an interrupted flight continues by itself.</summary>
    private bool SimLinked => _simConnected;

    /// <summary>The attempt is the recording this tracker holds, live or waiting to be filed.</summary>
    private bool IsHeldFlight(FlightDiscard.Attempt attempt) => _auto?.Recorder?.SessionId == attempt.SessionId;

    public bool ShowRecoveryDialog => ShowRecoveryDecision || ShowRecoverySkipDecision || ShowRecoveryTrackLossDecision;

    public bool ShowAnyRecoveryNotice =>
        ShowRecoveryGapNotice || ShowRecoveryStorageNotice || ShowRecoveryIdentityNotice || ShowRecoveryRejectedNotice;

    // ── Unfiled flight of a booking ──────────────────────────────────────────

    /// <summary>The booking's flight the server holds unfiled; none while a flight is recorded.</summary>
    private AutoFlightController.UnfiledSelection? CurrentUnfiled()
    {
        if (_auto is { } a)
            return a.IsInSession || a.State is AutoState.Recording or AutoState.AwaitingSubmit ? null : a.Unfiled;
        return Bookings.FirstOrDefault(b => b.UnfiledSession != null) is { UnfiledSession: { } u } b
            ? new(b, u.Id, u.StartedAt?.UtcDateTime, u.Landed) : null;
    }

    private void RefreshUnfiled()
    {
        var sel = IsAuthorized ? CurrentUnfiled() : null;
        // Another flight in the banner drops a discard armed for the one shown before.
        if (sel?.SessionId != _unfiledSessionId)
        {
            if (_discardTarget == DiscardTarget.Unfiled) DisarmDiscard();
            _unfiledSessionId = sel?.SessionId;
        }
        _shownUnfiledSelection = sel;
        ShowUnfiled = sel != null;
        UnfiledCanFile = sel?.Landed == true;
        UnfiledText = sel is { Booking: var b }
            ? $"{b.FlightNumber} · {b.DepartureIcao} → {b.ArrivalIcao}"
              + (sel.StartedAtUtc is { } t ? " · " + t.ToLocalTime().ToString("g", Loc.Culture) : "")
            : "";
        UnfiledHint = sel == null ? "" : Loc.T(sel.Landed ? "unfiled.landed" : "unfiled.notLanded");
        RefreshHanging();
    }

    [RelayCommand]
    private async Task FileUnfiled()
    {
        if (_shownUnfiledSelection is not { Landed: true } sel) return;
        try
        {
            await _api.FileUnfiledFlightAsync(sel.SessionId);
            LogLine(Loc.T("auto.filedAtStart", ("flight", sel.Booking.FlightNumber)));
        }
        catch (ApiException ex) when (ex.StatusCode is 400 or 404)
        {
            LogLine(Loc.T("pending.gone", ("flight", sel.Booking.FlightNumber), ("message", ex.Message)));
        }
        catch (Exception ex)
        {
            LogLine(DescribeError(ex));
            return;
        }
        await ReloadBookingsQuietAsync();
    }

    [RelayCommand]
    private void ContinueUnfiled()
    {
        if (_shownUnfiledSelection is not { } sel) return;
        if (_auto?.ResumeUnfiled(sel) == true) Page = Page.Home;
        else LogLine(Loc.T(SimLinked ? "auto.manualStartBusy" : "auto.manualStartNoSim"));
    }

    [RelayCommand]
    private void DiscardUnfiled()
    {
        if (_shownUnfiledSelection is not { } sel) return;
        ArmDiscard(DiscardTarget.Unfiled, "discard.confirmUnfiled");
        _armedUnfiledSelection = sel;
        _armedUnfiledController = _auto;
    }

    private async Task DiscardUnfiledConfirmed(AutoFlightController.UnfiledSelection? sel, AutoFlightController? controller)
    {
        // A late confirmation for a flight no longer shown, or from another auto run, is dropped.
        if (sel is null || controller != _auto || sel.SessionId != _shownUnfiledSelection?.SessionId) return;
        try
        {
            ApiClient api = _api;
            string dir = FlightBackup.Dir;
            // Without its start time the attempt cannot be matched to a journal: only the server drops it.
            await Task.Run(() => sel.StartedAtUtc is { } started
                ? FlightDiscard.DiscardAttemptAsync(api, dir, sel.SessionId, sel.Booking.Id, started)
                : api.DiscardAsync(sel.SessionId));
            LogLine(Loc.T("auto.discarded"));
        }
        catch (Exception ex)
        {
            CrashLog.Write("UnfiledDiscard", ex);
            LogLine(Loc.T("auto.unfiledDiscardFailed", ("message", ex.Message)));
        }
        await ReloadBookingsQuietAsync();
    }

    // ── Hanging flight: a booking's session open on the server, no simulator ──

    private void RefreshHanging()
    {
        FlightDiscard.Attempt? shown = _hangingDiscarding;
        BookingDto? booking = shown is null ? null : Bookings.FirstOrDefault(b => b.Id == shown.BookingId);
        if (shown is null && IsAuthorized && !SimLinked)
        {
            foreach (var b in Bookings)
            {
                if (b is not { ActiveSessionId: { } id, ActiveSessionStartedAt: { } started }) continue;
                var attempt = new FlightDiscard.Attempt(b.FlightNumber, id, b.Id, started.UtcDateTime);
                if (_hangingAnswered.Contains(attempt) || IsHeldFlight(attempt)) continue;
                (shown, booking) = (attempt, b);
                break;
            }
        }
        _shownHanging = shown;
        ShowHanging = shown is not null;
        HangingText = shown is null ? "" : Loc.T("hanging.text", ("flight", shown.FlightNumber),
            ("dep", booking?.DepartureIcao ?? "—"), ("arr", booking?.ArrivalIcao ?? "—"));
        // A discard armed for an attempt no longer shown is withdrawn.
        if (_discardTarget == DiscardTarget.Hanging && _armedHanging != shown) DisarmDiscard();
    }

    // ── Discard and restart with their confirmations ─────────────────────────

    /// <summary>Arms the discard confirmation of <paramref name="target"/> with the text under <paramref name="key"/>.</summary>
    private void ArmDiscard(DiscardTarget target, string key)
    {
        RestartArmed = false;
        _discardTarget = target;
        DiscardConfirmText = Loc.T(key);
        DiscardArmed = true;
        RefreshConfirm();
    }

    [RelayCommand]
    private void DisarmDiscard()
    {
        _discardTarget = DiscardTarget.None;
        _armedHanging = null;
        _armedPending = null;
        _armedUnfiledSelection = null;
        _armedUnfiledController = null;
        DiscardArmed = false;
    }

    /// <summary>Deleting the finished flight instead of filing it.</summary>
    [RelayCommand]
    private void DiscardFlight()
    {
        if (!ShowFinished || _auto is not { IsInSession: true } a) return;
        ArmDiscard(DiscardTarget.Finished, a.IsFree ? "discard.confirmFree" : "discard.confirm");
    }

    [RelayCommand]
    private async Task ConfirmDiscard()
    {
        if (!DiscardArmed) return;
        var (target, hanging, pending, unfiled, controller) =
            (_discardTarget, _armedHanging, _armedPending, _armedUnfiledSelection, _armedUnfiledController);
        DisarmDiscard();
        switch (target)
        {
            case DiscardTarget.Finished:
                if (_auto is { State: AutoState.AwaitingSubmit } a) await a.DiscardAsync();
                break;
            case DiscardTarget.Unfiled:
                await DiscardUnfiledConfirmed(unfiled, controller);
                break;
            case DiscardTarget.Hanging:
                await DiscardHangingConfirmed(hanging!);
                break;
            case DiscardTarget.Pending:
                await DiscardPendingConfirmed(pending);
                break;
        }
    }

    /// <summary>Starting the flight being recorded over.</summary>
    [RelayCommand]
    private void ArmRestart()
    {
        if (!ShowInProgress || _auto is not { IsInSession: true } a) return;
        DisarmDiscard();
        RestartConfirmText = Loc.T(a.IsFree ? "restart.confirmFree" : "restart.confirm");
        RestartArmed = true;
    }

    [RelayCommand]
    private void DisarmRestart() => RestartArmed = false;

    [RelayCommand]
    private async Task RestartFlight()
    {
        if (!RestartArmed) return;
        RestartArmed = false;
        // The time, fuel and violations of the deleted track go with it.
        if (_auto is { } a && await a.RestartAsync()) ResetMetrics();
    }

    // ── Recovery notices and decisions ───────────────────────────────────────

    private void OnRecoveryStatusChanged() => Post(RefreshRecoveryNotice);

    /// <summary>Shows the notice that fits the current recording's recovery state, most serious first.</summary>
    private void RefreshRecoveryNotice()
    {
        var rec = _auto?.Recorder;
        if (rec != _noticeRecorder)
        {
            // Another recording: what was dismissed, decided or running belongs to the old one.
            if (_noticeRecorder is { } old) old.RecoveryStatusChanged -= OnRecoveryStatusChanged;
            if (rec is not null) rec.RecoveryStatusChanged += OnRecoveryStatusChanged;
            _noticeRecorder = rec;
            _recoveryActionCancellation?.Cancel();
            _gapNoticeDismissed = false;
            _dismissedGapProof = null;
            ShowRecoveryActionError = RecoverySkipConflict = false;
            if (_recoveryDecisionRecorder != rec) CancelRecoveryDecision();
            if (_recoverySkipRecorder != rec) CancelRecoverySkip();
            if (_recoveryTrackLossRecorder != rec) CancelRecoveryTrackLoss();
        }
        bool storage = rec?.RecoveryStorageFailed == true;
        bool identity = !storage && rec?.RecoveryIdentityUnconfirmed == true;
        bool rejected = !storage && !identity && rec?.RecoveryTrackRejection is not null;
        ShowRecoveryStorageNotice = storage;
        ShowRecoveryIdentityNotice = identity;
        ShowRecoveryRejectedNotice = rejected;
        // A dismissed gap notice returns once the evidence, and so its proof, changes.
        ShowRecoveryGapNotice = !storage && !identity && !rejected
            && rec is { RecoveryEvidenceGap: true, HasApprovedRecoveryGap: false }
            && !(_gapNoticeDismissed && _dismissedGapProof == rec.RecoveryGapApprovalProof);
    }

    [RelayCommand]
    private void DismissRecoveryNotice()
    {
        _gapNoticeDismissed = true;
        _dismissedGapProof = _noticeRecorder?.RecoveryGapApprovalProof;
        ShowRecoveryActionError = RecoverySkipConflict = false;
        RefreshRecoveryNotice();
    }

    /// <summary>The pilot files the flight with the gap in the evidence the dialog was raised for.</summary>
    [RelayCommand]
    private async Task ConfirmRecoveryDecision()
    {
        if (_recoveryDecisionBusy || _recoveryDecisionRecorder is not { } rec || _recoveryDecisionProof is not { } proof) return;
        _recoveryDecisionBusy = true;
        bool approved;
        try { approved = rec == _auto?.Recorder && rec.TryApproveRecoveryGap(proof); }
        finally { _recoveryDecisionBusy = false; }
        CancelRecoveryDecision();
        if (approved) { await SubmitFlight(); return; }
        // New evidence arrived meanwhile: the pilot is told and decides again at the next filing.
        _gapNoticeDismissed = false;
        ShowRecoveryActionError = true;
        RefreshRecoveryNotice();
    }

    [RelayCommand]
    private void CancelRecoveryDecision()
    {
        ShowRecoveryDecision = false;
        _recoveryDecisionRecorder = null;
        _recoveryDecisionProof = null;
    }

    /// <summary>The pilot files the flight without the part of the track the server refused.</summary>
    [RelayCommand]
    private async Task ConfirmRecoveryTrackLoss()
    {
        var rec = _recoveryTrackLossRecorder;
        CancelRecoveryTrackLoss();
        if (rec is null || rec != _auto?.Recorder) return;
        // False only when the track is no longer refused, and the flight is filed as it is.
        rec.ApproveRejectedTrackLoss();
        await SubmitFlight();
    }

    [RelayCommand]
    private void CancelRecoveryTrackLoss()
    {
        ShowRecoveryTrackLossDecision = false;
        _recoveryTrackLossRecorder = null;
    }

    /// <summary>Asks the server what skipping the rejected segment would leave out; the pilot then decides.</summary>
    [RelayCommand]
    private Task InspectRecoverySkip() => RunRecoveryActionAsync(async (rec, ct) =>
    {
        var offer = await rec.InspectRecoverySkipAsync(ct);
        if (rec != _auto?.Recorder) return;
        _recoverySkipRecorder = rec;
        _recoverySkipOffer = offer;
        ShowRecoverySkipDecision = true;
    });

    [RelayCommand]
    private Task ConfirmRecoverySkip() => RunRecoveryActionAsync(async (rec, ct) =>
    {
        var offer = _recoverySkipOffer;
        bool current = rec == _recoverySkipRecorder && offer is not null && rec.Uploader is not null;
        CancelRecoverySkip();
        if (!current) throw new InvalidOperationException("The skip offer is no longer current");
        await rec.Uploader!.ConfirmSkipAsync(offer!, ct);
    });

    [RelayCommand]
    private void CancelRecoverySkip()
    {
        ShowRecoverySkipDecision = false;
        _recoverySkipRecorder = null;
        _recoverySkipOffer = null;
    }

    /// <summary>Checks the recording against the server again, or sends what waits.</summary>
    [RelayCommand]
    private Task RetryRecovery() => RunRecoveryActionAsync((rec, ct) => rec.RetryRecoveryAsync(ct));

    /// <summary>One recovery action on the current recording at a time; its failure shows in the notice.</summary>
    private async Task RunRecoveryActionAsync(Func<FlightRecorder, CancellationToken, Task> action)
    {
        if (RecoveryActionBusy || _auto?.Recorder is not { } rec) return;
        using var cts = new CancellationTokenSource();
        _recoveryActionCancellation = cts;
        RecoveryActionBusy = true;
        ShowRecoveryActionError = RecoverySkipConflict = false;
        try { await action(rec, cts.Token); }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (TrackSkipConflictException) { RecoverySkipConflict = true; }
        catch (Exception ex)
        {
            CrashLog.Write("RecoveryAction", ex);
            ShowRecoveryActionError = true;
        }
        finally
        {
            if (_recoveryActionCancellation == cts) _recoveryActionCancellation = null;
            RecoveryActionBusy = false;
            RefreshRecoveryNotice();
        }
    }

    [RelayCommand]
    private void ContactSupport()
    {
        if (!IsAuthorized)
        {
            LogLine(Loc.T("recovery.diagnosticsLinkRequired"));
            return;
        }
        Page = Page.Settings;
        RecoveryDiagnosticsRequested?.Invoke();
    }

    // ── Diagnostics ──────────────────────────────────────────────────────────

    /// <summary>Sends the crash log and the newest debug recordings, with the pilot's note.</summary>
    [RelayCommand]
    private async Task SendDiagnostics()
    {
        if (DiagSending) return;
        if (!IsAuthorized) { DiagResultText = Loc.T("recovery.diagnosticsLinkRequired"); return; }
        DiagSending = true;
        DiagTicket = "";
        DiagResultText = Loc.T("diag.collecting");
        try
        {
            var (zip, count, skipped) = await Task.Run(DiagnosticsArchive);
            if (count == 0) { DiagResultText = Loc.T("diag.nothingToSend"); return; }
            DiagResultText = Loc.T("diag.sending", ("size", zip.Length < 1 << 20
                ? Loc.T("diag.sizeKb", ("n", (zip.Length + 1023) / 1024))
                : Loc.T("diag.sizeMb", ("n", Math.Round(zip.Length / 1048576.0, 1)))));
            var receipt = await _api.SendDiagnosticsAsync(zip, DiagNote, _config.SimSource.ToString(),
                _auto?.Active?.Id, _auto?.Recorder?.SessionId);
            DiagTicket = receipt.Ticket;
            DiagResultText = skipped > 0
                ? Loc.T("diag.sentTrimmed", ("count", count), ("skipped", skipped))
                : Loc.T("diag.sent", ("count", count));
            DiagNote = "";
        }
        catch (ApiException ex) when (ex.StatusCode == 404) { DiagResultText = Loc.T("diag.unavailable"); }
        catch (Exception ex)
        {
            if (ex is ApiException { StatusCode: 401 }) HandleAuthLost();
            DiagResultText = DescribeError(ex);
        }
        finally { DiagSending = false; }
    }

    /// <summary>The crash logs, then the debug recordings newest first until the archive is full.</summary>
    private static (byte[] Zip, int Count, int Skipped) DiagnosticsArchive()
    {
        var crash = new[] { CrashLog.LogFile, CrashLog.LogFile + ".old" }.Select(p => new FileInfo(p));
        var debug = Directory.Exists(DebugFlightLog.Dir)
            ? new DirectoryInfo(DebugFlightLog.Dir).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).ToArray()
            : [];
        using var ms = new MemoryStream();
        int count = 0, skipped = 0;
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var f in crash.Concat(debug))
            {
                if (!f.Exists) continue;
                if (count > 0 && ms.Length >= DiagMaxBytes) { skipped++; continue; }
                try
                {
                    // Logs still being written are read beside their writer.
                    using var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var dst = zip.CreateEntry(f.Name, CompressionLevel.Optimal).Open();
                    src.CopyTo(dst);
                    count++;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        return (ms.ToArray(), count, skipped);
    }

    // ── Reports the server refused for good ──────────────────────────────────

    private static string UndeliveredPath => Path.Combine(AppConfig.DataDir, "undelivered.json");

    /// <summary>The refused reports kept from earlier runs; read once.</summary>
    private void LoadUndelivered()
    {
        if (_undeliveredLoaded) return;
        _undeliveredLoaded = true;
        try
        {
            if (File.Exists(UndeliveredPath)
                && JsonSerializer.Deserialize<List<UndeliveredEntry>>(File.ReadAllText(UndeliveredPath)) is { } saved)
                _undelivered.AddRange(saved.Take(UndeliveredKeep));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            CrashLog.Write("Undelivered", ex);
        }
        ShowUndeliveredEntries();
    }

    /// <summary>The recovery service gave up on a report: it is shown, logged and kept, newest first.</summary>
    private void OnUndelivered(RecoveryService.UndeliveredReport report) => Post(() =>
    {
        LoadUndelivered();
        var entry = new UndeliveredEntry(report.SessionId, report.StartedAtUtc, report.Message);
        _undelivered.RemoveAll(e => e.SessionId == entry.SessionId && e.StartedAtUtc == entry.StartedAtUtc);
        _undelivered.Insert(0, entry);
        if (_undelivered.Count > UndeliveredKeep) _undelivered.RemoveRange(UndeliveredKeep, _undelivered.Count - UndeliveredKeep);
        SaveUndelivered();
        ShowUndeliveredEntries();
        LogLine(UndeliveredLine(entry));
    });

    [RelayCommand]
    private void DismissUndelivered()
    {
        _undelivered.Clear();
        SaveUndelivered();
        ShowUndeliveredEntries();
    }

    private void SaveUndelivered()
    {
        try
        {
            Directory.CreateDirectory(AppConfig.DataDir);
            if (_undelivered.Count == 0) File.Delete(UndeliveredPath);
            else FlightBackup.WriteAtomically(UndeliveredPath, JsonSerializer.Serialize(_undelivered));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashLog.Write("Undelivered", ex);
        }
    }

    private void ShowUndeliveredEntries()
    {
        UndeliveredText = string.Join("\n", _undelivered.Select(UndeliveredLine));
        ShowUndelivered = _undelivered.Count > 0;
    }

    private static string UndeliveredLine(UndeliveredEntry e) => Loc.T("undelivered.text",
        ("when", e.StartedAtUtc.ToLocalTime().ToString("g", Loc.Culture)), ("reason", e.Message));
}

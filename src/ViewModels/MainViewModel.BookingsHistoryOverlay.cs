/*
 * Drives the main window's flight page: a hanging attempt that can be waited out or discarded on a
 * second press, the paged flight history with its photo viewer, the unfiled queue, and the
 * simulator panel readings, fuel flow, profile and landing preview. It also decides where the
 * landing plate is shown. Each network load captures the API key before awaiting and drops its
 * result if the key changed or authorization was lost. Photo and pending loads also bump a
 * generation counter, so only the newest call applies its result. Messages are kept as
 * localization keys, so the Relocalize methods can translate them again when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.Overlay.InSim;
using ValdaTec.Sim;
using ValdaTec.Sim.Traffic;
using ValdaTec.Update;
using ValdaTec.Flight;

namespace ValdaTec.ViewModels;

/// <summary>
/// Главная модель окна: бронирования, история полётов, очередь неподанных, панель симулятора
/// и плашка посадки.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private void WaitHanging()
    {
        // Works on a snapshot of the shown attempt. If a discard armed for the hanging attempt is
        // still waiting, it is disarmed first. Then the attempt is recorded as answered before the
        // refresh, so that refresh already sees the user's choice.
        FlightDiscard.Attempt? hanging = _shownHanging;
        if (hanging is null) return;
        if (_discardTarget == DiscardTarget.Hanging) DisarmDiscard();
        _hangingAnswered.Add(hanging);
        LogLine(Loc.T("hanging.waiting", ("flight", hanging.FlightNumber)));
        RefreshHanging();
    }

    [RelayCommand]
    private void DiscardHanging()
    {
        // This press only arms the confirmation. _armedHanging remembers which attempt was on
        // screen when it was armed.
        FlightDiscard.Attempt? hanging = _shownHanging;
        if (hanging is null) return;
        // Отмена необратима — подтверждение вторым нажатием.
        ArmDiscard(DiscardTarget.Hanging, "discard.confirmHanging");
        _armedHanging = hanging;
    }

    /// <summary>
    /// Отмена подавшегося забега, подтверждённая вторым нажатием.
    /// </summary>
    private async Task DiscardHangingConfirmed(FlightDiscard.Attempt attempt)
    {
        // Nothing happens if the shown attempt changed between the two presses, or if another
        // discard is still running.
        if (attempt is null || _shownHanging != attempt || _hangingDiscarding is not null) return;
        if (SimLinked)
        {
            // Симулятор подключили, пока стояло подтверждение: ничего не убираем.
            RefreshHanging();
            return;
        }
        // A held flight is never discarded; the panel is only refreshed.
        if (IsHeldFlight(attempt)) { RefreshHanging(); return; }
        // Setting the flag before the refresh makes the guard above reject re-entry while the
        // discard runs.
        _hangingDiscarding = attempt;
        RefreshHanging();
        // Пока идёт отмена, супервизор не должен начать новый полёт.
        bool resumeSupervisor = IsAutoRunning;
        if (resumeSupervisor) StopAuto();
        try
        {
            // The client and backup folder are read into locals on the UI thread, so the
            // background work uses the values from the moment it started.
            ApiClient api = _api;
            string dir = FlightBackup.Dir;
            await Task.Run(() => FlightDiscard.DiscardAttemptAsync(api, dir, attempt.SessionId,
                attempt.BookingId, attempt.StartedAtUtc));
            // An attempt is marked answered only when the discard succeeded.
            _hangingAnswered.Add(attempt);
            LogLine(Loc.T("hanging.discarded", ("flight", attempt.FlightNumber)));
        }
        catch (Exception ex)
        {
            // On failure the attempt stays unanswered. The error goes to both the crash log and
            // the journal.
            CrashLog.Write("HangingDiscard", ex);
            LogLine(Loc.T("auto.unfiledDiscardFailed", ("message", ex.Message)));
        }
        finally
        {
            // The supervisor is restarted only if it was running before and nothing else restarted
            // it in the meantime.
            _hangingDiscarding = null;
            if (resumeSupervisor && !IsAutoRunning) StartAuto();
        }
        // Bookings and the queue are reloaded whatever the outcome, because the server side may
        // have changed either way.
        await ReloadBookingsQuietAsync();
        RefreshHanging();
    }

    /// <summary>Список бронирований без шума.</summary>
    private async Task ReloadBookingsQuietAsync()
    {
        // Failures go only to the crash log, and a null list keeps the current bookings. Otherwise
        // the bookings are replaced, handed to the supervisor and the unfiled panel, and the queue
        // is reloaded without messages.
        if (!IsAuthorized) return;
        List<BookingDto>? list;
        try { list = await TryGetBookingsAsync(_api, HandleAuthLost, LogLine, CancellationToken.None); }
        catch (Exception ex) { CrashLog.Write("HangingBookings", ex); return; }
        if (list is null) return;
        Bookings.Clear();
        foreach (var b in list) Bookings.Add(b);
        _auto?.SetBookings(list);
        RefreshUnfiled();
        await LoadPendingAsync(quiet: true);
    }

    /// <summary>Загрузка бронирований мимо сервера (для тестов).</summary>
    internal void SetBookingsForTest(List<BookingDto> list, bool simConnected = false)
    {
        // Sets the connection flag directly and skips the supervisor and the queue load, so tests
        // need no server.
        _simConnected = simConnected;
        Bookings.Clear();
        foreach (var b in list) Bookings.Add(b);
        RefreshUnfiled();
    }


        /// <summary>
        /// The key is stored so RelocalizeHistoryText can translate it again; null clears the text.
        /// </summary>
        private void SetHistoryMessage(string? key)
    {
        _historyMessageKey = key;
        HistoryMessage = key is null ? "" : Loc.T(key);
    }

    private void SetHistoryPhotoMessage(string? key)
    {
        _historyPhotoMessageKey = key;
        HistoryPhotoMessage = key is null ? "" : Loc.T(key);
    }

    private void RelocalizeHistoryText()
    {
        // Each history row re-translates itself. Messages are re-read from their stored keys, not
        // from the shown text.
        foreach (TrackerHistoryFlight item in FlightHistory) item.RefreshLanguage();
        string? msg = _historyMessageKey;
        if (msg is not null) HistoryMessage = Loc.T(msg);
        string? photo = _historyPhotoMessageKey;
        if (photo is not null) HistoryPhotoMessage = Loc.T(photo);
    }


    internal void UpdateHistoryPhotoCount(string kind, string id, int count)
    {
        // Matches on both kind and id, and only the first match is updated. If no row matches,
        // nothing happens.
        TrackerHistoryFlight? item = FlightHistory.FirstOrDefault(x => x.Kind == kind && x.Id == id);
        if (item is not null) item.Photos = count;
    }

    [RelayCommand]
    private void ShowBookings()
    {
        // Clearing both flags is what makes ShowBookingsTab true.
        ShowFlightHistory = false;
        ShowPendingFlights = false;
    }

    [RelayCommand]
    private async Task RefreshFlightPage()
    {
        // Reloads whichever page is open, with history checked first, then the queue, then
        // bookings.
        if (ShowFlightHistory) await LoadHistoryAsync(reset: true);
        else if (ShowPendingFlights) await LoadPendingAsync(quiet: false);
        else await RefreshBookingsCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task ShowHistory()
    {
        ShowPendingFlights = false;
        ShowFlightHistory = true;
        await LoadHistoryAsync(reset: true);
    }

    [RelayCommand]
    private Task LoadMoreHistory() => LoadHistoryAsync(reset: false);

    private async Task LoadHistoryAsync(bool reset)
    {
        // HistoryBusy stops overlapping loads. A reset asks for the first page with a null cursor;
        // otherwise the saved cursor continues the list.
        if (HistoryBusy || !IsAuthorized) return;
        var key = _config.ApiKey;
        HistoryBusy = true;
        SetHistoryMessage("history.loading");
        try
        {
            TrackerHistoryPage page = await _api.GetHistoryAsync(reset ? null : _historyNext);
            // A response arriving after the key changed or the link was lost is dropped. The
            // finally block still clears HistoryBusy.
            if (key != _config.ApiKey || !IsAuthorized) return;
            // The list is cleared only after a successful response, so a failed refresh keeps the
            // old rows.
            if (reset) FlightHistory.Clear();
            foreach (TrackerHistoryFlight item in page.Items)
            {
                // Local photo counts come from the screenshot store by session id. A read or
                // access error counts as zero instead of failing the whole page.
                if (item.SessionId is Guid sessionId && _screenshotStore is not null)
                {
                    try { item.LocalPhotos = _screenshotStore.Photos(sessionId).Count; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { item.LocalPhotos = 0; }
                }
                FlightHistory.Add(item);
            }
            _historyNext = page.Next;
            // More pages exist exactly when the server returned a next cursor.
            HistoryHasMore = page.Next is not null;
            // "Empty" is shown only when the whole accumulated list is empty, not just the last
            // page.
            SetHistoryMessage(FlightHistory.Count == 0 ? "history.empty" : null);
        }
        catch (Exception)
        {
            // The error is shown only if the key is still the same one the request was made with.
            if (key == _config.ApiKey) SetHistoryMessage("history.error");
        }
        finally { HistoryBusy = false; }
    }

    [RelayCommand]
    private async Task OpenHistoryPhotos(TrackerHistoryFlight? flight)
    {
        // Disposes the previous photos and bumps the generation. Any earlier load still running
        // then stops at its next check.
        if (flight is null || !flight.HasPhotos || !IsAuthorized) return;
        ClearHistoryPhotos();
        int generation = ++_historyGeneration;
        var key = _config.ApiKey;
        ShowHistoryPhotos = true;
        SetHistoryPhotoMessage("history.loading");
        try
        {
            List<TrackerHistoryPhoto> photos = await _api.GetHistoryPhotosAsync(flight);
            foreach (TrackerHistoryPhoto photo in photos)
            {
                byte[] bytes = await _api.GetHistoryPhotoBytesAsync(flight, photo);
                // Checked after every download, so closing the viewer or opening another flight
                // stops the loop before another bitmap is added.
                if (generation != _historyGeneration || key != _config.ApiKey || !IsAuthorized) return;
                using var ms = new MemoryStream(bytes);
                _historyPhotos.Add(new Bitmap(ms));
            }
            if (generation != _historyGeneration) return;
            SetHistoryPhotoMessage(_historyPhotos.Count == 0 ? "history.noPhotos" : null);
            // A finished load always starts from the first photo.
            _historyPhotoIndex = 0;
            UpdateHistoryPhoto();
        }
        catch (Exception)
        {
            // An error from an outdated load is ignored. Otherwise the photos loaded so far are
            // disposed and the error is shown.
            if (generation != _historyGeneration) return;
            ClearHistoryPhotos();
            SetHistoryPhotoMessage("history.error");
        }
    }

    [RelayCommand]
    private void NextHistoryPhoto()
    {
        // Stops at the last photo: with 3 photos and index 2, 2 + 1 >= 3, so the index stays.
        if (_historyPhotoIndex + 1 >= _historyPhotos.Count) return;
        _historyPhotoIndex++; UpdateHistoryPhoto();
    }

    [RelayCommand]
    private void PreviousHistoryPhoto()
    {
        if (_historyPhotoIndex <= 0) return;
        _historyPhotoIndex--; UpdateHistoryPhoto();
    }

    [RelayCommand]
    private void CloseHistoryPhotos()
    {
        // Bumping the generation makes a download still in flight stop instead of adding to a
        // closed viewer.
        _historyGeneration++;
        ShowHistoryPhotos = false; ClearHistoryPhotos();
    }

    [RelayCommand]
    private void OpenLocalHistoryPhotos(TrackerHistoryFlight? flight)
    {
        // Needs a session id and local photos. The screenshot list is refreshed first, so the
        // selection by id sees current files; if the id is not found, the selection is null.
        if (flight?.SessionId is not Guid session || !flight.HasLocalPhotos) return;
        try
        {
            RefreshScreenshotFlights();
            ScreenshotFlight = ScreenshotFlights.FirstOrDefault(x => x.Id == session);
            ShowScreenshotDialog = true;
            LoadScreenshotFlightAsync();
        }
        catch (Exception ex) when (IsScreenshotReadFailure(ex))
        {
            // A read failure still opens the dialog, so the status message is visible.
            ShowScreenshotDialog = true; SetScreenshotStatus("photos.loadFailed");
        }
    }

    [RelayCommand]
    private void OpenHistoryResult(TrackerHistoryFlight? flight)
    {
        // The id must parse as a Guid and the kind must be pirep or free. The kind chooses the
        // portal section in the address.
        if (flight is null || !Guid.TryParse(flight.Id, out _)
            || flight.Kind is not ("pirep" or "free")) return;
        OpenBrowser("https://va-portal.example/" + (flight.Kind == "free" ? "free-flights" : "pireps")
            + "/" + flight.Id);
    }

    [RelayCommand]
    private void OpenHistoryShare(TrackerHistoryFlight? flight)
    {
        // Same checks as the result page, plus CanShare. The address ends with an anchor to the
        // share section.
        if (flight is null || !flight.CanShare || !Guid.TryParse(flight.Id, out _)
            || flight.Kind is not ("pirep" or "free")) return;
        OpenBrowser($"https://va-portal.example/{(flight.Kind == "free" ? "free-flights" : "pireps")}/{flight.Id}#photos-share");
    }

    private void UpdateHistoryPhoto()
    {
        // The counter is 1-based: index 0 of 4 photos gives "1 / 4", with Previous false and Next
        // true.
        HistoryPhoto = _historyPhotos.Count == 0 ? null : _historyPhotos[_historyPhotoIndex];
        HistoryPhotoCounter = _historyPhotos.Count == 0 ? ""
            : $"{_historyPhotoIndex + 1} / {_historyPhotos.Count}";
        HistoryPhotoHasPrevious = _historyPhotoIndex > 0;
        HistoryPhotoHasNext = _historyPhotoIndex + 1 < _historyPhotos.Count;
    }

    private void ClearHistoryPhotos()
    {
        // HistoryPhoto is nulled before the bitmaps are disposed, so the view never holds a
        // disposed image.
        HistoryPhoto = null;
        foreach (Bitmap bitmap in _historyPhotos) bitmap.Dispose();
        _historyPhotos.Clear(); _historyPhotoIndex = 0;
        UpdateHistoryPhoto();
    }

    private void RefreshConfirm()
    {
        // Only one prompt shows at a time, by priority: restart, then a pending-queue discard,
        // then any other discard, then unlink. Null hides the prompt.
        Confirm = RestartArmed
            ? new ConfirmPrompt(Loc.T("restart.title"), RestartConfirmText, Loc.T("restart.yes"),
                RestartFlightCommand, DisarmRestartCommand)
            : DiscardArmed && _discardTarget == DiscardTarget.Pending
            ? new ConfirmPrompt(Loc.T("pending.confirmTitle"), DiscardConfirmText, Loc.T("pending.confirmYes"),
                ConfirmDiscardCommand, DisarmDiscardCommand)
            : DiscardArmed
            ? new ConfirmPrompt(Loc.T("discard.title"), DiscardConfirmText, Loc.T("discard.yes"),
                ConfirmDiscardCommand, DisarmDiscardCommand)
            : UnlinkArmed
            ? new ConfirmPrompt(Loc.T("settings.unlinkTitle"), Loc.T("settings.unlinkText"),
                Loc.T("settings.unlinkYes"), UnlinkCommand, DisarmUnlinkCommand)
            : null;
    }


    /// <summary>Связь на месте: связь есть и ключ действует.</summary>
    public bool ServerOkLinked => ServerOk && IsAuthorized;
    /// <summary>
    /// Needs both the server state and a working key, like ServerOkLinked.
    /// </summary>
    public bool ServerDownLinked => ServerDown && IsAuthorized;

    public bool StripIsSummary => StripKind == StripKind.Summary;

    /// <summary>Строка «откуда → куда · бронь»; без названий аэропортов — просто вид.</summary>
    internal static string BookingKindLine(string? depName, string? arrName,
        string depIcao, string arrIcao)
    {
        // A missing name falls back to its ICAO code. For example, depName "Vnukovo " and arrName
        // null with arrIcao "ULLI" give "Vnukovo → ULLI · booking word". With both names missing,
        // only the word is returned.
        string word = Loc.T("home.kind.booking");
        bool hasDep = !string.IsNullOrWhiteSpace(depName), hasArr = !string.IsNullOrWhiteSpace(arrName);
        if (!hasDep && !hasArr) return word;
        string origin = hasDep ? depName!.Trim() : depIcao, destination = hasArr ? arrName!.Trim() : arrIcao;
        return $"{origin} → {destination} · {word}";
    }

    private void UpdateLandedPill()
    {
        // Nothing is shown until a landing time is set. The time is formatted as HH:mm with the
        // invariant culture, and a missing supervisor counts as not free, not diverted and no
        // arrival.
        if (_landedUtc is not { } landedUtc) return;
        (string text, bool notice) = LandingPill.Make(
            landedUtc.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            _auto?.IsFree ?? false,
            _auto?.DivertedArrival ?? false,
            _auto?.Active?.ArrivalIcao, _previewActualIcao);
        LandedText = text;LandedDiverted = notice;
    }


    public bool HasAwaitedBookings => AwaitedBookings.Count > 0;

    /// <summary>До трёх бронирований, пригодных к полёту.</summary>
    private void RefreshAwaitedBookings()
    {
        // Takes the first three flyable bookings in list order, and the first one is primary. Only
        // that first pill gets the aircraft note, and only when the aircraft's current ICAO
        // matches the departure, ignoring case.
        var pills = new List<AwaitPill>();
        foreach (var b in Bookings.Where(b => b.Flyable).Take(3))
        {
            var line = $"{b.FlightNumber} · {b.DepartureIcao} → {b.ArrivalIcao}";
            bool ready = string.Equals(b.AircraftCurrentIcao, b.DepartureIcao, StringComparison.OrdinalIgnoreCase);
            if (pills.Count == 0 && ready)
                line += " · " + Loc.T("home.aircraftAt", ("icao", b.DepartureIcao));
            pills.Add(new AwaitPill(line, Primary: pills.Count == 0));
        }
        AwaitedBookings = pills;
    }

    /// <summary>Строка стоимости топлива; с аэропортом вылета, если он известен.</summary>
    private void UpdateFuelCostLine() => FuelCostLine = string.IsNullOrEmpty(FuelCostText) || FuelCostText == "—" ? ""
        : RouteDep.Length > 0
        ? Loc.T("home.fuel.costAt", ("cost", FuelCostText), ("icao", RouteDep))
        : FuelCostText;

    /// <summary>Живые показания симулятора на панели.</summary>
    private void ApplyLiveReadings(SimFrame f)
    {
        // Altitude is grouped per the app's number format. A vertical speed of -650.4 becomes
        // "−650" with a typographic minus, and heading 5 becomes "005°".
        if (f == null) return;
        AltText = f.AltitudeBaroFt.ToString("#,0", Loc.Numbers);
        GsText = f.GroundSpeedKt.ToString("0");

        // Знак вертикальной скорости — типографский минус.
        VsText = (f.VerticalSpeedFpm >= 0 ? "" : "−") + Math.Abs(f.VerticalSpeedFpm).ToString("0");
        // Fuel flow is fed before the onboard line is built, so the line uses this frame's rate.
        HdgText = f.HeadingDeg.ToString("000") + "°"; FeedFuelFlow(f);
        FuelOnboardText = OnboardLine(f.FuelKg, FuelFlowMeter.Display(_fuelFlow.KgPerHour));
    }

    /// <summary>Строка запаса топлива для панели, с расходом, если он известен.</summary>
    internal static string OnboardLine(double fuelKg, long? flowKgH)
    {
        // Zero or negative fuel gives an empty line. The mass is rounded to whole kg, and the flow
        // is appended only when it is known.
        if (fuelKg <= 0) return "";
        var fuel = Loc.T("units.kg", ("count", Math.Round(fuelKg)));
        return flowKgH is { } f
            ? Loc.T("home.fuel.onboardFlow", ("fuel", fuel), ("flow", f))
            : Loc.T("home.fuel.onboard", ("fuel", fuel));
    }

    /// <summary>Расход считается один раз на кадр: и запас, и смета под погоду берут готовое.</summary>
    /// <remarks>Кадры на паузе в расчёт не идут; прошедшее время умножается на скорость симуляции.</remarks>
    private void FeedFuelFlow(SimFrame f)
    {
        // The same frame object passed twice is counted once. The first call has no previous time,
        // so dt is 0.
        if (ReferenceEquals(f, _fuelFlowFrame)) return;
        _fuelFlowFrame = f;
        DateTime now = DateTime.UtcNow;
        double dt = _fuelFlowUtc == default ? 0 : (now - _fuelFlowUtc).TotalSeconds;
        _fuelFlowUtc = now;
        // A paused frame still moves the wall-clock mark, so the pause length is never counted
        // after resuming.
        if (f.Paused) return;
        // Wall time is clamped to 0–5 s and scaled by sim rate, with a negative rate treated as 0.
        // For example, 2 s at rate 4 adds 8 s, and a 12 s gap at rate 1 adds only 5 s.
        _fuelFlowSimSec += Math.Clamp(dt, 0, 5) * Math.Max(f.SimRate, 0);
        _fuelFlow.Feed(_fuelFlowSimSec, f.FuelKg);
    }

    /// <summary>Доля прогресса для профиля; по завершении — полная.</summary>
    public double ProfileProgress =>
        (ShowFinished || ProgressPercent <= 0) ? 1 : System.Math.Clamp(ProgressPercent / 100, 0.05, 1);

    /// <summary>Профиль показываем, пока есть что рисовать.</summary>
    public bool HasProfile => AltHist.Count >= 2;

    /// <summary>На низком окне после завершения приборы скрываем.</summary>
    public bool ShowInstruments => !IsLowWindow || !ShowFinished;

    /// <summary>
    /// Follows the same rule as the instruments: hidden only on a low window after the flight is
    /// finished.
    /// </summary>
    public bool ShowJournalLines => !IsLowWindow || !ShowFinished;

    /// <summary>
    /// Прогноз на профиле: высота площадки назначения и доля крейсерского участка в оставшемся пути.
    /// </summary>
    private void UpdateProfileForecast(double remainingNm, double altFt, double? destElevFt)
    {
        // An unknown destination elevation is taken as 0 ft, for both the end height and the
        // cruise share.
        double altitude = destElevFt ?? 0;
        ProfileRestEnd = altitude;
        ProfileRestCruise = DescentForecast.CruiseShare(remainingNm, altFt, altitude);
    }

    /// <summary>Сброс прогноза на профиле.</summary>
    private void ClearProfileForecast() { ProfileRestEnd = double.NaN; ProfileRestCruise = 0; }

    private void UpdateProfileLine()
    {
        // After finishing, the line shows the whole trip distance if known. During flight it shows
        // the progress line only once progress is above zero.
        ProfileLine = ShowFinished
            ? (_tripNm is { } tn ? Loc.T("home.profile.whole", ("nm", tn)) : "")
            : ShowInProgress && ProgressPercent > 0 ? ProgressLine : "";
    }

    private void ApplyPreviewCells(PreviewDto pv)
    {
        PreviewGrade = pv.Grade ?? "";
        PreviewScore = pv.ScoreTotal.ToString();
        PreviewXp = "XP +" + pv.XpAwarded;
        // For example, -182 fpm with load 1.234 gives "−182 fpm · 1.23 G". Without a load factor,
        // the G part is left out.
        PreviewLanding = (pv.LandingRateFpm < 0 ? "−" : "") + Math.Abs(pv.LandingRateFpm) + " fpm"
            + (pv.LandingLoadFactor is { } g ? " · " + g.ToString("0.00", Loc.Numbers) + " G" : "");
        PreviewHasViolations = pv.ViolationsCount > 0;
        PreviewViolations = pv.ViolationsCount > 0 ? Loc.T("violations.count", ("count", pv.ViolationsCount)) : Loc.T("home.preview.clean");
        // Время — по замеру полёта, если он есть; иначе официальное.
        int minutes = _auto?.Recorder?.FlownMinutes ?? pv.FlightTimeMin ?? 0;
        // For example, 95 minutes gives the hours form with 1 h 35 m; under 60 it stays minutes
        // only.
        string timeLine = minutes >= 60 ? Loc.T("home.trip.hm", ("h", minutes / 60), ("m", minutes % 60)) : Loc.T("units.min", ("count", minutes));
        // The distance is converted from km to nm and rounded. Zero or less leaves _tripNm null,
        // so the trip shows only the time.
        _tripNm = pv.DistanceKm > 0 ? (int)Math.Round(pv.DistanceKm * ArrivalEstimate.NmPerKm) : null;
        PreviewTrip = _tripNm is { } nm ? $"{timeLine} · {nm} nm" : timeLine;
        UpdateProfileLine();
    }

    /// <summary>Плашка посадки показывается в симуляторе.</summary>
    public bool OverlayInSim => OverlayTargetIndex == 1;

    /// <summary>Место плашки — из настроек.</summary>
    private void InitInSimPlate()
    {
        // Index 1 means in the simulator. Startup applies it without announcing.
        _overlayTargetIndex = _config.LandingOverlayInSim == false ? 0 : 1;
        ApplyOverlayTarget(announce: false);
    }

    /// <summary>Переключение места плашки: в симуляторе или в окне.</summary>
    private void ApplyOverlayTarget(bool announce)
    {
        // The host is created once and reused; switching to the window stops it but keeps it.
        if (OverlayInSim)
        {
            _inSimHost ??= CreateInSimHost();
            _inSimHost.Start();
            _overlay.SetInSim(_inSimHost);
            EnsurePlateAddons(announce);
        }
        else
        {
            _overlay.SetInSim(null);
            _inSimHost?.Stop();
        }
        UpdateOverlaySimStatus();
    }

    /// <summary>Хост плашки ищет папки плагина во всех найденных установках X-Plane.</summary>
    private InSimPlateHost CreateInSimHost()
    {
        // The manual X-Plane path is captured when the host is created. The roots are enumerated
        // again on each call, and only existing plugin folders are kept.
        string manualXp = _config.XPlaneRootPath;
        var host = new InSimPlateHost(() => XPlaneTrafficPlugin.Roots(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), manualXp)
            .Select(PlateAddons.XPlanePluginDir).Where(Directory.Exists).ToList());
        // Liveness changes are posted to the UI thread before bound properties are touched, and
        // each change is noted in the crash log.
        host.AliveChanged += () => Dispatcher.UIThread.Post(() =>
        {
            UpdateOverlaySimStatus();
            CrashLog.Note("Плашка в симе: на связи — " +
                (host.Alive.Count == 0 ? "никого" : string.Join(", ", host.Alive)));
        });
        return host;
    }

    private void UpdateOverlaySimStatus()
    {
        // The status is empty unless the plate is in the simulator and a host exists. Otherwise it
        // shows waiting or the list of linked simulators.
        if (!OverlayInSim || _inSimHost is null) { OverlaySimStatus = ""; return; }
        var alive = _inSimHost.Alive;
        OverlaySimStatus = alive.Count == 0
            ? Loc.T("settings.overlaySimWaiting")
            : Loc.T("settings.overlaySimLinked", ("sims", string.Join(", ", alive.Select(SimLabel))));
    }

    /// <summary>
    /// Known client ids get display names; any other id is shown as it stands.
    /// </summary>
    private static string SimLabel(string client) => client switch
    {
        "msfs" => "MSFS",
        "xplane" => "X-Plane",
        _ => client,
    };

    /// <summary>
    /// Ставит аддоны плашки в фоне, если плашка в симуляторе и запись в симулятор разрешена.
    /// </summary>
    private void EnsurePlateAddons(bool announce = false, TimeSpan delay = default)
    {
        // Both the setting and the write permission are required. Paths are copied before the
        // background task starts.
        if (!_config.LandingOverlayInSim || !SimWritesAllowed) return;
        string manualCommunity = _config.CommunityPath;
        string manualXp = _config.XPlaneRootPath;
        _ = Task.Run(async () =>
        {
            string note;
            // An installer exception becomes the note text, so it is logged like any other
            // installer note.
            try { note = LandingPlateInstaller.EnsureAll(manualCommunity); }
            catch (Exception ex) { note = ex.Message; }
            if (note.Length > 0) CrashLog.Note("Плашка посадки: " + note);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var root in XPlaneTrafficPlugin.Roots(local, manualXp)) XPlaneTrafficPlugin.Ensure(root);
            if (delay > TimeSpan.Zero) await Task.Delay(delay);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Redrawn on the UI thread after the optional delay, with a refresh only when no
                // session is running.
                _overlay.RedrawNow(refresh: _auto?.IsInSession != true);
            });
            // The journal line appears only when the caller asked to announce.
            if (note.Length > 0 && announce) LogLine(Loc.T("log.plateFailed", ("note", note)));
        });
    }

    /// <summary>Вкладка бронирований — когда не открыты ни история, ни очередь.</summary>
    public bool ShowBookingsTab => !ShowFlightHistory && !ShowPendingFlights;

    public int PendingCount => PendingFlights.Count;
    public bool HasPending => PendingFlights.Count > 0;
    /// <summary>
    /// With items, the chip shows their count; with none, it shows the plain label.
    /// </summary>
    public string PendingChipText => HasPending ? Loc.T("pending.chipCount", ("n", PendingFlights.Count)) : Loc.T("pending.chip");
    /// <summary>Очередь пуста и сообщения нет.</summary>
    public bool HasNoPending => PendingFlights.Count == 0 && _pendingMessageKey is null;

    /// <summary>
    /// Raises every property derived from PendingFlights, because they are computed and do not
    /// notify on their own.
    /// </summary>
    private void OnPendingChanged()
    {
        OnPropertyChanged(nameof(PendingCount));
        OnPropertyChanged(nameof(HasPending));
        OnPropertyChanged(nameof(PendingChipText));
        OnPropertyChanged(nameof(HasNoPending));
    }

    /// <summary>
    /// HasNoPending depends on the message key too, so it is raised here as well.
    /// </summary>
    private void SetPendingMessage(string? key)
    {
        _pendingMessageKey = key;
        PendingMessage = key is null ? "" : Loc.T(key);
        OnPropertyChanged(nameof(HasNoPending));
    }

    private void RelocalizePending()
    {
        // Queue rows and the message are re-translated, and the chip text is raised because its
        // localized text changed.
        foreach (UnfiledFlightDto item in PendingFlights) item.RefreshLanguage();
        if (_pendingMessageKey is not null) PendingMessage = Loc.T(_pendingMessageKey);
        OnPropertyChanged(nameof(PendingChipText));
    }

    [RelayCommand]
    private async Task ShowPending()
    {
        ShowFlightHistory = false;
        ShowPendingFlights = true;
        await LoadPendingAsync(quiet: false);
    }

    internal async Task LoadPendingAsync(bool quiet)
    {
        if (!IsAuthorized) return;
        // Each call bumps the generation, so only the latest call applies its result. A quiet load
        // shows neither the loading text nor errors.
        string key = _config.ApiKey;int generation = ++_pendingGeneration;
        if (!quiet) SetPendingMessage("pending.loading");
        try
        {
            UnfiledFlightsDto list = await _api.GetUnfiledFlightsAsync();
            if (generation != _pendingGeneration || key != _config.ApiKey || !IsAuthorized) return;
            ApplyPending(list.Flights); SetPendingMessage(null);
        }
        catch (ApiException e) when (e.StatusCode == 404)
        {
            // API старее этой функции: список просто пуст, а не ошибка.
            if (generation != _pendingGeneration) return;
            // A 404 counts as an empty queue, as long as this call is still the latest.
            ApplyPending(Array.Empty<UnfiledFlightDto>()); SetPendingMessage(null);
        }
        catch (Exception)
        {
            // Errors are shown only for a non-quiet load that is still current and made with the
            // same key.
            if (!quiet && generation == _pendingGeneration && key == _config.ApiKey) SetPendingMessage("pending.error");
        }
    }
}

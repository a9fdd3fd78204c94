/*
 * Turns the flight automaton's state into window properties on each tick. UpdateAutoView reads
 * `_auto` and compares its state with `_prevState`, which is kept between ticks. Entering
 * Recording stamps the start time, and entering Idle resets the metrics. The header text comes
 * from the active booking or from a free session. While recording, it works out distance, ETA,
 * progress, histories, phase and fuel figures from the latest sim frame. Alongside are a builder
 * for check-screen input, a lower-first helper, two exception types for a sim reconnect that
 * fails, and two small records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ValdaTec.Flight;
using ValdaTec.Localization;

namespace ValdaTec.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // интервал проверки авто-подачи
    private static readonly TimeSpan AutoSubmitTick = TimeSpan.FromMilliseconds(250);
    // обновление журнала проверок
    private static readonly TimeSpan ChecksTick = TimeSpan.FromMilliseconds(250);
    private static readonly RuleEvaluator DefaultRules = new();
    // ждёт первого кадра после повторного подключения к симу
    internal static TimeSpan ReconnectFirstFrameWait = TimeSpan.FromSeconds(10);

    // пауза между попытками оживить владельческий канал
    internal static readonly TimeSpan OwnerRetryEvery = TimeSpan.FromMinutes(10);

    /// <summary>Входные данные экрана проверок для одного источника.</summary>
    private CheckScreenInput BuildCheckInput(DateTime now, IReadOnlyCollection<string> none,
        bool compactHeight, bool narrow,
        CheckSource src, CheckBoardView view,
        CheckLimits limits, string? flight, DateTime? resumed = null,
        DateTime? lostAt = null, IReadOnlyCollection<string>? prior = null,
        bool awaiting = false, bool filed = false, string? type = null) => new(
            src, view, limits,
        _simConnected, IsAutoRunning, view?.Snapshot != null,
        flight, AircraftLine(), type, now,
        resumed, lostAt, prior ?? none, compactHeight, narrow,
        Checks.Toggled, IsChecks, IsMonitorPage,
        awaiting, filed, CheckSubmitState.None, null,
        ReplacedChecks(src, _auto?.Recorder?.SopSnapshot ?? _shownSopSnapshot, SopBooking),
        IsHome, null);

    /// <summary>Тик автомата: переносит состояние полёта в свойства окна.</summary>
    private void UpdateAutoView()
    {
        // With no automaton, every window property keeps whatever value the last tick left in it.
        if (_auto == null) return;
        FeedChecksPreview();
        AutoStateText = _auto.StateText;
        var st = _auto.State;
        if (st != AutoState.Idle) ShowBookingSuggestion = false;   // не повиснет до запуска
        RefreshUnfiled();
        var awaiting = st == AutoState.AwaitingSubmit;
        CanSubmit = awaiting;
        OfflineText = _auto.OfflineText ?? "";
        HasOfflineText = OfflineText.Length > 0;
        // The offline text counts as being about the server when a submission is queued or the
        // flight is not held waiting for the sim.
        OfflineAboutServer = HasOfflineText && (_auto.SubmitQueued || !_auto.HeldWithoutSim);
        RefreshSessionClosed();
        if (awaiting) SetPhase(7);
        // The start time is stamped only on the transition into Recording, so later ticks don't
        // move it; it is the fallback for elapsed time when the recorder gives none.
        // The previous flight's result line goes with it.
        if (st == AutoState.Recording && _prevState != AutoState.Recording) { _flightStartUtc = DateTime.UtcNow; ResultText = ""; }
        // Metrics reset once, on the tick that enters Idle, not on every idle tick.
        if (st == AutoState.Idle && _prevState != AutoState.Idle) ResetMetrics();
        // This must run after both transition checks above; setting it earlier would hide every
        // transition from them.
        _prevState = st;
        RecomputeState();
        NudgeDeferredUpdate();
        OnFlightResult(false, _auto.Recorder, _auto.Recorder?.LastLanding, _auto.Preview, _auto.Recorder?.LastGateCall);

        // полёт объявлен — заголовок и маршрут
        var booking = _auto.Active;
        // An active booking takes priority over a free session. When there is neither, the header
        // fields keep their previous values.
        if (booking != null)
        {
            FlightNumber = booking.FlightNumber;
            RouteText = booking.DepartureIcao + " → " + booking.ArrivalIcao;
            // A registration, when present, replaces the type name. For example, code A320 with a
            // blank registration gives "A320 · " followed by the type name.
            AircraftText = string.IsNullOrWhiteSpace(booking.AircraftRegistration)
                ? booking.AircraftTypeCode + " · " + booking.AircraftTypeName
                : booking.AircraftTypeCode + " · " + booking.AircraftRegistration;
            FlightKindText = BookingKindLine(booking.DepartureName, booking.ArrivalName,
                booking.DepartureIcao, booking.ArrivalIcao);
        }
        else if (_auto.IsFree)
        {
            FlightKindText = "";                  // у свободного заказа свои слова, см. ниже
            var free = _auto.Recorder?.FreeSession;
            // Falls back to the localized free-flight label when there is no free session or its
            // number is blank.
            FlightNumber = string.IsNullOrWhiteSpace(free?.FlightNumber) ? Loc.T("flight.freeFlight") : free!.FlightNumber;
            RouteText = _auto.FreeRouteText ?? Loc.T("flight.routeUnknown");
            // тип машины симу неоткуда сообщить заранее — берём то, что показал сам сим
            var fromSim = _auto.Recorder?.Latest?.AircraftTitle;
            AircraftText = string.IsNullOrWhiteSpace(fromSim) ? Loc.T("flight.aircraftFromSim") : fromSim!;
        }

        // Invariant culture keeps the HH:mm clock the same under any UI locale.
        TimeUtcText = DateTime.UtcNow.ToString("HH:mm", CultureInfo.InvariantCulture);

        var sim = _auto.Latest;
        ApplyLiveReadings(sim);
        if (st == AutoState.Recording && sim != null)
        {
            // The recorder's own duration is preferred. Otherwise wall-clock time since
            // `_flightStartUtc` is used, which stays fixed after the Recording transition.
            var elapsed = _auto?.Recorder?.RecordedFor ?? DateTime.UtcNow - _flightStartUtc;
            // A negative span, such as from clock skew against the stamped start, is shown as
            // zero.
            ElapsedText = (elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed).ToString(@"hh\:mm\:ss");

            // Distance, ETA and progress need arrival coordinates on the booking; free flights
            // skip this block.
            if (_auto.Active is { ArrivalLat: { } aLat, ArrivalLon: { } aLon })
            {
                var remaining = Geo.DistanceKm(sim.Lat, sim.Lon, aLat, aLon);
                var nm = remaining * ArrivalEstimate.NmPerKm;
                DistText = nm.ToString("0");
                // The estimator gets ground speed plus on-ground and paused flags. A null ETA
                // shows as a dash.
                _etaUtc = _eta.Update(DateTime.UtcNow, nm, sim.GroundSpeedKt, sim.OnGround, sim.Paused);
                EtaText = _etaUtc?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "—";
                RemainingText = nm.ToString("0") + " nm";

                if (_auto.Active is { DepartureLat: { } dLat, DepartureLon: { } dLon })
                {
                    var total = Geo.DistanceKm(dLat, dLon, aLat, aLon);
                    // For example, total 1000 km with 250 km remaining gives 75%. A total of 1 km
                    // or less gives 0 rather than dividing by almost nothing. The clamp turns a
                    // negative share, such as remaining 1200 km, into 0%.
                    var pct = total > 1 ? Math.Clamp((total - remaining) / total, 0, 1) * 100 : 0;
                    ProgressPercent = pct;
                    ProgressText = pct.ToString("0") + "%";
                }

                UpdateProgressLine();
            }

            var recorder = _auto.Recorder;
            AltHist = recorder?.AltProfile ?? Array.Empty<double>();
            // The forecast uses the newest altitude sample and is cleared when arrival coordinates
            // are missing or the profile is empty.
            if (_auto.Active is { ArrivalLat: { } arrLat, ArrivalLon: { } arrLon }
                && AltHist.Count > 0)
            {
                // оставшееся расстояние считается по прямой — дуга и ветер не учтены
                var remaining = ArrivalEstimate.RemainingNm(sim.Lat, sim.Lon, arrLat, arrLon);
                var altFt = AltHist[AltHist.Count - 1];
                UpdateProfileForecast(remaining, altFt, recorder?.ArrivalElevationFt);
            }
            else ClearProfileForecast();
            // Ground and vertical speed are appended each recording tick, and fresh arrays are
            // assigned so bindings see new values.
            Push(_gsH, sim.GroundSpeedKt);
            Push(_vsH, sim.VerticalSpeedFpm);
            GsHist = _gsH.ToArray();
            VsHist = _vsH.ToArray();

            ShowFrame(sim);

            // Without a recorder, the phase and violation texts show a dash and the phase strip is
            // left unchanged.
            PhaseText = recorder != null ? PhaseNames.Title(recorder.CurrentPhase) : "—";
            if (recorder != null) SetPhase(StripIndex(recorder.CurrentPhase));
            ViolationsText = recorder != null ? Loc.T("violations.count", ("count", recorder.ViolationsCount)) : "—";

            if (recorder?.FuelBurnedKg is { } fuel)
            {
                FuelBurnedText = Math.Round(fuel).ToString("#,0", Loc.Numbers);
                // Cost needs a non-free flight whose booking carries a fuel price per kg;
                // otherwise only the burned mass is shown.
                var price = _auto is { IsFree: false, Active.FuelPricePerKg: { } p } ? p : (double?)null;
                FuelCostText = price.HasValue ? RubText(fuel * price.Value) : "—";
            }
            else
            {
                FuelBurnedText = "—";
                FuelCostText = "—";
            }
        }
        // These two run on every tick that has an automaton, in any state, not only while
        // recording.
        FeedDiscord();
        RefreshRecoveryNotice();
    }

    /// <summary>
    /// Lowercases only the first character, using Loc.Culture, so "Flight" becomes "flight". An
    /// empty string comes back unchanged.
    /// </summary>
    internal static string LowerFirst(string s) =>
        s.Length > 0 ? char.ToLower(s[0], Loc.Culture) + s[1..] : s;

    /// <summary>
    /// Derives from TimeoutException, so a handler for TimeoutException also catches it.
    /// </summary>
    private sealed class SimNotConfirmedException : TimeoutException
    {
        public SimNotConfirmedException() : base("сим не подтвердил соединение")
        {
        }
    }

    private sealed class HeldFlightNotContinuedException : InvalidOperationException
    {
        /// <summary>
        /// `noFrame` picks the message: true when the sim came back sending no frames, false when
        /// it came back with a different flight.
        /// </summary>
        public HeldFlightNotContinuedException(bool noFrame) : base(noFrame
            ? "сим вернулся без кадров — запись не продолжена"
            : "сим вернулся с другим полётом — запись не продолжена")
        {
        }
    }

    public sealed record AwaitPill(string Text, bool Primary);

    internal sealed partial record UndeliveredEntry(string SessionId, DateTime StartedAtUtc, string Message);
}

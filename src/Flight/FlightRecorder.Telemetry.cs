/*
 * Sends live telemetry and assembles the landing and completion payloads for the recorder. A timer
 * tick runs SendTelemetryTickAsync, which first advances recovery catch-up, may hold while a
 * server closure is pending, and then sends under a single-flight guard. The send builds a
 * TelemetryDto from a frame snapshot taken under _lock. One-shot identity fields are marked sent
 * only after the API accepts them, so a failed send offers them again on the next tick. Runway and
 * aircraft-category lookups run in the background and route their results as RecoveryInput values
 * through _inputRouter; the Handle* methods apply those results under _lock and ignore them once
 * capture has stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.Sim;
using Timer = System.Timers.Timer;

namespace ValdaTec.Flight;

public sealed partial class FlightRecorder : IDisposable
{
    /// <summary>
    /// Drains sampler points and detector events under one lock so both lists cover the same
    /// moment; RequeueTrack puts such lists back under the same lock.
    /// </summary>
    private (List<double[]>, List<TrackEventDto>) DrainTrack()
    {
        lock (_lock) return (_sampler.Drain(), _detector.Drain());
    }

    private void RequeueTrack(List<double[]> points, List<TrackEventDto> events)
    {
        lock (_lock)
        {
            _sampler.Requeue(points);
            _detector.Requeue(events);
        }
    }

    /// <summary>
    /// async void because it is a System.Timers.Timer Elapsed handler; the catch-all keeps
    /// exceptions from escaping an async void method, where they would surface on the thread pool
    /// instead of reaching CrashLog. When TelemetryTickForTest is set it replaces the real send.
    /// </summary>
    private async void OnTelemetryTick(object? sender, ElapsedEventArgs e)
    {
        try
        {
            if (TelemetryTickForTest is { } tick) await tick();
            else await SendTelemetryTickAsync();
        }
        catch (Exception ex) { CrashLog.Write("FlightRecorder.OnTelemetryTick", ex); }
    }

    /// <summary>
    /// Both event arguments are unused by the handler, so null is passed. The call returns at the
    /// handler's first await and is not awaited.
    /// </summary>
    internal void OnTelemetryTickForTest() => OnTelemetryTick(null, null!);

    internal async Task SendTelemetryTickAsync()
    {
        if (!_active || _sessionId is null) return;
        // Catch-up — первым, и отправка ждёт его ответа.
        if (RecoveryIdentityUnconfirmed)
        {
            // Catch-up runs before the send. It can retire the pump or deactivate the recorder, so
            // both are checked again before sending.
            await TickUnconfirmedRecoveryAsync();
            if (_retiredPump || !_active) return;
        }
        if (await HoldTelemetryForClosureAsync()) return;
        // Одна отправка за раз: событийный catch-up и фоновый таймер иначе катят одни кадры дважды.
        if (Interlocked.CompareExchange(ref _telemetryBusy, 1, 0) != 0) return;
        try { await SendTelemetryCoreAsync(); }
        finally { Volatile.Write(ref _telemetryBusy, 0); }
    }

    private async Task TickUnconfirmedRecoveryAsync()
    {
        // A failed input capture gives up recovery immediately, without another catch-up attempt.
        if (_recoveryFailed || _unconfirmedInputs?.Failed == true)
        {
            GiveUpRecovery("input_capture_failed", "input capture failed");
            return;
        }
        if (DateTime.UtcNow < _nextCatchupUtc) return;
        // This guard is separate from _telemetryBusy, so catch-up and sending are serialized
        // independently.
        if (Interlocked.CompareExchange(ref _catchupBusy, 1, 0) != 0) return;
        try
        {
            if (ReplaceRecorder is null) throw new InvalidOperationException("Recovery controller is unavailable");
            await CatchupUnconfirmedAsync(CancellationToken.None);
            _catchupFailures = 0;
        }
        catch (Exception ex)
        {
            // Only the first failure, the final one, and a session mismatch reach CrashLog. The
            // failures in between are counted silently.
            var n = ++_catchupFailures;
            var mismatch = ex is InvalidDataException && ex.Data.Contains(SessionMismatchMark);
            if (n == 1 || n >= MaxCatchupFailures || mismatch) CrashLog.Write("RecoveryCatchup", ex);
            if (n >= MaxCatchupFailures || mismatch)
            {
                GiveUpRecovery("catchup_failed", $"catch-up failed {n} times: {ex.Message}");
                return;
            }
            // Exponential backoff capped at 30 units. For example, n=1 waits 2 units, n=3 waits 8,
            // and n=5 gives 32, which is capped to 30.
            _nextCatchupUtc = DateTime.UtcNow + Math.Min(30, 1 << n) * CatchupBackoffUnit;
        }
        finally { Volatile.Write(ref _catchupBusy, 0); }
    }

    private async Task SendTelemetryCoreAsync()
    {
        if (!_active || _sessionId is null) return;
        string? violation = null;
        SimFrame? f;
        DateTime frameAt;
        TelemetryDto dto;
        SimWeightSnapshot? weight;
        lock (_lock)
        {
            weight = _weights.Peek();
            if (_captureStopped) return;
            f = _latest;
            frameAt = _lastFrameUtc;
            // Only the first violation not yet acknowledged goes out per tick. It joins
            // _sentViolations only after a successful send, so the next tick moves on to the
            // following one.
            foreach (var v in _rules.Violations)
                if (!_sentViolations.Contains(v)) { violation = v; break; }
        }
        if (f is null) return;
        // A missing frame, or a frame older than StaleFrameSec, sends nothing, so a silent sim
        // never produces repeated stale positions.
        if (DateTime.UtcNow - frameAt > TimeSpan.FromSeconds(StaleFrameSec)) return;
        // RecoveryStartedAt stays null while the recovery identity is unconfirmed. Fuel is left
        // out while paused, and also when this same frame's fuel was already attempted, so each
        // frame's fuel is offered at most once.
        dto = new TelemetryDto
        {
            RecoveryStartedAt = RecoveryIdentityUnconfirmed ? null : _startedUtc,
            FuelKg = !f.Paused && !ReferenceEquals(f, _attemptedFuelFrame)
                ? Math.Round(f.FuelKg, 1) : null,
            Lat = f.Lat, Lon = f.Lon,
            AltFt = Math.Round(f.AltitudeMslFt),     // с точной долей текст JSON портит в строку «3294.9999997615814»
            GsKt = Math.Round(f.GroundSpeedKt), VsFpm = Math.Round(f.VerticalSpeedFpm), Heading = Math.Round(f.HeadingDeg),
            Violation = violation,
        };
        AddAirData(dto, f);
        AddBaro(dto, f);
        dto.Pose = _livePose.Build(f);
        // These flags record which one-shot fields went into this dto, so only those are marked
        // sent after success.
        bool sendingTitle = false, sendingIcao = false, sendingSim = false;
        SimAircraftIdent? sendingIdent = null;
        if (!_titleSent && !string.IsNullOrWhiteSpace(f.AircraftTitle)) { dto.SimAircraftTitle = f.AircraftTitle; sendingTitle = true; }
        if (!_icaoSent && !string.IsNullOrWhiteSpace(f.AircraftIcaoType)) { dto.SimAircraftIcao = f.AircraftIcaoType; sendingIcao = true; }
        var ident = f.AircraftIdent;
        // The ident is resent whenever it differs from the last accepted one. Missing parts are
        // sent as empty strings.
        if (ident is { IsEmpty: false } && ident != _identSent)
        {
            dto.SimAircraftPath = ident.Path ?? "";
            dto.SimAircraftAtcType = ident.AtcType ?? "";
            dto.SimAircraftUiName = ident.UiName ?? "";
            dto.SimAircraftAuthor = ident.Author ?? "";
            dto.SimAircraftDescrip = ident.Descrip ?? "";
            sendingIdent = ident;
        }
        if (!_simSent && _connector?.SimKey is { } simKey) { dto.Simulator = simKey; sendingSim = true; }
        bool sendingSimVersion = false;
        // A build number of zero or less is treated as no reading.
        if (!_simVersionSent && f.SimVersionBuild is { } build && build > 0) { dto.SimVersion = build; sendingSimVersion = true; }
        bool sendingSimExpFm = false;
        if (!_simExpFmSent && f.ExperimentalFlightModel is { } expFm) { dto.SimExperimentalFm = expFm; sendingSimExpFm = true; }
        // The weight snapshot is only peeked here. It is acknowledged after a successful send, so
        // the same snapshot is offered again until the server accepts it.
        if (weight is not null)
        {
            dto.WeightStage = weight.Stage;
            dto.WeightTotalKg = Math.Round(weight.TotalKg);
            dto.WeightEmptyKg = weight.EmptyKg is { } emptyKg ? Math.Round(emptyKg) : null;
            dto.WeightFuelKg = Math.Round(weight.FuelKg);
            dto.WeightPayloadKg = weight.PayloadKg is { } payloadKg ? Math.Round(payloadKg) : null;
        }
        AddTouchdown(dto);
        try
        {
            using var deadline = new CancellationTokenSource(TelemetryTimeout);  // без него зависший коннект держал бы отправку вечно
            // This is set before the await, so a failed send still counts this frame's fuel as
            // attempted.
            if (dto.FuelKg is not null) _attemptedFuelFrame = f;
            await _api.SendTelemetryAsync(_sessionId, dto, deadline.Token);
            // One-shot flags change only after the API call returns. An exception skips all of
            // them and sends to NoteTelemetryFailureAsync instead.
            if (sendingTitle) _titleSent = true;
            if (sendingIcao) _icaoSent = true;
            if (sendingIdent is not null) _identSent = sendingIdent;
            if (sendingSim) _simSent = true;
            if (sendingSimVersion) _simVersionSent = true;
            if (sendingSimExpFm) _simExpFmSent = true;
            if (weight is not null) lock (_lock) _weights.Ack(weight);
            if (violation is not null) lock (_lock) { _sentViolations.Add(violation); }
            if (_link.Ok()) Log?.Invoke(Loc.T("rec.linkRestored"));
            NoteTelemetryAccepted();
        }
        catch (Exception ex) { await NoteTelemetryFailureAsync(ex); }
    }

    /// <summary>
    /// Sorts failures into three kinds: link loss, a client-side refusal, or any other error.
    /// </summary>
    private async Task NoteTelemetryFailureAsync(Exception ex)
    {
        // Cancellation, including the TelemetryTimeout deadline, and transient API errors count
        // against the link.
        if (ex is OperationCanceledException || ApiFailure.IsTransient(ex))
        {
            if (_link.Fail())
                Log?.Invoke(Loc.T("rec.linkLost", ("message", ex.Message)));
        }
        else if (ex is ApiException { StatusCode: >= 400 and < 500 } refusal)
        {
            // A 4xx answer proves the server was reached, so the link is marked up before the
            // refusal is handled.
            if (_link.Ok()) Log?.Invoke(Loc.T("rec.linkRestored"));
            await NoteTelemetryRefusalAsync(refusal);
        }
        else if (Interlocked.Exchange(ref _telemetryOddFailureLogged, 1) == 0)
            CrashLog.Write("Telemetry", ex);
    }

    /// <summary>Mach numbers from this on are no reading of an aircraft and are not sent.</summary>
    private const double MaxMach = 10.0;

    /// <summary>
    /// Air data is sent only while AirborneGate judges the frame airborne. IAS must be finite and
    /// non-negative, and Mach must lie strictly between 0 and MaxMach; for example, 0.78249 is sent
    /// as 0.782.
    /// </summary>
    internal static void AddAirData(TelemetryDto dto, SimFrame f)
    {
        if (!AirborneGate.LooksAirborne(f)) return;
        if (double.IsFinite(f.IasKt) && f.IasKt >= 0) dto.IasKt = Math.Round(f.IasKt);
        if (f.Mach is { } mach && double.IsFinite(mach) && mach > 0 && mach < MaxMach)
            dto.Mach = Math.Round(mach, 3);
    }

    /// <summary>
    /// Both values are required. If either is missing or non-finite, neither baro field is set.
    /// </summary>
    internal static void AddBaro(TelemetryDto dto, SimFrame f)
    {
        if (f.AltitudeIndicatedFt is not { } altitude || !double.IsFinite(altitude)) return;
        if (f.AltimeterSettingInHg is not { } altimeter || !double.IsFinite(altimeter)) return;
        dto.BaroAltFt = Math.Round(altitude);
        dto.AltimeterInHg = Math.Round(altimeter, 3);
    }

    /// <summary>
    /// Adds touchdown fields only when a landing rate exists and it shows something worse than what
    /// was already sent: a larger absolute fpm, a higher G, or a higher load factor. Returns
    /// whether the fields were added.
    /// </summary>
    private bool AddTouchdown(TelemetryDto dto)
    {
        if (LandingFpm is not { } fpm ||
            (Math.Abs(fpm) <= Math.Abs(_touchdownSentFpm)
             && (LandingG ?? 0) <= _touchdownSentG && (LandingLoadFactor ?? 0) <= _touchdownSentN))
            return false;
        dto.TouchdownFpm = fpm;
        dto.TouchdownGforce = LandingG;
        dto.TouchdownLoadFactor = LandingLoadFactor;
        // A zero sent fpm means nothing has been sent yet, so the log line appears on the first
        // touchdown send only.
        if (_touchdownSentFpm == 0)
            Log?.Invoke(LandingLoadFactor is { } lg
                ? Loc.T("rec.touchdown", ("fpm", fpm), ("g", lg.ToString("0.00", Loc.Numbers)))
                : Loc.T("rec.touchdownNoLoad", ("fpm", fpm)));
        // The fpm holds the last value sent, while G and load factor keep the largest sent. For
        // example, after sending -180 fpm and 1.3 g, a later -150 fpm with 1.4 g passes the check
        // because the G grew, and the stored fpm becomes -150.
        _touchdownSentFpm = fpm;
        _touchdownSentG = Math.Max(_touchdownSentG, LandingG ?? 0);
        _touchdownSentN = Math.Max(_touchdownSentN, LandingLoadFactor ?? 0);
        return true;
    }

    /// <summary>
    /// Settles the landing and queues the settle input even when a server closure is pending. After
    /// that, it sends a touchdown-only dto if AddTouchdown finds something new, with no timeout on
    /// the call.
    /// </summary>
    public async Task FlushLandingAsync()
    {
        var sessionId = _sessionId;
        if (sessionId is null) return;
        lock (_lock)
        {
            QueueRecoveryInput(new { settle = true, spoilers = _latest?.SpoilersArmed }, afterStop: true);
            _landing.Settle();
        }
        if (_serverClosure is not null) return;
        var dto = new TelemetryDto
        {
            RecoveryStartedAt = RecoveryIdentityUnconfirmed ? null : _startedUtc,
        };
        if (!AddTouchdown(dto)) return;
        try
        {
            await _api.SendTelemetryAsync(sessionId, dto, CancellationToken.None);
            if (_link.Ok()) Log?.Invoke(Loc.T("rec.linkRestored"));
            NoteTelemetryAccepted();
        }
        catch (Exception ex) { await NoteTelemetryFailureAsync(ex); }
    }

    /// <summary>
    /// Copies landing and rule state under lock. Violations are finalized and included only after
    /// capture has stopped; until then they stay null. Empty touchdown and burst lists are sent as
    /// null.
    /// </summary>
    public PreviewRequestDto PreviewRequest()
    {
        List<TouchdownDto> p;
        List<double[]> b;
        double? n;
        List<string> notApplicable;
        List<string>? given = null;
        lock (_lock)
        {
            p = new(_landing.Touchdowns);
            b = new(_landing.Burst);
            n = _landing.WorstFinal?.N;
            if (_captureStopped)
            {
                _rules.FinalizeVerdicts();
                given = _rules.Violations.ToList();
            }
            notApplicable = _rules.NotApplicable.ToList();
        }
        return new PreviewRequestDto
        {
            LandingLoadFactor = n,
            Simulator = _connector?.SimKey,
            NotApplicable = notApplicable,
            Violations = given,
            Touchdowns = p.Count > 0 ? p : null,
            Burst = b.Count > 0 ? b : null,
        };
    }

    /// <summary>
    /// Invariant culture keeps numbers in the trace text in one format whatever the user's locale.
    /// </summary>
    public void TracePreview(PreviewDto p, PreviewRequestDto body) =>
        _trace.Add(Elapsed, "preview",
            string.Create(CultureInfo.InvariantCulture,
                $"превью: score={p.ScoreTotal} grade={p.Grade} fpm={p.LandingRateFpm} td={body.Touchdowns?.Count ?? 0} burst={body.Burst?.Count ?? 0}"));

    /// <summary>
    /// Asks the sim for runways at most once per recorder, because _runwaysAsked is never cleared
    /// here. Fields are copied to locals before the background task reads them.
    /// </summary>
    private void AskSimRunways()
    {
        var icao = _runwaysIcao;
        var conn = _connector;
        if (icao == null || conn == null) return;
        if (Interlocked.CompareExchange(ref _runwaysAsked, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var runways = await conn.RequestRunwaysAsync(icao, cts.Token).ConfigureAwait(false);
                // Success and failure are both routed as Runways inputs; the failure carries the
                // exception message in place of data.
                _inputRouter.Route(new RecoveryInput(RecoveryInputKind.Runways, new RecoveryRunwaysInput(runways, icao, null), default, 0, 0, null, null));
            }
            catch (Exception ex)
            {
                _inputRouter.Route(new RecoveryInput(RecoveryInputKind.Runways, new RecoveryRunwaysInput(null, icao, ex.Message), default, 0, 0, null, null));
            }
        });
    }

    /// <summary>
    /// An error only traces. Received runways are queued as a recovery input and kept for
    /// CompleteDto. Null runways without an error are traced as a fall back to the reference data.
    /// </summary>
    private void HandleRunways(RecoveryRunwaysInput input)
    {
        lock (_lock)
        {
            if (_captureStopped) return;
            var runways = input.Data; var icao = input.Icao; var error = input.Error;
            if (error is not null)
            {
                _trace.Add(Elapsed, "sim", $"полосы {icao} у сима не получены: {error}");
                return;
            }
            if (runways is not null)
            {
                QueueRecoveryInput(new { Runways = runways }, afterStop: false);
                _simRunways = runways;
            }
            _trace.Add(Elapsed, "sim", runways is not null
                ? $"полосы {icao} от сима ({runways.Source}): {string.Join(", ", runways.Runways.Select(w => $"{w.Ends[0].Ident}/{w.Ends[1].Ident}"))}"
                : $"полосы {icao} у сима не получены — ось разбора по справочнику");
        }
    }

    /// <summary>
    /// Finalizes not-applicable rules before copying the lists. It then takes landing, rollout and
    /// crash state in a second lock section.
    /// </summary>
    internal CompleteDto BuildCompleteDto()
    {
        List<string> violations, notApplicable;
        string? profileId;
        lock (_lock)
        {
            _rules.FinalizeNotApplicable();
            _rules.TracePeaks();
            violations = _rules.Violations.ToList();
            notApplicable = _rules.NotApplicable.ToList();
            profileId = _rules.ProfileId;
        }
        var simDebug = _connector?.SessionDiagnostics;
        if (!string.IsNullOrEmpty(simDebug)) _trace.Add(Elapsed, "sim", "источник телеметрии: " + simDebug);
        List<TouchdownDto> touchdowns;
        FlareDto? flare;
        bool crashed;
        List<double[]> burst;
        RolloutDto? rollout;
        lock (_lock)
        {
            touchdowns = _landing.Complete();
            flare = _landing.Flare;
            crashed = _crashed;
            burst = new List<double[]>(_landing.Burst);
            rollout = _rollout.Snapshot();
            _trace.Add(Elapsed, "rollout", _rollout.Describe());
        }
        // Without accepted touchdowns, and with fallback disallowed, the rules' landing rate came
        // from a rejected contact. It is traced for diagnosis rather than reported.
        if (touchdowns.Count == 0 && !FallbackAllowed && _rules.LandingRateFpm is { } rejected)
            _trace.Add(Elapsed, "touchdown", $"вертикальную посадки не шлю: принятых касаний нет, отвергнуто {_landing.RejectedContacts}. " +
                                           $"Фолбэк по основному кадру дал бы {rejected} fpm — это отвергнутый контакт, а не посадка");
        return new CompleteDto
        {
            FlightTimeMin = FlownMinutes, LandingRateFpm = LandingFpm, LandingGforce = LandingG, LandingLoadFactor = LandingLoadFactor,
            Simulator = _connector?.SimKey,
            AircraftProfile = profileId,
            Violations = violations, NotApplicable = notApplicable, Touchdowns = touchdowns.Count > 0 ? touchdowns : null,
            Flare = flare,
            Crashed = crashed ? true : null,
            GoArounds = _phase.GoArounds > 0 ? _phase.GoArounds : null,
            Trace = _trace.Count > 0 ? _trace.Snapshot() : null,
            Burst = burst.Count > 0 ? burst : null,
            SimRunways = _simRunways,
            Rollout = rollout,
        };
    }

    /// <summary>
    /// Asks once, and only after the frame carries a non-blank ICAO type or title. The flag is set
    /// before the request starts, so a failed lookup is not retried from here.
    /// </summary>
    private void EnsureAircraftCategory(SimFrame f, double t)
    {
        if (_categoryAsked) return;
        var icao = f.AircraftIcaoType; var title = f.AircraftTitle;
        if (string.IsNullOrWhiteSpace(icao) && string.IsNullOrWhiteSpace(title)) return;
        _categoryAsked = true;
        _ = ResolveAircraftCategoryAsync(icao, title, t);
    }

    /// <summary>
    /// The request time t travels with the result, so trace entries are stamped with when the
    /// lookup was asked for. The catch routes only the exception type name.
    /// </summary>
    private async Task ResolveAircraftCategoryAsync(string? icao, string? title, double t)
    {
        try
        {
            var c = await _api.GetAircraftCategoryAsync(icao, title, _bookedTypeCode);
            _inputRouter.Route(new RecoveryInput(RecoveryInputKind.Category, new RecoveryCategoryInput(c, title, t), default, 0, 0, null, null));
        }
        catch (Exception ex) { _inputRouter.Route(new RecoveryInput(RecoveryInputKind.CategoryFailure, new RecoveryCategoryFailure(ex.GetType().Name, t), default, 0, 0, null, null)); }
    }

    /// <summary>
    /// The category input is queued as a recovery input. Mismatch, wake and overspeed are applied
    /// before the category check, so they take effect even when the category is unknown. An unknown
    /// category leaves _rules.Category unchanged.
    /// </summary>
    private void HandleCategory(RecoveryCategoryInput input)
    {
        var c = input.Data; var title = input.Title; var t = input.RequestedAt;
        lock (_lock)
        {
            if (_captureStopped) return;
            QueueRecoveryInput(new { Category = c?.Category, Wtc = c?.Wtc, Title = title, OverspeedIasKt = c?.OverspeedIasKt }, afterStop: false);
            ReportAircraftMismatch(c?.Mismatch, t);
            ApplyWakeCategory(c?.Wtc, t);
            ApplyOverspeedLimit(title, c?.OverspeedIasKt, t);
            var category = AircraftCategories.ById(c?.Category);
            if (ReferenceEquals(category, AircraftCategories.Unknown))
            {
                _trace.Add(t, "profile", "тип борта опознать не удалось — судим общим коридором");
                return;
            }
            _rules.Category = category;
            _trace.Add(t, "profile", $"коридор оценки по типу борта: {category.Id} (источник: {c?.Source})");
        }
    }

    private void HandleCategoryFailure(RecoveryCategoryFailure input)
    {
        var errorType = input.ErrorType; var t = input.RequestedAt;
        lock (_lock)
        {
            if (_captureStopped) return;
            _trace.Add(t, "profile", $"тип борта уточнить не удалось ({errorType}) — судим общим коридором");
        }
    }

    /// <summary>
    /// The code is trimmed and upper-cased, so " h" counts as heavy. Null or any other code sets
    /// HeavyWake to false.
    /// </summary>
    private void ApplyWakeCategory(string? wtc, double t)
    {
        var wakeCode = wtc?.Trim().ToUpperInvariant();
        bool heavy = wakeCode is "H" or "J";
        _rules.HeavyWake = heavy;
        if (heavy) _trace.Add(t, "profile", $"категория следа {wakeCode} — тяжёлый борт, свой потолок скорости ниже 10 000 фт");
    }

    /// <summary>
    /// Traces only when SetOverspeedLimit returns true and a limit value exists.
    /// </summary>
    private void ApplyOverspeedLimit(string? title, double? iasKt, double t)
    {
        if (_rules.SetOverspeedLimit(title, iasKt) && iasKt is { } limit)
            _trace.Add(t, "profile", $"предел скорости модели {DiagTrace.Num(limit, "F2")} уз по таблице сервера — превышение судим по приборной, сигнал сима не слушаем");
    }

    /// <summary>
    /// Needs both the detected and the expected type. The user-facing log line is skipped while
    /// inputs are being replayed, but the trace entry is always written.
    /// </summary>
    private void ReportAircraftMismatch(AircraftMismatchDto? m, double t)
    {
        if (m is null || string.IsNullOrEmpty(m.Detected) || string.IsNullOrEmpty(m.Expected)) return;
        if (!_replayingInputs)
        {
            var line = AircraftMismatchText.Line(m, Loc.Language, Loc.T);
            if (line is not null) Log?.Invoke(line);
        }
        // A null seat or cargo value is shown as having no ceiling.
        var cabin = m.Cabin is { } b
            ? $"; салон по факту {b.Code}: кресел {b.Seats?.ToString() ?? "без потолка"}, груз {b.CargoKg?.ToString() ?? "без потолка"}"
            : "";
        _trace.Add(t, "profile", $"тип борта: в брони {m.ExpectedCode} ({m.Expected}), в симе {m.Detected}"
            + (m.Confident ? " — по коду типа от автора борта" : " — по названию борта, без уверенности")
            + cabin);
    }
}

/*
 * Drives the monitoring and SOP-checks panels of the main view model. RefreshSop takes the SOP
 * policy from the recorder's snapshot or the selected booking. It takes the assessment from a
 * stored final result, the automation preview or the live recorder, and builds each policy rule
 * into a row through SopRowModel. SetSopFinal stores a finished flight's assessment and refreshes.
 * A new snapshot drops that stored result again. Separately, ApplyDemoSections fills every section
 * with fixed sample data, and the traffic helpers load persisted settings, apply X-Plane labels
 * off the UI thread and forward panel choices to the traffic engine.
 */
using CommunityToolkit.Mvvm.Input;
using ValdaTec.Api;
using ValdaTec.Flight;
using ValdaTec.Localization;
using ValdaTec.Sim;
using ValdaTec.Sim.Traffic;

namespace ValdaTec.ViewModels;

public partial class MainViewModel
{
    /// <summary>Fills the main sections with sample bookings, stats and a live frame.</summary>
    public void ApplyDemoSections()
    {
        // Clearing first keeps a repeated call from doubling the sample rows.
        Bookings.Clear();
        foreach (var booking in DemoFrameBookings()) Bookings.Add(booking);
        // Grades are derived below from each score: 97 gives "A", 83 gives "B", 77 gives "C".
        int[] scores = [51, 69, 89, 80, 34, 74, 86, 66, 97, 77, LowScore, 83, 71, 91, 46, 80, 86, 69, 94, 80];
        // Base time for the sample scores; each index adds two days, so the twentieth score (index
        // 19) lands 38 days after this point.
        var at = DateTime.UtcNow.AddDays(-40);
        ShowStats(new TrackerMeDto
        {
            PilotName = PilotName,
            Rank = new RankDto { Key = "CAPTAIN", Title = Loc.Language == "ru" ? "КВС" : "Captain", MinXp = 1750 },
            NextRank = new NextRankDto { Title = Loc.Language == "ru" ? "Старший КВС" : "Senior Captain", MinXp = 4300, MinFlights = 40, MinHours = 90 },
            RankProgress = 0.54,
            TotalXp = 3140,
            TotalHours = 62.4,
            TotalFlights = 41,
            TotalLandings = 43,
            AvgScore = 86,
            AvgLandingFpm = 182,
            BestLandingFpm = 64,
            Flights30d = 9,
            Airline = new AirlineBriefDto { Name = "Bluecrest Air" },
            MemberSince = new DateTime(2026, 7, 12, 12, 0, 0, DateTimeKind.Utc),
            RecentScores = scores.Select((s, i) => new RecentScoreDto
            {
                Id = $"demo-{i}",
                At = at.AddDays(i * 2),
                Score = s,
                Grade = s >= 90 ? "A" : s >= 80 ? "B" : "C"
            }).ToList()
        });
        MonSimName = "MSFS 2024";
        // The count is passed as ready-made text, so the grouping space in it is shown as written.
        FrameCountText = Loc.T("monitor.frames", ("count", "1 284"));
        IsMonitoring = true;
        PhaseText = Loc.Language == "ru" ? "Набор высоты" : "Climb";
        ViolationsText = Loc.T("violations.count", ("count", 0));
        // An em dash stands for "no landing yet" in this sample frame.
        LandingText = "—";
        MonDebugPath = "%LOCALAPPDATA%\\ValdaTec\\debug\\flight-20261014-221402-mon.jsonl";
        ShowFrame(new SimFrame
        {
            Lat = 55.973,
            Lon = 37.412,
            AltitudeIndicatedFt = 4820,
            AltitudeMslFt = 4820,
            AltitudeAglFt = 4180,
            IasKt = 212,
            GroundSpeedKt = 228,
            VerticalSpeedFpm = 1850,
            FuelKg = 6430,
            PitchDeg = 8.4,
            BankDeg = -2.1,
            GearDown = false,
            FlapsPercent = 0,
            OnGround = false
        });
    }

    /// <summary>
    /// An iterator, so every enumeration builds fresh booking objects and computes the ferry
    /// arrival time anew.
    /// </summary>
    private static IEnumerable<BookingDto> DemoFrameBookings()
    {
        yield return new BookingDto
        {
            Id = "demo-f1", FlightNumber = "SU 1492", DepartureIcao = "UUEE", ArrivalIcao = "ULLI", Category = "PAX",
            PaxBooked = 168, CargoBookedKg = 1240, LoadFactorPct = 92, DistanceKm = 637, EtaMinutes = 75,
            AtcCallsign = "SMA1492", AircraftRegistration = "RA-73410", AircraftTypeCode = "A20N",
            AircraftTypeName = "A320neo", AircraftCurrentIcao = "UUEE"
        };
        yield return new BookingDto
        {
            Id = "demo-f2", FlightNumber = "SU 2307", DepartureIcao = "UUEE", ArrivalIcao = "URSS", Category = "CHARTER",
            PaxBooked = 174, CargoBookedKg = 860, LoadFactorPct = 95, DistanceKm = 1360, EtaMinutes = 125,
            AtcCallsign = "SMA2307", BadWeather = true, AircraftRegistration = "RA-73418", AircraftTypeCode = "A20N",
            AircraftTypeName = "A320neo", AircraftCurrentIcao = "UUEE"
        };
        // This booking is not flyable, so SopBooking skips it when choosing a fallback booking.
        yield return new BookingDto
        {
            Id = "demo-f3", FlightNumber = "SU 1495", DepartureIcao = "ULLI", ArrivalIcao = "UUEE", Category = "PAX",
            PaxBooked = 151, CargoBookedKg = 1020, LoadFactorPct = 83, DistanceKm = 637, EtaMinutes = 70,
            AtcCallsign = "SMA1495", Flyable = false, AircraftRegistration = "RA-73410", AircraftTypeCode = "A20N",
            AircraftTypeName = "A320neo", AircraftCurrentIcao = "UUEE",
            Ferry = new FerryDto { FromIcao = "UUEE", ToIcao = "ULLI", ArriveAt = DateTimeOffset.Now.AddMinutes(85) }
        };
    }

    /// <summary>Hides the finished-session notice without opening the report — the pilot
    /// may still open the report from the session list later.</summary>
    [RelayCommand]
    private async Task DismissSessionClosed()
    {
        // With no automation there is no closure to dismiss.
        if (_auto == null) return;
        await _auto.DismissClosedAsync();
        // Recomputed after the dismissal so HasSessionClosed and the text follow the updated
        // closure.
        RefreshSessionClosed();
    }

    private void RefreshSessionClosed()
    {
        // The notice shows only while automation is Armed or Connected; any other state, or no
        // automation, hides it even if a closure exists.
        var show = _auto?.State is AutoState.Armed or AutoState.Connected;
        var closure = show ? _auto!.Closure : null;
        HasSessionClosed = closure != null;
        SessionClosedText = closure == null ? "" : FlightRecorder.ClosureText(closure.Kind);
    }

    private void SetSopFinal(PirepResultDto result)
    {
        // An assessment with status "disabled" counts as no final result, so the panel stays in
        // live mode.
        _sopFinal = result.SopAssessment is { Status: not "disabled" } final ? final : null;
        RefreshSop();
    }

    /// <summary>
    /// The automation's active booking wins; otherwise the first flyable booking; null if there is
    /// neither.
    /// </summary>
    private BookingDto? SopBooking => _auto?.Active ?? Bookings.FirstOrDefault(b => b.Flyable);

    /// <summary>
    /// Only a schema-1 policy that is enabled and has at least one rule makes the section visible;
    /// a null policy hides it.
    /// </summary>
    internal static bool SopShown(SopPolicyDto? policy) =>
        policy is { SchemaVersion: 1, Enabled: true, Rules.Count: > 0 };

    private void RefreshSop()
    {
        var recorder = _auto?.Recorder;
        var booking = SopBooking;
        var snapshot = recorder?.SopSnapshot;
        if (snapshot != null)
        {
            // A snapshot with a different capture time or airline belongs to another session, so a
            // final result kept from the previous one is discarded.
            if (_shownSopSnapshot?.CapturedAt != snapshot.CapturedAt || _shownSopSnapshot?.AirlineId != snapshot.AirlineId)
                _sopFinal = null;
            _shownSopSnapshot = snapshot;
            // The company is captured with the snapshot so the title does not change if the
            // booking list changes later.
            _shownSopCompany = booking?.AirlineName;
        }
        else if (_sopFinal != null) snapshot = _shownSopSnapshot;

        // The recorded snapshot's policy takes precedence over the booking's current policy.
        var policy = snapshot?.Policy ?? booking?.SopPolicy?.Policy;
        var visible = SopShown(policy);
        Checks.HasSop = visible;
        // Rows are emptied when hidden so stale rows do not reappear with the section.
        if (!visible) { Checks.SetSopRows([]); return; }
        var company = _sopFinal != null || snapshot != null ? _shownSopCompany ?? booking?.AirlineName : booking?.AirlineName;
        Checks.SopTitle = string.IsNullOrWhiteSpace(company) ? Loc.T("sop.titleNoCompany") : Loc.T("sop.title", ("company", company));
        // Assessment precedence: stored final result, then the automation preview, then the
        // recorder's running assessment.
        var assessment = _sopFinal ?? _auto?.Preview?.SopAssessment ?? recorder?.SopAssessment;
        var final = _sopFinal != null;
        // Counts failed rules; with no assessment the count is 0.
        var deviations = assessment?.Rules.Count(r => r.Status == "fail") ?? 0;
        // Live header: "before" with no recorder, a deviation count if any rule failed, otherwise
        // "clean". Final header includes the score when there is one.
        Checks.SopText = !final
            ? recorder == null ? Loc.T("sop.header.before") : deviations > 0 ? Loc.T("sop.header.deviations", ("count", deviations)) : Loc.T("sop.header.clean")
            : assessment!.Score is double score
                ? Loc.T("sop.header.final", ("score", score.ToString("0", Loc.Culture)), ("count", deviations))
                : Loc.T("sop.header.finalNoScore", ("count", deviations));
        var frame = recorder?.Latest ?? _auto?.Latest;
        // No live values for a final view, a missing frame, or a paused or slewing frame; null
        // values leave rows without a live reading.
        var values = final || frame is null || frame.Paused || frame.Slew ? null : SopSampler.Sample(frame, recorder?.Rules.ArrivalElevationFt);
        // A null phase (final view or no recorder) makes every rule count as in phase.
        var phaseNow = final || recorder == null ? null : recorder.CurrentPhase.ToString();
        Checks.SetSopRows((policy?.Rules ?? []).Select(rule =>
        {
            // Results are matched by rule id; a rule without a result gets null and is treated as
            // "unknown".
            var result = (assessment?.Rules ?? []).FirstOrDefault(r => r.Id == rule.Id);
            return SopRowModel(rule, result, phaseNow == null || rule.Phases.Contains(phaseNow), values, final);
        }).ToArray());
    }

    internal static CheckRowModel SopRowModel(SopRuleDto rule, SopRuleAssessmentDto? result, bool inPhase, double?[]? values, bool final)
    {
        // Negative numbers get a true minus sign and one optional decimal, so -2.14 becomes
        // "−2.1".
        static string Number(double v) => v < 0 ? "−" + (-v).ToString("0.#", Localization.Loc.Culture) : v.ToString("0.#", Localization.Loc.Culture);
        // Feet get culture grouping, e.g. 4180 reads "4,180" under an English culture.
        static string Ft(double v) => v.ToString("#,0", Localization.Loc.Culture);
        var unit = rule.Kind switch
        {
            "pitch" or "bank" => "°",
            "taxiSpeed" or "approachSpeed" => Loc.T("sop.kt"),
            "approachSinkRate" => Loc.T("sop.fpm"),
            "flapsPercent" => "%",
            _ => ""
        };
        // Degrees and percentages hug their value; words take a space.
        string WithUnit(double v) => unit is "°" or "%" ? Number(v) + unit : unit.Length > 0 ? Number(v) + " " + unit : Number(v);
        // What "passed" means — always beside the status, so a pass without a limit is
        // still legible afterwards and nobody has to reopen the settings to judge one.
        var required = rule.Expected is { } expected ? SopBooleanLabel(rule.Kind, expected)
            : rule.Min is { } lo && rule.Max is { } hi ? Loc.T("sop.req.range", ("min", WithUnit(lo)), ("max", WithUnit(hi)))
            : rule.Max is { } cap ? Loc.T("sop.req.max", ("value", WithUnit(cap)))
            : rule.Min is { } floor ? Loc.T("sop.req.min", ("value", WithUnit(floor)))
            : "";
        // Altitude bounds are feet above a named reference, never a plain height.
        var height = rule.MinHeightFt is { } loAlt && rule.MaxHeightFt is { } hiAlt ? Loc.T("sop.height.between", ("min", Ft(loAlt)), ("max", Ft(hiAlt)))
            : rule.MaxHeightFt is { } capAlt ? Loc.T("sop.height.below", ("ft", Ft(capAlt)))
            : rule.MinHeightFt is { } floorAlt ? Loc.T("sop.height.above", ("ft", Ft(floorAlt)))
            : "";
        // The reference suffix is added only when some height bound exists and the reference is
        // "afe" or "baro".
        if (height.Length > 0 && rule.HeightReference is "afe" or "baro") height += " " + Loc.T("sop.height.ref." + rule.HeightReference);
        // Empty parts are dropped, so a rule without limits or heights reads as just its kind
        // label.
        var detail = string.Join(" ", new[] { Loc.T("sop.kind." + rule.Kind), required, height }.Where(p => p.Length > 0));

        var status = result?.Status ?? "unknown";
        // Arms are tried in order. A fail always wins; any other in-phase rule shows "judged" even
        // if it has passed; "unknown" becomes "not checked" only after the final result or for a
        // missing channel or incomplete coverage. "notApplicable" shows as such only after the
        // final result or when outside aircraft scope; everything else is "upcoming".
        var (kind, label, tone) = status switch
        {
            "fail" => (CheckIconKind.Deviation, Loc.T("checks.status.deviation"), Tone.Warning),
            _ when inPhase => (CheckIconKind.Judged, Loc.T("checks.status.judged"), Tone.Accent),
            "pass" => (CheckIconKind.Passed, Loc.T("checks.status.passed"), Tone.Success),
            "unknown" when final || result?.Reason is "missingChannel" or "incompleteCoverage" => (CheckIconKind.NotApplicable, Loc.T("sop.status.notChecked"), Tone.Tertiary),
            "notApplicable" when final || result!.Reason == "outsideAircraftScope" => (CheckIconKind.NotApplicable, Loc.T("checks.status.na"), Tone.Tertiary),
            _ => (CheckIconKind.Upcoming, Loc.T("checks.status.upcoming"), Tone.Secondary)
        };

        // Phase names that parse as Phase get their localized title; any other name is shown as
        // written.
        var metaLines = new List<string> { string.Join(", ", rule.Phases.Select(p => Enum.TryParse<Phase>(p, out var ph) ? PhaseNames.Title(ph).Cap() : p)) };
        if (rule.AircraftTypes.Count > 0) metaLines.Add(string.Join(", ", rule.AircraftTypes));
        // A failed rule shows how long it deviated in place of the hold time; otherwise the hold
        // time appears if set.
        if (status == "fail" && result!.ViolatingSeconds > 0) metaLines.Add(Loc.T("sop.deviationFor", ("seconds", Number(result.ViolatingSeconds))));
        else if (rule.HoldSec > 0) metaLines.Add(Loc.T("sop.hold", ("seconds", Number(rule.HoldSec))));
        metaLines.Add(Loc.T(rule.Mode == "score" ? "sop.scored" : "sop.observe"));
        // The reason explains a not-applicable row; any reason without a mapping falls back to the
        // "missing" wording.
        if (kind == CheckIconKind.NotApplicable && result != null)
            metaLines.Add(Loc.T("sop.reason." + result.Reason switch
            {
                "outsideAircraftScope" => "aircraft",
                "interruptedApproach" => "goAround",
                "incompleteCoverage" => "incomplete",
                "phaseNotObserved" => "noPhase",
                _ => "missing"
            }));

        string? live = null, liveUnit = null, liveLimit = null;
        // A live reading needs the rule in phase, a live view, sampled values and a number from
        // the evaluator for this rule kind.
        if (inPhase && !final && values is not null && SopLiveEvaluator.ReadValue(rule.Kind, values) is double v)
        {
            if (rule.Expected is { } want)
            {
                // Boolean rules treat a value of exactly 1 as true and anything else as false.
                live = SopBooleanLabel(rule.Kind, v == 1);
                // Empty rather than null: a boolean row must still clear its old limit when a
                // config switch updates it in place — null means "leave unchanged".
                liveUnit = "";
                liveLimit = Loc.T("sop.limit.state", ("value", SopBooleanLabel(rule.Kind, want)));
            }
            else
            {
                live = Number(v);
                liveUnit = unit;
                // A range reuses the requirement wording, single bounds use the shorter limit
                // keys, and no bounds leave the limit null.
                liveLimit = rule.Min is { } lo2 && rule.Max is { } hi2 ? Loc.T("sop.req.range", ("min", WithUnit(lo2)), ("max", WithUnit(hi2)))
                    : rule.Max is { } max2 ? Loc.T("sop.limit.max", ("value", WithUnit(max2)))
                    : rule.Min is { } min2 ? Loc.T("sop.limit.min", ("value", WithUnit(min2)))
                    : null;
            }
        }

        // Passed rows are muted and not-applicable rows dimmed further; every other kind keeps
        // normal text.
        var rowTone = kind switch
        {
            CheckIconKind.Passed => Tone.Secondary,
            CheckIconKind.NotApplicable => Tone.Tertiary,
            _ => Tone.Text
        };
        // Deviations show their live value in the warning tone, and their limit in the error tone
        // below.
        var valueTone = kind == CheckIconKind.Deviation ? Tone.Warning : Tone.Accent;
        return new CheckRowModel("sop:" + rule.Id, kind, detail, rowTone,
            string.Join(" · ", metaLines.Where(p => p.Length > 0)),
            valueTone, live, liveUnit, kind == CheckIconKind.Deviation ? Tone.Error : Tone.Tertiary, liveLimit,
            null, label, tone, kind, null, ExtraKind.None);
    }

    /// <summary>
    /// Gear and spoilers have their own state words; any other boolean kind reads as on or off.
    /// </summary>
    internal static string SopBooleanLabel(string kind, bool value) => Loc.T(kind switch
    {
        "gearDown" => value ? "sop.gear.extended" : "sop.gear.retracted",
        "spoilersArmed" => value ? "sop.spoilers.armed" : "sop.spoilers.disarmed",
        _ => value ? "sop.on" : "sop.off"
    });

    /// <summary>
    /// A missing score prints as an em dash; failed and unknown rules are counted separately.
    /// </summary>
    internal static string FormatSopAssessment(SopAssessmentDto assessment, bool preliminary) => Loc.T(
        "sop.final",
        ("score", assessment.Score?.ToString("0", Loc.Culture) ?? "—"),
        ("failed", assessment.Rules.Count(r => r.Status == "fail")),
        ("unknown", assessment.Rules.Count(r => r.Status == "unknown")));

    /// <summary>Loads persisted monitoring choices. Nothing here touches the sim.</summary>
    private void InitSimTraffic()
    {
        // Saves only when applying defaults reports a change.
        if (_config.ApplySimTrafficDefaults()) _config.Save();
        _optSimTraffic = _config.SimTraffic;
        // Stored radius and maximum are turned into indices into TrafficSettings' option lists;
        // PushTrafficOptions maps them back with RadiusAt and MaxAt.
        _simTrafficRadiusIndex = TrafficSettings.RadiusIndexOf(_config.SimTrafficRadiusNm);
        _simTrafficMaxIndex = TrafficSettings.MaxIndexOf(_config.SimTrafficMax);
        _optXPlaneLabels = _config.SimTrafficXPlaneLabels;
        _optAirportLayouts = _config.ShareAirportLayouts;
        // Called with false: at start-up the plugin goes in only where the pilot chose traffic
        // before or X-Plane has CSL models.
        EnsureXPlaneTrafficPlugin(false, default);
        InitTrafficModels();
    }

    /// <summary>Applies the label preference, off the UI thread.</summary>
    private void ApplyXPlaneLabels(bool announce = false)
    {
        // Does nothing while sim writes are not allowed.
        if (!SimWritesAllowed) return;
        // Both settings are read before the task starts, so the background work uses the values
        // current at call time.
        var on = _config.SimTrafficXPlaneLabels;
        var manual = _config.XPlaneRootPath;
        _ = Task.Run(() =>
        {
            try
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var any = false;
                // Every X-Plane root found from local app data and the manual path is updated.
                foreach (var root in XPlaneTrafficPlugin.Roots(local, manual))
                {
                    // Only an install or update counts; if no root changed, the pilot is told
                    // labels apply later.
                    if (XPlaneTrafficPlugin.SetLabels(root, on) is XPlaneTrafficPlugin.Outcome.Installed or XPlaneTrafficPlugin.Outcome.Updated)
                        any = true;
                }
                if (announce)
                    LogLine(Loc.T(!any ? "traffic.xpLabelsLater" : on ? "traffic.xpLabelsOn" : "traffic.xpLabelsOff"));
            }
            catch (Exception ex) { CrashLog.Write("Traffic X-Plane labels", ex); }
        });
    }

    /// <summary>Pilot panel changed — just tell the engine; it applies on its own thread.</summary>
    private void PushTrafficOptions() =>
        _traffic?.SetOptions(OptSimTraffic, TrafficSettings.RadiusAt(SimTrafficRadiusIndex), TrafficSettings.MaxAt(SimTrafficMaxIndex));
}

/*
 * Builds the display text for each flight check from a CheckSnapshot, which holds the current
 * frame, the limits and the cockpit state. Of turns a check key into a CheckReading. That reading
 * holds the observed value and its unit, an optional limit value and unit, a limit phrase and an
 * observation sentence, and for some keys a context label, value and unit plus a final label.
 * RuleParts yields the notes attached to a key's rule. AtVerdict gives the wording at settlement
 * and falls back to Of's observation sentence. All text goes through Loc.T with named variables,
 * and numbers use Loc.Numbers. The class holds no state of its own.
 */
using ValdaTec.Flight;
using ValdaTec.Localization;
using ValdaTec.Sim;

namespace ValdaTec.ViewModels;

/// <summary>チェック項目ごとの観測値・定格・注記・決着語を組む共有ヘルパ。
/// 値はすべて CheckSnapshot（フレーム・定格・コクピット状態）から引く。</summary>
public static class CheckReadings
{
    // 数値の書式は Loc.Numbers に従い、単位・定格の文言は辞書 checks.unit.*／checks.limit.* から引く。
    static string T(string key, params (string Name, object? Value)[] vars) => Loc.T(key, vars);

    /// <summary>
    /// Rounds first, then formats with group separators and no decimals. Math.Round defaults to
    /// banker's rounding, so 2.5 gives "2", 3.5 gives "4", and 12345.6 gives "12,346" where the
    /// culture groups with commas.
    /// </summary>
    static string Int(double v) => Math.Round(v).ToString("#,0", Loc.Numbers);
    /// <summary>
    /// Keeps one decimal and swaps the ASCII hyphen for the Unicode minus sign, so -3.24 renders as
    /// "−3.2".
    /// </summary>
    static string Deg1(double v) => v.ToString("0.0", Loc.Numbers).Replace("-", "−");
    static string Kt => T("checks.unit.kt");
    static string Ft => T("checks.unit.ft");
    /// <summary>
    /// A null state maps to the no-data text rather than to off, so a missing reading is never
    /// reported as a switch turned off.
    /// </summary>
    static string OnOff(bool? v) => T(v is null ? "check.obs.noData" : v.Value ? "check.obs.on" : "check.obs.off");

    /// <summary>応答モード表示。モードが取れていればそれを、無ければ MSFS の状態値から引く。
    /// 電源の状態が取れないときは「データなし」を出す。</summary>
    public static string XpdrMode(CockpitView c)
    {
        // An explicit mode takes priority. The MSFS state value is converted only when XpdrMode is
        // null.
        var m = c.XpdrMode ?? Sim.XpdrModes.FromMsfs(c.XpdrState);
        // The power state chooses the mode table. With power on, only Test and Alt show their
        // names and every other mode shows "ON". With power off, Off, Test and Ground show their
        // names and the rest fall back to "STBY", so Alt with power off reads "STBY". Unknown
        // power gives no-data whatever the mode.
        return c.XpdrOn switch
        {
            true => m switch { XpdrModeKind.Test => "TEST", XpdrModeKind.Alt => "ALT", _ => "ON" },
            false => m switch
            {
                XpdrModeKind.Off => "OFF", XpdrModeKind.Test => "TEST", XpdrModeKind.Ground => "GND",
                _ => "STBY",
            },
            null => T("check.obs.noData"),
        };
    }

    /// <summary>項目キーごとの観測値・定格・観測文・文脈を組む。対象外のキーは null。</summary>
    public static CheckReading? Of(string key, CheckSnapshot s)
    {
        var a = s.Frame;
        var l = s.Limits;
        var c = s.Cockpit;
        // Each case passes its arguments in this order: observed value, unit, limit value, limit
        // unit, limit phrase and observation sentence. Some cases then add a context label, value
        // and unit and a final label.
        switch (key)
        {
            case "pitch_max":
                // Pitch checks have no single limit value, so null is passed and the range goes
                // into the phrase. The bounds are rounded to whole degrees by Deg0, while the
                // observed pitch keeps one decimal.
                return new(Deg1(a.PitchDeg), "°", null, null, T("checks.limit.range", ("min", Deg0(l.PitchMinDeg)), ("max", Deg0(l.PitchMaxDeg))),
                    T("check.obs.pitch", ("v", Deg1(a.PitchDeg))));
            case "flaps_set":
                // The limit is the literal "> 0", so any extended flap setting meets it.
                return new(Int(a.FlapsPercent), "%", "> 0", "%", T("checks.limit.flapsOut"),
                    T("check.obs.flaps", ("v", Int(a.FlapsPercent))));
            case "app_speed":
                // Adds the gate height above the field from the snapshot as context, next to the
                // IAS limit.
                return new(Int(a.IasKt), Kt, Int(l.AppSpeedMaxKt), Kt,
                    T("checks.limit.value", ("v", $"{Int(l.AppSpeedMaxKt)} {Kt}")), T("check.obs.ias", ("v", Int(a.IasKt))),
                    T("checks.ctx.aboveField"), Int(s.GateHeightFt), Ft);
            case "bank_max":
                // The absolute bank angle is shown, so left and right bank compare to the same
                // limit. For example, -32.4° shows as "32".
                return new(Int(Math.Abs(a.BankDeg)), "°", Int(l.BankMaxDeg), "°",
                    T("checks.limit.value", ("v", Int(l.BankMaxDeg) + "°")), T("check.obs.bank", ("v", Int(Math.Abs(a.BankDeg)))));
            case "no_stall":
                // Alarm-style check with no limit value. The observation reports the IAS at which
                // the alarm sounded.
                return new(Int(a.IasKt), Kt, null, null, T("checks.limit.alarmSilent"), T("check.obs.alarmAt", ("ias", Int(a.IasKt))));
            case "flaps_up":
                // The limit is "< " plus the stowed percentage, so StowedPct 5 gives "< 5". The
                // current AGL altitude is the context.
                return new(Int(a.FlapsPercent), "%", "< " + Int(l.StowedPct), "%", T("checks.limit.stowed", ("pct", Int(l.StowedPct))),
                    T("check.obs.flaps", ("v", Int(a.FlapsPercent))), key == "flaps_up" ? T("checks.ctx.agl") : null,
                    key == "flaps_up" ? Int(a.AltitudeAglFt) : null, key == "flaps_up" ? Ft : null, T("checks.board.stowedIs"));
            case "gforce_max":
                // The G limit depends on the current flap percentage through GForceMaxAt. The
                // observed G shows two decimals and the limit shows one.
                var g = l.GForceMaxAt(a.FlapsPercent);
                return new(a.GForce.ToString("0.00", Loc.Numbers), "G", g.ToString("0.0", Loc.Numbers), "G",
                    T("checks.limit.value", ("v", g.ToString("0.0", Loc.Numbers) + "G")), T("check.obs.g", ("v", a.GForce.ToString("0.00", Loc.Numbers))));
            case "no_overspeed":
                // With no overspeed IAS configured, this falls back to the same alarm-style
                // reading as no_stall. Otherwise IAS is compared with os.
                if (l.OverspeedIasKt is not { } os) return new(Int(a.IasKt), Kt, null, null, T("checks.limit.alarmSilent"), T("check.obs.alarmAt", ("ias", Int(a.IasKt))));
                return new(Int(a.IasKt), Kt, Int(os), Kt,
                    T("checks.limit.value", ("v", $"{Int(os)} {Kt}")), T("check.obs.ias", ("v", Int(a.IasKt))));
            case "iapp_pitch":
                return new(Deg1(a.PitchDeg), "°", null, null, T("checks.limit.range", ("min", Deg0(l.AppPitchMinDeg)), ("max", Deg0(l.AppPitchMaxDeg))),
                    T("check.obs.pitch", ("v", Deg1(a.PitchDeg))));
            case "taxiin_speed":
                // Taxi checks measure ground speed, not IAS.
                return new(Int(a.GroundSpeedKt), Kt, Int(l.TaxiSpeedMaxKt), Kt,
                    T("checks.limit.value", ("v", $"{Int(l.TaxiSpeedMaxKt)} {Kt}")),
                    T("checks.obs.gs", ("v", Int(a.GroundSpeedKt))));
            case "taxiin_lights":
                // The row value is the landing lamp alone, while the observation sentence reports
                // both the landing and nav lights.
                return new(Lamp(c.Landing), "", null, null, T("checks.limit.taxiInLights"),
                    T("check.obs.landingNav", ("landing", OnOff(c.Landing)), ("nav", OnOff(c.Nav))));
            case "taxiin_config":
                return new(Int(a.FlapsPercent), "%", "< " + Int(l.StowedPct), "%", T("checks.limit.stowed", ("pct", Int(l.StowedPct))),
                    T("check.obs.flaps", ("v", Int(a.FlapsPercent))), null, null, null, T("checks.board.stowedIs"));
            case "taxiin_spoilers":
                return new(Int(a.SpoilersPercent), "%", "< " + Int(l.StowedPct), "%", T("checks.limit.stowed", ("pct", Int(l.StowedPct))),
                    T("check.obs.spoilers", ("v", Int(a.SpoilersPercent))), null, null, null, T("checks.board.stowedIs"));
            case "taxi_speed_out":
                return new(Int(a.GroundSpeedKt), Kt, Int(l.TaxiSpeedMaxKt), Kt,
                    T("checks.limit.value", ("v", $"{Int(l.TaxiSpeedMaxKt)} {Kt}")),
                    T("checks.obs.gs", ("v", Int(a.GroundSpeedKt))));
            case "taxi_lights":
                // When both beacon and nav are known, the result is on only if both are on. If the
                // beacon state is unknown, the nav state alone decides, and an unknown nav gives
                // null and therefore no-data. For example, beacon null and nav true gives ON.
                bool? taxiOn = c.Beacon is { } tb && c.Nav is { } tn ? tb && tn : c.Nav;
                return new(OnOff(taxiOn), "", null, null, T("checks.limit.navBeacon"),
                    T("check.obs.navBeacon", ("nav", OnOff(c.Nav)), ("beacon", OnOff(c.Beacon))));
            case "xpdr_code_set":
                // Codes of zero or below show as a dash. Others are zero-padded to four digits, so
                // 700 becomes "0700".
                var code = c.XpdrCode > 0 ? c.XpdrCode.ToString("0000") : "—";
                return new(code, "", null, null, T("checks.limit.squawk"), T("checks.obs.squawk", ("code", code)));
            case "takeoff_pitch":
                return new(Deg1(a.PitchDeg), "°", Int(l.TakeoffPitchMaxDeg), "°",
                    T("checks.limit.value", ("v", Int(l.TakeoffPitchMaxDeg) + "°")), T("check.obs.pitch", ("v", Deg1(a.PitchDeg))));
            case "takeoff_lights":
            case "landing_light_on":
                // Two keys share this reading. Only Landing equal to true picks the light-on
                // sentence, so a null state reads as off in the sentence but as no-data in the row
                // value.
                return new(Lamp(c.Landing), "", null, null, T("checks.limit.lightOn"),
                    T(c.Landing == true ? "checks.obs.lightOn" : "check.obs.landingOff"),
                    T("checks.ctx.agl"), Int(a.AltitudeAglFt), Ft);
            case "gear_up":
                // The observed value is the localized gear word. The observation always uses the
                // gear-down-at sentence with the current AGL.
                return new(T(a.GearDown ? "cockpit.gearDown" : "cockpit.gearUp"), "", null, null, T("checks.limit.gearUp"),
                    T("check.obs.gearDownAt", ("agl", Int(a.AltitudeAglFt))), T("checks.ctx.agl"), Int(a.AltitudeAglFt), Ft);
            case "transponder_on":
                // A null power state picks the transponder-off sentence, while XpdrMode shows
                // no-data for the row value.
                return new(XpdrMode(c), "", null, null, T("checks.limit.xpdrOn"), T(c.XpdrOn == true ? "checks.obs.xpdrOn" : "check.obs.xpdrOff"));
            case "climb_speed_low":
            case "iapp_speed":
                var alt = a.AltitudeBaroFt;
                // At or above the speed gate the rule does not apply: a dash is shown and there is
                // no limit value. With a gate at 10000 ft, an altitude of exactly 10000 already
                // takes this branch. Below the gate, IAS is compared with SpeedBelowGateLimitKt.
                if (alt >= l.SpeedGateMsl)
                    return new("—", "", null, null, T("checks.limit.above10k", ("alt", Int(l.SpeedGateMsl))),
                        T("check.obs.iasAt", ("ias", Int(a.IasKt)), ("alt", Int(alt))), T("checks.ctx.alt"), Int(alt), Ft);
                return new(Int(a.IasKt), Kt, Int(l.SpeedBelowGateLimitKt), Kt,
                    T("checks.limit.value", ("v", $"{Int(l.SpeedBelowGateLimitKt)} {Kt}")),
                    T("check.obs.iasAt", ("ias", Int(a.IasKt)), ("alt", Int(alt))), T("checks.ctx.alt"), Int(alt), Ft);
            case "landing_light_off":
                // Uses barometric altitude for both the sentence and the context, unlike the AGL
                // used by landing_light_on.
                return new(Lamp(c.Landing), "", null, null, T("checks.limit.lightOff"),
                    T(c.Landing == true ? "check.obs.landingOnAt" : "checks.obs.lightOffAt", ("alt", Int(a.AltitudeBaroFt))), T("checks.ctx.alt"), Int(a.AltitudeBaroFt), Ft);
            case "app_pitch":
                return new(Deg1(a.PitchDeg), "°", null, null, T("checks.limit.range", ("min", Deg0(l.AppPitchMinDeg)), ("max", Deg0(l.AppPitchMaxDeg))),
                    T("check.obs.pitch", ("v", Deg1(a.PitchDeg))));
            case "app_spoilers":
                // Unknown arming gives no-data, armed gives "ARM", and not armed gives a dash.
                var armed = c.SpoilersArmed is null ? T("check.obs.noData") : c.SpoilersArmed.Value ? "ARM" : "—";
                return new(armed, "", null, null, T("checks.limit.armed"),
                    T(c.SpoilersArmed == true ? "checks.obs.spoilersArmed" : "check.obs.spoilersNotArmed"));
            case "app_config":
                // When FlapsAsDesired is false, the row checks extended flaps. Otherwise it shows
                // gear position against the gear-down limit. Both branches use the same combined
                // flaps-and-gear sentence and gate-height context.
                if (!l.FlapsAsDesired)
                {
                    return new(Int(a.FlapsPercent), "%", "> 0", "%", T("checks.limit.flapsOut"),
                        T("check.obs.config", ("flaps", Int(a.FlapsPercent)), ("gear", T(a.GearDown ? "check.obs.gearDown" : "check.obs.gearUp"))),
                        T("checks.ctx.aboveField"), Int(s.GateHeightFt), Ft);
                }
                return new(T(a.GearDown ? "cockpit.gearDown" : "cockpit.gearUp"), "", null, null, T("checks.limit.gearDown"),
                    T("check.obs.config", ("flaps", Int(a.FlapsPercent)), ("gear", T(a.GearDown ? "check.obs.gearDown" : "check.obs.gearUp"))),
                    T("checks.ctx.aboveField"), Int(s.GateHeightFt), Ft);
            default:
                // Unknown keys return null, and AtVerdict relies on this to fall back to an empty
                // string.
                return null;
        }
    }

    /// <summary>
    /// Rounds to whole degrees through Int and applies the same minus sign swap as Deg1.
    /// </summary>
    static string Deg0(double v) => Int(v).Replace("-", "−");
    /// <summary>
    /// Same three-way mapping as OnOff, but with lamp wording for row values.
    /// </summary>
    static string Lamp(bool? on) => T(on is null ? "check.obs.noData" : on.Value ? "checks.lamp.on" : "checks.lamp.off");

    /// <summary>行に値を出す項目か。アラーム型・ランプ型・脚上げなどの項目は値を出さない。</summary>
    public static bool ShowsValueInRow(string key) => key is not ("no_overspeed" or "no_stall" or "crash" or "no_pause_slew"
        or "taxiin_lights" or "takeoff_lights" or "landing_light_on" or "landing_light_off" or "gear_up");

    /// <summary>ゲート型（決着時点のある）項目か。</summary>
    public static bool IsGate(string key) => key is "flaps_set" or "takeoff_lights" or "landing_light_on" or "taxiin_config" or "taxiin_spoilers";

    /// <summary>項目の規律に添える注記（適用範囲・猶予秒・期限）を順に返す。
    /// judged が真のときは一部の項目で適用範囲の注記を省く。</summary>
    public static IEnumerable<string> RuleParts(string key, CheckLimits l, bool judged)
    {
        // Notes are yielded in display order: the applicability note first, then the grace period.
        // A key with no case yields an empty sequence.
        switch (key)
        {
            case "taxi_lights":
                // Once judged is true the applicability note is dropped, leaving only the grace
                // note.
                if (!judged) yield return T("checks.note.taxiLights");
                yield return Grace(5);
                yield break;
            case "xpdr_code_set":
                yield return Grace(5);
                yield break;
            // Taxi speed notes use a fixed 8-second sustain and read nothing from the limits.
            case "taxi_speed_out" or "taxiin_speed": yield return T("checks.note.sustained", ("sec", 8)); yield break;
            // GateSeconds is rounded through Int before it is placed in the note.
            case "flaps_set": yield return T("checks.note.gateRoll", ("sec", Int(l.GateSeconds))); yield break;
            case "takeoff_lights": yield return T("checks.note.gateLiftoff", ("sec", Int(l.GateSeconds))); yield break;
            case "takeoff_pitch": yield return T("checks.note.immediate"); yield break;
            case "gear_up":
                if (!judged) yield return T("checks.note.aboveAgl", ("agl", Int(l.GearUpAgl)));
                yield return Grace(5);
                yield break;
            case "transponder_on":
                yield return T("checks.note.untilInitialApproach");
                yield return Grace(5);
                yield break;
            case "climb_speed_low" or "iapp_speed":
                yield return T("checks.note.below", ("alt", Int(l.SpeedGateMsl)));
                yield return Grace(3);
                yield break;
            case "flaps_up":
                if (!judged) yield return T("checks.note.fromAgl", ("agl", Int(l.FlapsUpAgl)));
                yield return Grace(30);
                yield break;
            case "landing_light_off":
                if (!judged) yield return T("checks.note.fromAlt", ("alt", Int(l.LandingLightOffMsl)));
                yield return Grace(30);
                yield break;
            case "app_pitch" or "iapp_pitch": yield return Grace(3); yield break;
            case "landing_light_on": yield return T("checks.note.gateAgl", ("agl", Int(l.LandingLightGateAgl))); yield break;
            case "app_spoilers" or "app_config":
                // Exactly one note is yielded: the field-height note before judgment and the grace
                // note after it.
                if (!judged) yield return T("checks.note.byField", ("ft", Int(l.AppConfigGateFt)));
                else yield return Grace(5);
                yield break;
            case "app_speed":
                yield return T("checks.note.belowField", ("ft", Int(l.AppSpeedGateFt)));
                yield return Grace(5);
                yield break;
            // Seconds are divided by 60 and then rounded with Int. For example, 150 s gives 2.5,
            // which rounds to "2" under banker's rounding.
            case "taxiin_lights": yield return T("checks.note.afterVacate", ("min", Int(l.AfterLandingGraceSeconds / 60))); yield break;
            case "taxiin_config" or "taxiin_spoilers": yield return T("checks.note.deadline", ("min", Int(l.AfterLandingGraceSeconds / 60))); yield break;
        }
    }

    // 猶予秒の注記。
    static string Grace(double sec) => T("checks.note.grace", ("sec", Int(sec)));

    /// <summary>未決着の行に添える現在状態の一言。該当しなければ null。</summary>
    public static string? UpcomingNow(string key, CheckSnapshot s) => key switch
    {
        "flaps_up" or "taxiin_config" => T("checks.note.now", ("v", Int(s.Frame.FlapsPercent) + " %")),
        "taxiin_lights" when s.Cockpit.Landing.GetValueOrDefault()
            => T("checks.note.landingOnNow"),
        "taxi_lights" => T("checks.note.nowColon",
            ("v", T("check.obs.navBeacon", ("nav", OnOff(s.Cockpit.Nav)), ("beacon", OnOff(s.Cockpit.Beacon))))),
        "xpdr_code_set" => T("checks.note.now", ("v", s.Cockpit.XpdrCode > 0 ? s.Cockpit.XpdrCode.ToString("0000") : "—")),
        "takeoff_lights" when s.Cockpit.Landing.GetValueOrDefault() => T("checks.note.lightOnNow"),
        "landing_light_off" when s.Cockpit.Landing.GetValueOrDefault()
            => T("checks.note.lightOnNow"),
        _ => null,
    };

    /// <summary>決着時点の結果語。専用の語が無い項目は Of の観測文を使い、
    /// それも無ければ空文字。</summary>
    public static string AtVerdict(string key, CheckSnapshot s)
    {
        var f = s.Frame;
        // The taxi-in keys use rollout wording only when the aircraft is on the ground and the
        // phase is Rollout. Otherwise they use taxi wording. Any other key takes Of's observation,
        // or an empty string when Of returns null or has no observation.
        return key switch
        {
            "flaps_set" => T("checks.verdict.flapsOnRoll", ("v", Int(f.FlapsPercent))),
            "takeoff_lights" => T("checks.verdict.lightByLiftoff"),
            "landing_light_on" => T("checks.verdict.atAgl", ("agl", Int(f.AltitudeAglFt))),
            "taxiin_config" => T(f.OnGround && s.Phase == Phase.Rollout ? "checks.verdict.flapsUpRollout" : "checks.verdict.flapsUpTaxi"),
            "taxiin_spoilers" => T(f.OnGround && s.Phase == Phase.Rollout ? "checks.verdict.spoilersUpRollout" : "checks.verdict.spoilersUpTaxi"),
            _ => Of(key, s) is { } rr ? rr.Obs ?? "" : "",
        };
    }
}

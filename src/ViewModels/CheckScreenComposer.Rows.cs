/*
 * Builds one check's row for the checks screen from its status, the result's row info for the key
 * and the context's flags. The status picks the icon and tone. Notes, the reading with its limit,
 * a deviation timer chip and a revised or recovered line are then each chosen by a chain of cases
 * in which the first match wins, and all of them are packed into one CheckRowModel.
 */
using System.Globalization;
using ValdaTec.Flight;

namespace ValdaTec.ViewModels;

public static partial class CheckScreenComposer
{
    private sealed partial class Ctx
    {
        /// <summary>A remark in the result (a prior violation counts as one, see StatusOf).</summary>
        bool IsFailed(string key) => StatusOf(key) == CheckStatus.Failed;

        /// <summary>The result changed the check's verdict after the flight (checks.extra.revised).</summary>
        bool IsRevised(string key) =>
            _v is not null && _v.Rows.TryGetValue(key, out var r) && r.RevisedFrom is { } was && was != r.Status;

        /// <summary>
        /// One check's row: icon and status word, the rule's notes (or why it can't be judged, or
        /// what was recorded), the reading against its limit while judged, the deviation timer,
        /// and the fixed-in-time / revised line. <paramref name="borrowedFrom"/> is the stage a
        /// check still judged now belongs to.
        /// </summary>
        CheckRowModel Row(string key, CheckStage? borrowedFrom)
        {
            CheckStatus st = StatusOf(key);
            CheckRowInfo? info = _v is not null && _v.Rows.TryGetValue(key, out var ri) ? ri : null;
            // The switch arms are tried in order, so Passed, Failed and NotApplicable win over any
            // judged state. A Warning that is neither a deviation nor one of the two taxi-in keys
            // falls through to the Judged icon when judged, else to Upcoming.
            bool judged = JudgedNow(key), deviation = IsDeviation(key);
            (CheckIconKind icon, Tone tone) = st switch
            {
                CheckStatus.Passed => (CheckIconKind.Passed, Tone.Success),
                CheckStatus.Failed => (CheckIconKind.Remark, Tone.Error),
                CheckStatus.NotApplicable => (CheckIconKind.NotApplicable, Tone.Tertiary),
                CheckStatus.Warning when deviation => (CheckIconKind.Deviation, Tone.Warning),
                CheckStatus.Warning when key is "taxiin_config" or "taxiin_spoilers" => (CheckIconKind.Clock, Tone.Warning),
                _ when judged => (CheckIconKind.Judged, Tone.Accent),
                _ => (CheckIconKind.Upcoming, Tone.Secondary),
            };
            // A deviation's word overrides everything. Only a row that reached the Judged icon
            // gets the judged word, and all others take StatusWord.
            string status = deviation ? T("checks.status.deviation")
                : icon == CheckIconKind.Judged ? T("checks.status.judged")
                : StatusWord(st, key);

            // A borrowed-from stage note always comes first. After it, at most one of the
            // following branches adds its text, and everything is joined with " · " in the
            // returned model.
            var notes = new List<string>();
            if (borrowedFrom is { } from) notes.Add(T("checks.note.stage", ("stage", StageName(from))));
            // The branches are exclusive. A Failed status counts as a prior remark only when the
            // key is in _prior and the key's entry in _s isn't Failed. Otherwise a Passed or
            // Failed check shows its recorded verdict reading when one is non-empty, and only a
            // check that is not Final falls back to the rule text.
            if (st == CheckStatus.NotApplicable)
                notes.Add(NaText(key, LiveOf(key)?.Na));
            else if (st == CheckStatus.Failed && _prior.Contains(key) && _s?.Checks[key].Status != CheckStatus.Failed)
                notes.Add(T("checks.note.priorRemark"));
            else if (st is CheckStatus.Passed or CheckStatus.Failed
                     && info?.AtVerdict is { } at && CheckReadings.AtVerdict(key, at) is { Length: > 0 } v)
                notes.Add(T(st == CheckStatus.Passed ? "checks.note.passed" : Final ? "checks.note.recordedFinal" : "checks.note.recorded", ("v", v)));
            else if (!Final)
            {
                // The rule's limits come from _anySnap when it is present, falling back to those
                // of _in.
                notes.AddRange(CheckReadings.RuleParts(key, _anySnap?.Limits ?? _in.Limits, judged));
                // While _lost, a judged check shows the paused note instead of the current
                // upcoming text.
                if (_lost && judged) notes.Add(T("checks.note.paused"));
                else if (_s is { } now && CheckReadings.UpcomingNow(key, now) is { } current) notes.Add(current);
            }

            // The value, unit and limit are filled only for a judged check while not _lost, with
            // _s present and a key that shows values in its row. In every other case all three
            // stay null.
            string? value = null, unit = null, limit = null;
            if (judged && !_lost && _s is { } snap && CheckReadings.ShowsValueInRow(key)
                && CheckReadings.Of(key, snap) is { } r)
                (value, unit, limit) = (r.Value, r.Unit, r.LimitText);
            // Only a deviation gets a chip: the seconds from DebounceNow, a space, and the unit
            // word.
            string? chip = deviation ? Seconds(DebounceNow(key)) + " " + T("checks.unit.s") : null;

            // The revised line wins over the recovered one. A recovery time is shown only for a
            // status other than Failed, as local HH:mm formatted with the invariant culture.
            string? extra = null;
            var extraKind = ExtraKind.None;
            if (IsRevised(key))
                (extra, extraKind) = (T("checks.extra.revised", ("was", StatusWord(info!.RevisedFrom!.Value, key))), ExtraKind.Revised);
            else if (info?.RecoveredAt is { } fixedAt && st != CheckStatus.Failed)
                (extra, extraKind) = (T("checks.extra.recovered",
                    ("time", fixedAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture))), ExtraKind.Recovered);

            // The value tone turns Warning during a deviation and is Accent otherwise. The icon is
            // passed twice, once for the leading glyph and once beside the status word.
            return new CheckRowModel(key, icon, Title(key), Tone.Text, string.Join(" · ", notes), Tone.Tertiary,
                value, unit, deviation ? Tone.Warning : Tone.Accent, limit, chip, status, tone, icon, extra, extraKind);
        }
    }
}

/*
 * Keeps the checks page's bindable state in step with a composed CheckScreenModel. Apply copies
 * the scalar fields, fills the board through ApplyBoard, and reconciles every collection through
 * Sync, so items whose key stays keep their view model. Stage folding runs in a loop: each new
 * StageVm gets ToggleStage, which flips the id in Toggled and raises Changed. The owner is
 * expected to compose again and call Apply. SOP rows arrive separately through SetSopRows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ValdaTec.ViewModels;

/// <summary>
/// The Checks page (and the check strip of the other pages): the board, the stages with their
/// rows, the whole-flight rows, counters, cockpit items and the SOP rows, filled from the
/// composer's <see cref="CheckScreenModel"/>. Collections are updated in place, matched by key,
/// so a row that stays keeps its view model and only its changed fields notify.
/// </summary>
public partial class ChecksViewModel : ObservableObject
{
    /// <summary>Ids of the stages the pilot folded or unfolded against their default.</summary>
    public HashSet<string> Toggled { get; } = [];

    /// <summary>Asks the owner to compose the screen again (a stage was toggled).</summary>
    public Action? Changed { get; set; }

    /// <summary>What the board's connect button does (start auto mode).</summary>
    public Action? Connect { get; set; }

    /// <summary>
    /// The same BoardVm instance lives as long as this view model, and ApplyBoard overwrites its
    /// fields rather than replacing it.
    /// </summary>
    public BoardVm Board { get; } = new();
    public ObservableCollection<CounterVm> Counters { get; } = [];
    public ObservableCollection<StageVm> Stages { get; } = [];
    public ObservableCollection<WholeRowVm> WholeRows { get; } = [];
    public ObservableCollection<CockpitVm> Cockpit { get; } = [];
    public ObservableCollection<ExtraVm> Extras { get; } = [];
    public ObservableCollection<RowVm> SopRows { get; } = [];

    /// <summary>
    /// The toolkit generates a notifying property from each field, for example Subtitle from
    /// _subtitle.
    /// </summary>
    [ObservableProperty] private string _subtitle = "";
    [ObservableProperty] private string? _wholeNote;
    [ObservableProperty] private bool _narrow;
    [ObservableProperty] private bool _lowWindow;
    [ObservableProperty] private bool _hasSop;
    [ObservableProperty] private string _sopTitle = "";
    [ObservableProperty] private string _sopText = "";

    /// <summary>
    /// The toolkit generates ConnectSimCommand from this method for the board's connect button.
    /// </summary>
    [RelayCommand]
    private void ConnectSim() => Connect?.Invoke();

    private void ToggleStage(string id)
    {
        // Remove returns false when the id was absent, so this single line flips membership. A
        // second toggle of the same stage returns it to its default.
        if (!Toggled.Remove(id)) Toggled.Add(id);
        Changed?.Invoke();
    }

    /// <summary>
    /// The lowWindow flag comes from the caller, not from the model. Every other value is copied
    /// from m.
    /// </summary>
    public void Apply(CheckScreenModel m, bool lowWindow)
    {
        Subtitle = m.Subtitle;
        WholeNote = m.WholeHeaderNote;
        Narrow = m.Narrow;
        LowWindow = lowWindow;
        Sync(Counters, m.Counters, c => c.Icon, v => v.Icon, _ => new CounterVm(), (v, c) =>
        {
            v.Icon = c.Icon;
            // Counts are formatted with the localization's number culture.
            v.Count = c.Count.ToString(Localization.Loc.Numbers);
            v.Word = c.Word;
        });
        ApplyBoard(m.Board);
        // New stages receive ToggleStage so that folding one reaches Toggled and Changed here.
        Sync(Stages, m.Stages, s => s.Id, v => v.Id, s => new StageVm(s.Id, ToggleStage), (v, s) => v.Apply(s));
        Sync(WholeRows, m.WholeRows, r => r.Key, v => v.Key, r => new WholeRowVm { Key = r.Key }, (v, r) => v.Apply(r));
        Sync(Cockpit, m.Cockpit, c => c.Name, v => v.Name, c => new CockpitVm { Name = c.Name }, (v, c) =>
        {
            v.State = c.State;
            // The nullable On maps to exactly one of IsOn, IsOff or IsNoData. The tone is Tertiary
            // for no data, otherwise Warning when Warn is set, otherwise Text.
            v.IsOn = c.On == true;
            v.IsOff = c.On == false;
            v.IsNoData = c.On is null;
            v.IsWarn = c.Warn;
            v.StateTone = c.On is null ? Tone.Tertiary : c.Warn ? Tone.Warning : Tone.Text;
        });
    }

    /// <summary>
    /// The rows are materialised once into a list because Sync indexes the source by position.
    /// </summary>
    public void SetSopRows(IEnumerable<CheckRowModel> rows) =>
        Sync(SopRows, rows.ToList(), r => r.Key, v => v.Key, r => new RowVm { Key = r.Key }, (v, r) => v.Apply(r));

    private void ApplyBoard(BoardModel b)
    {
        var v = Board;
        v.Kind = b.Kind;
        // Exactly one of these Is flags is true for any Kind. The views bind their visibility to
        // them.
        v.IsNoSim = b.Kind == BoardKind.NoSim;
        v.IsNotStarted = b.Kind == BoardKind.NotStarted;
        v.IsCalm = b.Kind == BoardKind.Calm;
        v.IsDeviation = b.Kind == BoardKind.Deviation;
        v.IsRemark = b.Kind == BoardKind.Remark;
        v.IsDeadline = b.Kind == BoardKind.Deadline;
        v.IsSummary = b.Kind == BoardKind.Summary;
        v.IsLinkLost = b.Kind == BoardKind.LinkLost;
        v.HasLabel = b.LabelWord is not null;
        v.LabelIcon = b.LabelIcon;
        v.LabelSmallIcon = b.LabelIcon != CheckIconKind.None;
        v.LabelWord = b.LabelWord;
        v.LabelTone = b.LabelTone;
        v.LabelStage = b.LabelStage;
        v.Title = b.Title;
        v.TitleCaps = b.Title.ToUpperInvariant();
        v.Text = b.Text;
        v.HasText = !string.IsNullOrEmpty(b.Text);
        v.HasValues = b.NowValue is not null;
        v.NowCaption = b.NowCaption;
        v.NowValue = b.NowValue;
        v.NowUnit = b.NowUnit;
        v.HasLimit = b.LimitValue is not null;
        v.LimitCaption = b.LimitCaption;
        v.LimitValue = b.LimitValue;
        v.LimitUnit = b.LimitUnit;
        v.HasCtx = b.CtxValue is not null;
        v.CtxCaption = b.CtxCaption;
        v.CtxValue = b.CtxValue;
        v.CtxUnit = b.CtxUnit;
        // A right-hand caption on its own does not show the right-hand block; it needs a title or
        // a text.
        v.HasRightInfo = b.RightTitle is not null || b.RightText is not null;
        v.RightCaption = b.RightCaption;
        v.RightCaptionCaps = b.RightCaption?.ToUpperInvariant();
        v.RightTitle = b.RightTitle;
        v.RightText = b.RightText;
        // The link-lost board shows its offline counter in the timer slot, under its own caption.
        v.HasLost = b.Kind == BoardKind.LinkLost;
        v.LostCaption = v.HasLost ? b.RightCaption : null;
        v.LostTimer = v.HasLost ? b.Timer : null;
        // Timer is still copied below, but the regular timer slot stays hidden on the link-lost
        // board, so the counter shows only once.
        v.HasTimer = b.Timer is not null && !v.HasLost;
        v.Timer = b.Timer;
        v.TimerUnit = b.TimerUnit;
        v.TimerCaption = b.TimerCaption;
        v.HasTrack = b.TimerFraction is not null;
        // A null fraction becomes 0, and HasTrack hides the track in that case.
        v.TimerFraction = b.TimerFraction ?? 0;
        v.BigNumber = b.BigNumber;
        v.BigSuffix = b.BigSuffix;
        v.ShowConnect = b.ShowConnect;
        // The four alert kinds get tint, border and plug. Deviation and Deadline use yellow with
        // the Warning tone, Remark and LinkLost use red with the Error tone, and every other kind
        // uses the glass strip.
        v.Tinted = b.Kind is BoardKind.Deviation or BoardKind.Remark or BoardKind.Deadline or BoardKind.LinkLost;
        v.HasBorder = v.Tinted;
        v.HasPlug = v.Tinted;
        v.HasDivider = v.HasValues || v.HasRightInfo;
        (v.Background, v.BorderBrush) = b.Kind switch
        {
            BoardKind.Deviation or BoardKind.Deadline => (ToneBrush.Res("BrushPillYellowBg"), ToneBrush.Of(Tone.Warning)),
            BoardKind.Remark or BoardKind.LinkLost => (ToneBrush.Res("BrushPillRedBg"), ToneBrush.Of(Tone.Error)),
            _ => (ToneBrush.Res("BrushGlassStrip"), ToneBrush.Res("BrushGlassStroke")),
        };
        v.PlugBrush = v.BorderBrush;
        v.DividerBrush = ToneBrush.Res("BrushGlassStroke");
        // Summary lines are keyed by the tuple of Icon and Revision. The view model's key is
        // rebuilt from Glyph, which the apply step sets to Revised exactly when Revision is true,
        // so both keys agree.
        Sync(v.SummaryLines, b.SummaryLines ?? [], l => (l.Icon, l.Revision), x => (x.Icon, x.Glyph == ExtraKind.Revised),
            _ => new SummaryLineVm(), (x, l) =>
            {
                x.Icon = l.Icon;
                x.Glyph = l.Revision ? ExtraKind.Revised : ExtraKind.None;
                x.Count = l.Count.ToString(Localization.Loc.Numbers);
                x.Word = l.Word;
            });
        // Missing extras count as an empty list, so Sync then empties the Extras collection.
        var extras = b.Extra ?? [];
        v.HasExtra = extras.Count > 0;
        // Extras are matched by position, so both key selectors go unused. The chip is split at
        // its last space: "12 s" gives number "12" and unit "s". Without a space, or with one only
        // at index 0, the whole chip stays the number and the unit is empty.
        Sync(Extras, extras, e => e.Key, x => x.Text, e => new ExtraVm(), (x, e) =>
        {
            x.Text = e.Text;
            var cut = e.Chip.LastIndexOf(' ');
            x.ChipNumber = cut > 0 ? e.Chip[..cut] : e.Chip;
            x.ChipUnit = cut > 0 ? e.Chip[(cut + 1)..] : "";
        }, matchByPosition: true);
    }

    /// <summary>
    /// Makes <paramref name="target"/> follow <paramref name="source"/>: items are matched by key
    /// (or by position), kept ones updated in place, missing ones created, extra ones removed,
    /// and the order made the source's.
    /// </summary>
    public static void Sync<TModel, TVm, TKey>(ObservableCollection<TVm> target, IReadOnlyList<TModel> source,
        Func<TModel, TKey> modelKey, Func<TVm, TKey> vmKey, Func<TModel, TVm> create, Action<TVm, TModel> apply,
        bool matchByPosition = false)
    {
        // Items before index i are already in place, so the key search starts at i. For example,
        // target [A,B,C] and source [C,A]: at i=0, C is found at 2 and moved, giving [C,A,B]; at
        // i=1, A is already there; the loop below then drops B. A duplicate key in the source gets
        // a new view model, because its earlier match sits before i.
        for (int i = 0; i < source.Count; i++)
        {
            var key = modelKey(source[i]);
            int at = -1;
            // By position, the view model already at i is reused, or a new one is inserted when
            // the target is shorter.
            if (matchByPosition) at = i < target.Count ? i : -1;
            else
                for (int j = i; j < target.Count; j++)
                    if (EqualityComparer<TKey>.Default.Equals(vmKey(target[j]), key)) { at = j; break; }
            TVm vm;
            // Inserting at i pushes the unmatched rest to the right, where later iterations still
            // search and the final trim removes them.
            if (at < 0) { vm = create(source[i]); target.Insert(i, vm); }
            else { vm = target[at]; if (at != i) target.Move(at, i); }
            // Apply runs for every item, both new and kept, so a freshly created view model is
            // filled here too.
            apply(vm, source[i]);
        }
        while (target.Count > source.Count) target.RemoveAt(target.Count - 1);
    }
}

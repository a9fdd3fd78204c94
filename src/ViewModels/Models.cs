
namespace ValdaTec.ViewModels;

/// <summary>
/// Display data for the main board. Each optional group (now, limit, context, right panel, timer,
/// big number, summary, extra deviations) is null or empty when not shown; ShowConnect defaults to
/// false.
/// </summary>
public sealed record BoardModel(
    BoardKind Kind, CheckIconKind LabelIcon, string LabelWord, Tone LabelTone, string LabelStage,
    string Title, string Text,
    string? NowCaption = null, string? NowValue = null, string? NowUnit = null, Tone NowTone = Tone.Text,
    string? LimitCaption = null, string? LimitValue = null, string? LimitUnit = null,
    string? CtxCaption = null, string? CtxValue = null, string? CtxUnit = null,
    string? RightCaption = null, string? RightTitle = null, string? RightText = null,
    string? Timer = null, string? TimerUnit = null, string? TimerCaption = null, double? TimerFraction = null,
    string? BigNumber = null, string? BigSuffix = null,
    IReadOnlyList<BoardSummaryLine>? SummaryLines = null,
    bool ShowConnect = false,
    IReadOnlyList<ExtraDeviationModel>? Extra = null);

/// <summary>
/// Idle defaults to false; it is the only optional member of the one-line status strip.
/// </summary>
public sealed record StripModel(StripKind Kind, string Word, string Text, string Chip, bool Idle = false);

/// <summary>
/// DeviationSeconds is already a formatted string, so the badge shows it as given.
/// </summary>
public sealed record BadgeModel(string DeviationSeconds, int Remarks);

/// <summary>
/// A question the confirm dialog asks (discard, restart, unlink): its title and text, the label
/// of the yes button, and the commands that confirm or cancel.
/// </summary>
public sealed record ConfirmPrompt(string Title, string Text, string Yes,
    CommunityToolkit.Mvvm.Input.IRelayCommand Confirm, CommunityToolkit.Mvvm.Input.IRelayCommand Cancel);

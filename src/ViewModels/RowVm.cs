/*
 * Mirrors one CheckRowModel as bindable properties, turning raw fields into display values such as
 * joined value text, a split chip, derived tones and Has* flags that let a view hide absent parts.
 * Every assignment goes through toolkit-generated setters, so calling Apply again refreshes the
 * same instance in place.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdaTec.ViewModels;

/// <summary>A data-bound view of CheckRowModel.</summary>
public partial class RowVm : ObservableObject
{
    /// <summary>
    /// Set only at construction; Apply never changes it.
    /// </summary>
    public string Key { get; init; } = "";
    [ObservableProperty] private CheckIconKind _icon;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private Tone _titleTone;
    [ObservableProperty] private string? _note;
    [ObservableProperty] private Tone _noteTone;
    [ObservableProperty] private string? _value;
    [ObservableProperty] private string? _unit;
    [ObservableProperty] private string? _valueText;
    [ObservableProperty] private Tone _valueTone;
    [ObservableProperty] private string? _limit;
    [ObservableProperty] private string? _chipNumber;
    [ObservableProperty] private string? _chipUnit;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private Tone _statusTone;
    [ObservableProperty] private CheckIconKind _statusIcon;
    [ObservableProperty] private string? _extra;
    [ObservableProperty] private ExtraKind _extraKind;
    [ObservableProperty] private Tone _extraTone;

    /// <summary>
    /// Each flag is recomputed by Apply from the model fields it describes.
    /// </summary>
    [ObservableProperty] private bool _hasNote;
    [ObservableProperty] private bool _hasValue;
    [ObservableProperty] private bool _hasLimit;
    [ObservableProperty] private bool _hasChip;
    [ObservableProperty] private bool _hasExtra;
    [ObservableProperty] private bool _hasStatusIcon;

    public void Apply(CheckRowModel m)
    {
        Icon = m.Icon;
        Title = m.Title;
        // Rows without an icon show their title in the secondary tone.
        TitleTone = m.Icon == CheckIconKind.None ? Tone.Secondary : Tone.Text;

        Note = m.Note;
        NoteTone = m.NoteTone;
        HasNote = !string.IsNullOrEmpty(m.Note);

        Value = m.Value;
        Unit = m.Unit;
        ValueTone = m.ValueTone;
        HasValue = m.Value != null;
        // Value "12" with unit "V" gives "12 V"; unit "°" gives "12°" with no space; a null or
        // empty unit gives the value alone, which may be null.
        ValueText = string.IsNullOrEmpty(m.Unit) ? m.Value : (m.Unit == "°" ? m.Value + m.Unit : m.Value + " " + m.Unit);

        Limit = m.Limit;
        // A limit is flagged only when a value is also present.
        HasLimit = m.Limit != null && m.Value != null;

        if (m.Chip is { } chip)
        {
            // Splits at the last space: "3.5 mm" gives "3.5" and "mm"; with no space, or only a
            // leading one, the whole chip is the number and the unit is empty.
            var i = chip.LastIndexOf(' ');
            ChipNumber = i > 0 ? chip[..i] : chip;
            ChipUnit = i > 0 ? chip[(i + 1)..] : "";
        }
        else
        {
            ChipNumber = null;
            ChipUnit = null;
        }
        HasChip = m.Chip != null;

        Status = m.Status;
        StatusIcon = m.StatusIcon;
        // Without a status icon the model's tone is ignored and Faint is used.
        StatusTone = m.StatusIcon == CheckIconKind.None ? Tone.Faint : m.StatusTone;
        HasStatusIcon = m.StatusIcon != CheckIconKind.None;

        Extra = m.Extra;
        ExtraKind = m.ExtraKind;
        HasExtra = m.Extra != null;
        ExtraTone = m.ExtraKind switch
        {
            ExtraKind.Recovered => Tone.Success,
            ExtraKind.Revised => Tone.Accent,
            _ => Tone.Secondary,
        };
    }
}

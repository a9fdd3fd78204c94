using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdaTec.ViewModels;

public partial class WholeRowVm : ObservableObject
{
    public string Key { get; init; } = "";

    [ObservableProperty] private CheckIconKind _icon;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private Tone _titleTone;
    [ObservableProperty] private string? _value;
    [ObservableProperty] private string? _unit;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private Tone _statusTone;
    [ObservableProperty] private bool _hasValue;
    [ObservableProperty] private bool _hasStatus;

    /// <summary>
    /// Overwrites every field from the model, so nulls clear the old value and unit.
    /// </summary>
    public void Apply(WholeRowModel m)
    {
        Icon = m.Icon;
        Title = m.Title;
        TitleTone = m.TitleTone;
        Value = m.Value;
        Unit = m.Unit;
        // HasValue follows null only, so an empty string still counts as a value.
        HasValue = m.Value is not null;
        Status = m.Status;
        StatusTone = m.StatusTone;
        // Status shows only when it is non-null and the icon is Passed, Deviation or Remark; a row
        // with a status string but any other icon keeps it hidden.
        HasStatus = m.Status is not null
                    && (m.Icon is CheckIconKind.Passed or CheckIconKind.Deviation or CheckIconKind.Remark);
    }
}

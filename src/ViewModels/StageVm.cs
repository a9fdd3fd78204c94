using ValdaTec.Controls;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ValdaTec.ViewModels;

/// <summary>One flight stage — a "Now", "Next" or "Later" card — or a station past
/// roll-up (<see cref="Foldable"/>, with its check rows collapsed under it).
/// Mutable on purpose because the controller diffs against it.</summary>
public partial class StageVm : ObservableObject, IFoldable
{
    private readonly Action<string> _toggle;

    /// <summary>
    /// The toggle action is stored as given and is called with Id whenever an expandable stage is
    /// toggled.
    /// </summary>
    public StageVm(string id, Action<string> toggle)
    {
        Id = id;
        _toggle = toggle;
    }

    /// <summary>Stable key of the stage, handed back when it is toggled, so its fold
    /// state rides on the key, not a position.</summary>
    public string Id { get; }

    /// <summary>Whether the board folds this stage as one piece.</summary>
    public bool Foldable { get; private set; }

    /// <summary>Number of checks under this stage, as the model reports it.</summary>
    public int CheckCount { get; private set; }

    [ObservableProperty] private StageKind _kind;
    /// <summary>The stage's name; empty when it has none.</summary>
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool _expandable;
    [ObservableProperty] private bool _expanded;
    [ObservableProperty] private string? _passText;
    [ObservableProperty] private bool _passIcon;
    [ObservableProperty] private string? _remarkText;
    [ObservableProperty] private string? _text;

    /// <summary>Flags derived from <c>Kind</c> for the card templates, which cannot
    /// compare the enum themselves.</summary>
    [ObservableProperty] private bool _isNow;
    [ObservableProperty] private bool _isUnseen;
    [ObservableProperty] private bool _isWhole;
    [ObservableProperty] private bool _hasChevron;
    /// <summary>Tones of the name and of the text run, derived from <c>Kind</c>; the
    /// <c>Has…</c> flags tell whether each field arrived (is not null) — see
    /// <see cref="Apply"/>.</summary>
    [ObservableProperty] private Tone _nameTone;
    [ObservableProperty] private Tone _textTone;
    [ObservableProperty] private bool _hasPass;
    [ObservableProperty] private bool _hasRemark;
    [ObservableProperty] private bool _hasText;
    /// <summary>Which column the text run draws in: the left one only on an unseen
    /// stage, the right one otherwise.</summary>
    [ObservableProperty] private bool _textLeft;
    [ObservableProperty] private bool _textRight;
    /// <summary>The row's icon: ✓ past a station, ! past a station with a remark,
    /// ◷ upcoming, ⊘ unseen; <c>None</c> otherwise.</summary>
    [ObservableProperty] private CheckIconKind _rightIcon;
    /// <summary>Whether the row draws an icon: <see cref="RightIcon"/> is not
    /// <c>None</c>.</summary>
    [ObservableProperty] private bool _hasRightIcon;

    /// <summary>The row's value beside the icon: the pass time past a station (with its
    /// remark, when there is one), otherwise the stage's <see cref="Text"/>.</summary>
    [ObservableProperty] private string? _rightText;

    [ObservableProperty] private bool _isBand;
    [ObservableProperty] private bool _nameStrong;

    /// <summary>Asks the owner to fold or unfold this stage, if it is expandable.</summary>
    [RelayCommand]
    private void Toggle()
    {
        // Only the id is handed back; the owner decides the new fold state, and Expanded changes
        // only when the next model comes through Apply.
        if (Expandable) _toggle(Id);
    }

    /// <summary>Detail checks under this stage, in display order, matched to the model
    /// by key (<see cref="CheckRowModel.Key"/>) rather than by position.</summary>
    public ObservableCollection<RowVm> Rows { get; } = [];

    /// <summary>Whole rows under this stage, in model order, matched by key.</summary>
    public ObservableCollection<WholeRowVm> WholeRows { get; } = [];

    /// <summary>
    /// Every derived flag is recomputed from the model on each call, so a change of Kind never
    /// leaves a stale flag from the earlier kind. Calling it twice with the same model changes
    /// nothing.
    /// </summary>
    public void Apply(StageModel m)
    {
        Kind = m.Kind;
        Name = m.Name;
        Expandable = m.Expandable;
        Expanded = m.Expanded;
        PassText = m.PassText;
        PassIcon = m.PassIcon;
        RemarkText = m.RemarkText;
        Text = m.Text;

        IsNow = m.Kind == StageKind.Now;
        IsUnseen = m.Kind == StageKind.Unseen;
        IsWhole = m.Kind == StageKind.Whole;
        // Plain stays plain, so its name is marked by NameStrong below instead of by colour.
        NameTone = m.Kind is StageKind.Now ? Tone.Accent : Tone.Text;
        TextTone = m.Kind == StageKind.Unseen ? Tone.Warning : Tone.Accent;
        // A null field hides its part of the card, while an empty string still shows it.
        HasPass = m.PassText != null;
        HasRemark = m.RemarkText != null;
        HasText = m.Text != null;
        TextLeft = m.Kind == StageKind.Unseen;
        // Exactly one of TextLeft and TextRight is true, so the text run is always drawn in a
        // single column.
        TextRight = !TextLeft;

        IsBand = m.Kind == StageKind.Plain;
        // The band's name is the section heading: strong, not blue.
        NameStrong = m.Kind == StageKind.Plain;
        HasChevron = m.Kind is StageKind.Now or StageKind.Whole;

        (RightIcon, RightText) = m.Kind switch
        {
            // A remark turns the ✓ into a ! and rides after the pass time.
            StageKind.Past or StageKind.PastGroup
                when m.PassText != null
                => m.RemarkText is { } remark
                    ? (CheckIconKind.Remark, m.PassText + " · " + remark)
                    : (CheckIconKind.Passed, m.PassText),
            StageKind.Upcoming => (CheckIconKind.Upcoming, m.Text),
            StageKind.Unseen => (CheckIconKind.NotApplicable, m.Text),
            _ => (CheckIconKind.None, m.Text),
        };
        // Must follow the switch, since it reads the RightIcon just assigned there.
        HasRightIcon = RightIcon != CheckIconKind.None;

        // Foldable and CheckCount raise no change notice, so a binding that reads them only
        // updates when something else makes it read again.
        Foldable = m.Foldable;
        CheckCount = m.CheckCount;
        // Rows are matched by key, so a check that keeps its key keeps its view model and only has
        // Apply run on it, while a check whose key is new gets a fresh row that is filled at once.
        ChecksViewModel.Sync(Rows, m.Rows, x => x.Key, v => v.Key,
            x => new RowVm { Key = x.Key }, (v, x) => v.Apply(x));
        ChecksViewModel.Sync(WholeRows, m.WholeRows, x => x.Key, v => v.Key,
            x => new WholeRowVm { Key = x.Key }, (v, x) => v.Apply(x));
    }
}

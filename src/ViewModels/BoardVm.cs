/*
 * Holds the display state of one checkpoint board as a flat set of fields and has no logic of its
 * own. CommunityToolkit.Mvvm's source generator turns each [ObservableProperty] field into a
 * public property that raises PropertyChanged when it is given a new value, so a bound view
 * refreshes as other code assigns them. The fields fall into state flags, a label, title and text,
 * brushes and shape, value rows, a right-side info block, a timer and a lost-link block.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdaTec.ViewModels;

/// <summary>Display model for a checkpoint board.</summary>
public partial class BoardVm : ObservableObject
{
  /// <summary>
  /// The class must stay partial so the generator can add the matching property for each field, for
  /// example Kind for _kind.
  /// </summary>
  [ObservableProperty] private BoardKind _kind;
  [ObservableProperty] private bool _isNoSim;
  [ObservableProperty] private bool _isNotStarted;
  [ObservableProperty] private bool _isCalm;
  [ObservableProperty] private bool _isDeviation;
  [ObservableProperty] private bool _isRemark;
  [ObservableProperty] private bool _isDeadline;
  [ObservableProperty] private bool _isSummary;
  [ObservableProperty] private bool _isLinkLost;
  [ObservableProperty] private bool _hasPlug;
  [ObservableProperty] private bool _hasDivider;
  [ObservableProperty] private bool _hasLabel;
  [ObservableProperty] private bool _labelSmallIcon;
  [ObservableProperty] private CheckIconKind _labelIcon;
  [ObservableProperty] private string _labelWord;
  [ObservableProperty] private Tone _labelTone;
  [ObservableProperty] private bool _labelWordStrong;
  [ObservableProperty] private string _labelStage;
  /// <summary>
  /// Only Title starts as an empty string. Every other string field starts null until it is
  /// assigned.
  /// </summary>
  [ObservableProperty] private string _title = "";
  [ObservableProperty] private string _text;
  [ObservableProperty] private bool _hasText;
  /// <summary>
  /// In Avalonia a null brush paints nothing, so these stay invisible until set.
  /// </summary>
  [ObservableProperty] private IBrush? _background;
  [ObservableProperty] private IBrush? _borderBrush;
  [ObservableProperty] private IBrush? _dividerBrush;
  [ObservableProperty] private IBrush? _plugBrush;
  /// <summary>
  /// A single value gives all four corners the same radius of 20.
  /// </summary>
  [ObservableProperty] private CornerRadius _corner = new(20);
  [ObservableProperty] private bool _tinted;
  [ObservableProperty] private bool _hasBorder;
  [ObservableProperty] private string _rightCaptionCaps;
  [ObservableProperty] private string _titleCaps;
  [ObservableProperty] private bool _labelStrong;
  /// <summary>
  /// This collection is get-only, so its contents are changed in place. It signals edits through
  /// CollectionChanged rather than PropertyChanged.
  /// </summary>
  public ObservableCollection<SummaryLineVm> SummaryLines { get; } = [];
  /// <summary>
  /// Each Has flag is a separate property. Setting the caption, value or unit after it does not
  /// change the flag.
  /// </summary>
  [ObservableProperty] private bool _hasValues;
  [ObservableProperty] private string _nowCaption;
  [ObservableProperty] private string _nowValue;
  [ObservableProperty] private string _nowUnit;
  [ObservableProperty] private bool _hasLimit;
  [ObservableProperty] private string _limitCaption;
  [ObservableProperty] private string _limitValue;
  [ObservableProperty] private string _limitUnit;
  [ObservableProperty] private bool _hasCtx;
  [ObservableProperty] private string _ctxCaption;
  [ObservableProperty] private string _ctxValue;
  [ObservableProperty] private string _ctxUnit;
  [ObservableProperty] private bool _hasRightInfo;
  [ObservableProperty] private string _rightCaption;
  [ObservableProperty] private string _rightTitle;
  [ObservableProperty] private string _rightText;
  [ObservableProperty] private bool _hasTimer;
  [ObservableProperty] private string _timer;
  [ObservableProperty] private string _timerUnit;
  [ObservableProperty] private string _timerCaption;
  [ObservableProperty] private double _timerFraction;
  [ObservableProperty] private bool _hasTrack;
  [ObservableProperty] private string _bigNumber;
  [ObservableProperty] private string _bigSuffix;
  [ObservableProperty] private bool _showConnect;
  [ObservableProperty] private bool _hasExtra;
  [ObservableProperty] private bool _hasLost;
  [ObservableProperty] private string _lostCaption;
  [ObservableProperty] private string _lostTimer;
} // BoardVm

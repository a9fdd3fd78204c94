/*
 * Plain observable state holders with no logic of their own. The CommunityToolkit generator turns
 * each underscored field into a public property that raises change notifications, so bound views
 * refresh whenever a value is assigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdaTec.ViewModels;

public partial class CounterVm : ObservableObject {
	[ObservableProperty] private CheckIconKind _icon;
	/// <summary>
	/// Count is kept as display text rather than a number, and starts empty instead of null.
	/// </summary>
	[ObservableProperty] private string _count = "";
	[ObservableProperty] private string _word = "";
}

public partial class CockpitVm : ObservableObject {
	[ObservableProperty] private bool _isTitle;
	[ObservableProperty] private string _name = "";
	[ObservableProperty] private string _state = "";
	/// <summary>
	/// IsOn, IsOff and IsNoData are independent flags, and nothing here keeps them exclusive.
	/// </summary>
	[ObservableProperty] private bool _isOn;
	[ObservableProperty] private bool _isOff;
	[ObservableProperty] private bool _isNoData;
	[ObservableProperty] private Tone _stateTone;
	[ObservableProperty] private bool _isWarn;
}

public partial class ExtraVm : ObservableObject {
	[ObservableProperty] private string _text = "";
	[ObservableProperty] private string _chipNumber = "";
	[ObservableProperty] private string _chipUnit = "";
}

public partial class SummaryLineVm : ObservableObject {
	[ObservableProperty] private CheckIconKind _icon;
	[ObservableProperty] private ExtraKind _glyph;
	[ObservableProperty] private string _count = "";
	[ObservableProperty] private string _word = "";
}

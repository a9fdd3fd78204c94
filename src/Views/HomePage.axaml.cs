/*
 * Decides how far to collapse the home page's work area so its content fits the available height,
 * and splits journal lines for display. On each layout pass Squeeze adds up the measured heights
 * of the area's children, picks a level from 0 to 3 and turns it into style classes on Work.
 * LogLineParts supplies converters that split a line into a time stamp and a message, and flag
 * warning lines.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using ValdaTec.ViewModels;

namespace ValdaTec.Views;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Last chosen level and compact flag. The classes are only reset when one of them changes.
    /// </summary>
    private int _level;
    private bool _compact;
    private const double LogHeader = 30;
    private const double LogGap = 10;
    private const double LogLine = 16;

    public HomePage()
    {
        InitializeComponent();
        LayoutUpdated += (_, _) => Squeeze();
    }

    /// <summary>
    /// Last measured fuel row and instrument heights, at index 0 for a normal window and 1 for a
    /// low one. The literals are used until that part is measured while visible.
    /// </summary>
    private readonly double[] _fuelH = [191, 162], _instH = [103, 87];
    private readonly Dictionary<Control, double> _bannerH = new();

    internal string SqueezeNumbers { get; private set; } = "";

    private void Squeeze()
    {
        if (DataContext is not MainViewModel vm || !Work.IsVisible || Work.Bounds.Height <= 0) return;
        // Record each measurement against the column it came from.
        int col = vm.IsLowWindow ? 1 : 0;
        if (FuelRow.IsEffectivelyVisible) _fuelH[col] = FuelRow.DesiredSize.Height;
        if (Instruments.IsEffectivelyVisible) _instH[col] = InstrumentsSlot.DesiredSize.Height;
        // Banner heights are taken from the last pass that was not compact.
        double bannersH = 0;
        foreach (Control c in Banners.Children)
            if (c.IsVisible)
            {
                // Cached only outside compact mode, so the estimate keeps full-size banner heights
                // after the compact class shrinks them.
                if (!_compact) _bannerH[c] = c.DesiredSize.Height;
                bannersH += _bannerH.TryGetValue(c, out var h) ? h : c.DesiredSize.Height;
            }
        double cells = bannersH;
        foreach (Control c in Work.Children)
            if (c != Banners && c != FuelRow && c != InstrumentsSlot && c != Journal && c.IsVisible)
                cells += c.DesiredSize.Height;
        int journalLines = vm.ShowJournalLines ? (vm.IsLowWindow ? 2 : 1) : 0;
        double jn = Journal.Padding.Top + Journal.Padding.Bottom + LogHeader + journalLines * 26;
        double inst = vm.ShowInstruments ? _instH[col] : 0;
        double row = _fuelH[col];
        // The half pixel absorbs rounding. Example: blocks 300, instruments 100, row 150 and
        // journal 60 need 610 in 500.5, which does not fit. Without the row they need 460, which
        // fits, so the level is 1.
        double client = Work.Bounds.Height + 0.5;
        int level = cells + inst + row + jn <= client ? 0
                  : cells + inst + jn <= client ? 1
                  : cells + jn <= client ? 2 : 3;
        SqueezeNumbers = $"нужно: блоки {cells:0} + приборы {inst:0} + ряд {row:0} + журнал {jn:0}, есть {client - 0.5:0}";
        bool up = vm.ShowInProgress;
        // While work is in progress, compact mode already starts at level 2 and squeeze2 is never
        // set.
        bool compact = up ? level >= 2 : level >= 3;
        if (level == _level && compact == _compact) return;
        _level = level; _compact = compact;
        Work.Classes.Set("squeeze1", level >= 1);
        Work.Classes.Set("squeeze2", level >= 2 && !up);
        Work.Classes.Set("compact", compact);
    }
}

// Splits a journal line into its time stamp and message, and flags warnings.
public static class LogLineParts
{
    private const int TimeLen = 8;
    /// <summary>
    /// Needs colons at indexes 2 and 5 and more than nine characters, so Time can take the first
    /// eight and Text everything from index 9.
    /// </summary>
    private static bool HasTime(string? s) => s is { Length: > 9 } && s[2] == ':' && s[5] == ':';
    public static readonly FuncValueConverter<string?, string> Time = new(s => HasTime(s) ? s![..TimeLen] : "");
    public static readonly FuncValueConverter<string?, string> Text = new(s => HasTime(s) ? s![9..].TrimStart() : s ?? "");
    /// <summary>
    /// False for null, for an empty string and for a lone dash.
    /// </summary>
    public static readonly FuncValueConverter<string?, bool> HasValue = new(s => !string.IsNullOrEmpty(s) && s != "—");
    public static readonly FuncValueConverter<string?, bool> IsWarn = new(s =>
    {
        var t = HasTime(s) ? s![9..].TrimStart() : s ?? "";
        return t.StartsWith('⚠') || t.StartsWith('✗');
    });
}

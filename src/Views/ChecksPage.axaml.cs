using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using ValdaTec.Controls;
using ValdaTec.Localization;
using ValdaTec.ViewModels;

namespace ValdaTec.Views;

public partial class ChecksPage : UserControl
{
    private FoldStackPanel? _stages;

    public ChecksPage()
    {
        InitializeComponent();
        // The stage column's height is the fold budget; the panel folds past stages from the bottom.
        StageHost.SizeChanged += (_, e) =>
        {
            if (StageList.ItemsPanelRoot is not FoldStackPanel p) return;
            if (_stages != p)
            {
                _stages = p;
                p.FoldedChanged += f => Dispatcher.UIThread.Post(() => ShowFold(f));
            }
            p.Budget = e.NewSize.Height;
        };
    }

    /// <summary>The "+N more" row under the stages: hidden stages and the checks they hold.</summary>
    private void ShowFold(FoldStackPanel p)
    {
        var (hidden, items, _) = p.Folded;
        FoldRow.IsVisible = hidden > 0;
        FoldRow.Text = hidden > 0
            ? Loc.T("checks.stage.more", ("count", hidden)) + " · " + Loc.T("checks.count.checks", ("count", items))
            : "";
    }
}

/// <summary>A check icon as a plain glyph: ✓ passed, ! deviation or remark, ◷ upcoming or clock,
/// ⊘ not applicable, ● being checked, ○ soft; nothing for None.</summary>
public sealed class CheckGlyph : IValueConverter
{
    public static readonly CheckGlyph Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        CheckIconKind.Passed => "✓",
        CheckIconKind.Deviation or CheckIconKind.Remark => "!",
        CheckIconKind.Upcoming or CheckIconKind.Clock => "◷",
        CheckIconKind.NotApplicable => "⊘",
        CheckIconKind.Judged => "●",
        CheckIconKind.Soft => "○",
        _ => "",
    };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

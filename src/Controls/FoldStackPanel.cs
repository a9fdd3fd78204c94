using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Utilities;

namespace ValdaTec.Controls;

/// <summary>
/// Single-column stack that progressively collapses from the BOTTOM into one "+N more" row
/// so the first <see cref="Budget"/> height always survives fully. <see cref="Folded"/> is
/// (hidden row count, their total checklist count, true fold vs overflow-scroll fallback) and
/// <see cref="FoldedChanged"/> fires when it moves. <see cref="Budget"/> = +Inf degrades to
/// a plain stack: all children keep / resume full height.
///
/// Hidden rows are NOT removed from the tree. They arrange at height 0 and are clipped.
/// </summary>
public class FoldStackPanel : Panel
{
    public static readonly StyledProperty<double> BudgetProperty =
        AvaloniaProperty.Register<FoldStackPanel, double>(nameof(Budget), double.PositiveInfinity);

    /// <summary>Estimated height of the "+N more" row this panel hosts; one row's height is
    /// reserved for it before any child is kept.</summary>
    public static readonly StyledProperty<double> FoldRowHeightProperty =
        AvaloniaProperty.Register<FoldStackPanel, double>(nameof(FoldRowHeight), 42);

    static FoldStackPanel()
    {
        AffectsMeasure<FoldStackPanel>(BudgetProperty, FoldRowHeightProperty);
    }

    public double Budget { get => GetValue(BudgetProperty); set => SetValue(BudgetProperty, value); }
    public double FoldRowHeight { get => GetValue(FoldRowHeightProperty); set => SetValue(FoldRowHeightProperty, value); }
    public (int Hidden, int HiddenItems, bool Folded) Folded { get; private set; }
    public event Action<FoldStackPanel>? FoldedChanged;

    private bool[] _hidden = Array.Empty<bool>();

    public FoldStackPanel()
    {
        Children.CollectionChanged += (_, _) =>
        {
            // Idempotent clipping.
            foreach (var c in Children) c.ClipToBounds = true;
        };
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = Children;
        bool[] hidden = new bool[children.Count];
        double width = 0, need = 0;
        double[] h = new double[children.Count];
        for (int i = 0; i < children.Count; i++)
        {
            // Infinite height gives each child its natural height, which the fold decision
            // compares against the budget.
            children[i].Measure(new Size(availableSize.Width, double.PositiveInfinity));
            h[i] = children[i].DesiredSize.Height;
            width = Math.Max(width, children[i].DesiredSize.Width);
            need += h[i];
        }

        double budget = Budget;
        bool fits = true;
        // Budget of zero, negative or infinite, or content within half a pixel of it, skips
        // folding entirely.
        if (!double.IsInfinity(budget) && budget > 0 && need > budget + 0.5)
        {
            // Fold from the bottom. The fold row is charged from the budget; index 0
            // is never folded, so it counts regardless.
            double keep = budget - FoldRowHeight;
            for (int i = 0; i < children.Count; i++)
            {
                if (!IsFoldable(children[i], i)) keep -= h[i];
            }
            // False when the fold row plus unfoldable rows alone exceed the budget; Folded then
            // reports that overflow case.
            fits = keep >= -0.5;
            bool folding = false;
            for (int i = 0; i < children.Count; i++)
            {
                if (!IsFoldable(children[i], i)) continue;
                // Once one row folds, every row after it folds too (bottom of the stack up).
                if (!folding && h[i] <= keep + 0.5) { keep -= h[i]; continue; }
                folding = true;
                hidden[i] = true;
            }
            // Exactly one hidden row is not worth a fold row: restore it if it fits in its place.
            int solo = Array.IndexOf(hidden, true);
            // The lone row may use the reserved fold-row space as well, e.g. keep 10 plus fold row
            // 42 lets a 50-high row stay.
            if (solo >= 0 && Array.IndexOf(hidden, true, solo + 1) < 0 && h[solo] <= keep + FoldRowHeight + 0.5)
                hidden[solo] = false;
        }

        double total = 0;
        int hiddenRows = 0, hiddenItems = 0;
        for (int i = 0; i < children.Count; i++)
        {
            if (hidden[i])
            {
                hiddenRows++;
                // Rows whose data context isn't IFoldable add nothing to the hidden item count.
                hiddenItems += (children[i].DataContext as IFoldable)?.CheckCount ?? 0;
            }
            else total += h[i];
        }
        // Arrange reads this snapshot, so it always matches the last measure.
        _hidden = hidden;
        // Publish on change; the overflow state depends on the available size, so it must be
        // able to toggle back when the window grows.
        var folded = (hiddenRows, hiddenItems, fits);
        if (Folded != folded) { Folded = folded; FoldedChanged?.Invoke(this); }
        // Hidden rows add no height, so the panel shrinks by exactly their sum.
        return new Size(width, total);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double y = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            var c = Children[i];
            // The length check covers children added after the last measure; they keep full
            // height.
            double ch = i < _hidden.Length && _hidden[i] ? 0 : c.DesiredSize.Height;
            c.Arrange(new Rect(0, y, finalSize.Width, ch));
            y += ch;
        }
        return finalSize;
    }

    /// <summary>
    /// Index 0 is never foldable, so the top row always stays visible.
    /// </summary>
    private static bool IsFoldable(Control c, int index) =>
        index > 0 && c.DataContext is IFoldable f && f.Foldable;
}

using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace ValdaTec.Overlay;

public partial class OverlayView : UserControl
{
    public const double CardWidth = 520;
    public static readonly CornerRadius CardRadius = new(20);
    /// <summary>
    /// Present waits this long plus 30 ms before removing old cards, so changing it moves both the
    /// fade and the removal.
    /// </summary>
    public static readonly System.TimeSpan CrossfadeTime = System.TimeSpan.FromMilliseconds(150);
    public static readonly Easing EaseOut = new SplineEasing(0.23, 1, 0.32, 1);

    public OverlayView()
    {
        // Named parts such as Base and Stack only exist after this call, and SetMaterial uses
        // Base.
        InitializeComponent();
        // Default material until the host reports what the OS supports.
        SetMaterial(OverlayPalette.GlassFor(1, false));
    }

    /// <summary>Applies the card's material: the Onyx surface at the glass's
    /// alpha, the drop shadow only when there is no blur, and the small-text
    /// brush that suits the material.</summary>
    public void SetMaterial(Glass g)
    {
        // Surface is fully opaque; the glass alpha is applied as the brush opacity, e.g. 0.6 at
        // level 2.
        Base.Background = new ImmutableSolidColorBrush(OverlayPalette.Surface, g.Alpha);
        // Over blur the card carries no drop shadow.
        Base.BoxShadow = g.Blur ? default : OverlayPalette.PopShadow;
        // Stored as a resource so card text bound to SmallTextKey updates when the material
        // changes.
        Resources[OverlayPalette.SmallTextKey] = OverlayPalette.SmallText(g);
    }

    /// <summary>Swaps the visible card: the new one fades in while the old one
    /// fades out, and only once it has gone is it removed. Without animation
    /// the new card simply replaces the old one.</summary>
    public void Present(Control content, bool animate)
    {
        // A snapshot of the current cards, taken before the new one is added, so only these are
        // faded out and removed later.
        var old = Stack.Children.ToList();
        if (!animate)
        {
            Stack.Children.Clear();
            content.Transitions = null;
            content.Opacity = 1;
            Stack.Children.Add(content);
            return;
        }
        // Opacity is set to 0 before the transition is attached so the new card starts hidden
        // rather than animating from 1.
        content.Opacity = 0;
        content.Transitions = Fade();
        Stack.Children.Add(content);
        foreach (var c in old)
        {
            c.Transitions = Fade();
            c.Opacity = 0;
        }
        // Raising opacity on a later render pass lets the transition see the change from 0 and
        // actually animate the fade-in.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => content.Opacity = 1, Avalonia.Threading.DispatcherPriority.Render);
        DispatcherTimer.RunOnce(() =>
        {
            // The extra 30 ms lets the fade-out finish before a card leaves the panel.
            foreach (var c in old) Stack.Children.Remove(c);
        }, CrossfadeTime + System.TimeSpan.FromMilliseconds(30));
    }

    public void Clear() => Stack.Children.Clear();

    /// <summary>The currently shown card — the one every animation addresses.</summary>
    public Control? Current => Stack.Children.Count > 0 ? Stack.Children[^1] : null;

    private static Avalonia.Animation.Transitions Fade() => [
        new DoubleTransition { Property = Visual.OpacityProperty, Duration = CrossfadeTime },
    ];
}

/// <summary>Stacks its children on each other and gives them the parent's
/// width while each keeps its own height — the host for card crossfades, so a
/// new card fades in over the old one instead of being stacked below it.</summary>
public sealed class CrossfadePanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var c in Children) c.Measure(availableSize);
        // The panel takes the height of the last child, the current card, so the card sizes to
        // what is showing.
        return Children.Count > 0 ? Children[^1].DesiredSize : default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var c in Children)
            c.Arrange(new Rect(0, 0, finalSize.Width, System.Math.Max(c.DesiredSize.Height, 0)));
        return finalSize;
    }
}

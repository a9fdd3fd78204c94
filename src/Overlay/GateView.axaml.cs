using Avalonia.Controls;
using Avalonia.Media;
namespace ValdaTec.Overlay;
/// <summary>One gate event card: status icon, title, decision badge and
/// detail.</summary>
public partial class GateView : UserControl, IOverlayCard
{
    public GateView()
    {
        InitializeComponent();
    }
    public GateView(GateCard card) : this()
    {
        Apply(card);
    }
    /// <summary>
    /// Binds the card: badge tone, status icon, title, decision and details.
    /// </summary>
    public void Apply(GateCard c)
    {
        var (fill, stroke) = OverlayPalette.Pill(c.Tone);
        Badge.Background = fill;
        Glyph.Stroke = stroke;
        Glyph.Data = c.Stabilized ? Check : Alert;
        Title.Text = c.Title;
        Decision.Text = c.Decision;
        Details.Text = c.Details;
    }
    /// <summary>First phase: holds the badge at a reduced scale until
    /// <see cref="Reveal"/>.</summary>
    public void Hold(Control before)
    {
        // The flag lets Reveal animate only when a hold actually happened, so a Reveal without a
        // Hold does nothing.
        _badge = true;
        OverlayMotion.Hold(Badge, 0, OverlayMotion.Scale(0.92));
    }
    /// <summary>Second phase: a held badge animates back to scale 1.0.</summary>
    public void Reveal()
    {
        if (_badge)
        {
            OverlayMotion.Play(Badge, OverlayMotion.Scale(1), BadgeMs);
        }
        // Cleared unconditionally, so a second Reveal does not replay the animation.
        _badge = false;
    }
    private const int BadgeMs = 200;
    private bool _badge;
    // Status icon: "check" once the card is stabilized, "alert" otherwise.
    private static readonly Geometry Check =
        Geometry.Parse("M7 14.5 L12 19.5 L21 9.5");
    private static readonly Geometry Alert = Geometry.Parse(
        "M14 5 L24 22.5 H4 Z M14 11.5 V15.5 M14 18.8 V18.82");
}

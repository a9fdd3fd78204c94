using Avalonia.Controls;

namespace ValdaTec.Overlay;

/// <summary>The summary card: a grade badge tinted by its tone, the score and
/// the details.</summary>
public partial class SummaryView : UserControl, IOverlayCard
{
    /// <summary>
    /// Length of the badge scale-up in milliseconds.
    /// </summary>
    private const int BadgeMs = 200; // --mo-2
    private bool _badge;

    public SummaryView()
    {
        InitializeComponent();
    }

    public SummaryView(SummaryCard card) : this() => Apply(card);

    public void Apply(SummaryCard c)
    {
        var (bg, fg) = OverlayPalette.Pill(c.GradeTone);
        Badge.Background = bg;
        Grade.Foreground = fg;
        Grade.Text = c.Grade;
        Score.Text = c.Score;
        Details.Text = c.Details;
    }

    /// <summary>Holds the badge slightly shrunk until Reveal scales it back
    /// to full size.</summary>
    public void Hold(Avalonia.Controls.Control? before)
    {
        // Marks that Reveal has a held badge to play; without Hold, Reveal does nothing.
        _badge = true;
        // The badge starts at 0.92 scale so Reveal can grow it to full size.
        OverlayMotion.Hold(Badge, 0, OverlayMotion.Scale(0.92));
    }

    public void Reveal()
    {
        if (_badge) OverlayMotion.Play(Badge, OverlayMotion.Scale(1), BadgeMs);
        // Cleared after playing so a second Reveal does not replay the scale-up.
        _badge = false;
    }
}

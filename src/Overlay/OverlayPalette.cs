using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ValdaTec.Overlay;

/// <summary>The overlay's look: one dark "glass" card with Manrope and
/// JetBrains Mono type, verdict colours, and pill badges that are a quiet
/// tint of their own colour.</summary>
public static class OverlayPalette
{
    // ── Typography: Manrope and JetBrains Mono, with the default font where those files are not
    // bundled (they are not in this repository).
    public static readonly FontFamily Sans = new("avares://ValdaTec/Assets/Fonts#Manrope, $Default");
    /// <summary>
    /// Mono is declared alongside Sans so every overlay type face resolves from the same embedded
    /// font asset.
    /// </summary>
    public static readonly FontFamily Mono = new("avares://ValdaTec/Assets/Fonts#JetBrains Mono, $Default");

    // ── The verdict system.
    public static readonly IBrush Success = Brush(0xFF6FD35A); // --pass
    /// <summary>
    /// Fg is the default text colour and also what Tone returns for any tone outside the three
    /// verdicts.
    /// </summary>
    public static readonly IBrush Fg = Brush(0xFFEEF0F3);
    public static readonly IBrush Warning = Brush(0xFFE6C77A); // --warn
    public static readonly IBrush Danger = Brush(0xFFFF8A80); // --fail
    public static readonly IBrush Faint = Brush(0xFF5D636F); // --fg-muted
    /// <summary>
    /// Alpha 0xC7 is about 0.78 of full, which is where the "78" comes from; SmallText uses it over
    /// blur.
    /// </summary>
    public static readonly IBrush Fg78 = Brush(0xC7EEF0F3); // --fg-secondary
    /// <summary>
    /// Alpha 0x17 is about 0.09, so the edge hairline is barely visible on the dark card.
    /// </summary>
    public static readonly IBrush Hairline = Brush(0x17FFFFFF); // --line

    // Pill badges are faint tints of their verdict's own hue behind the full colour.
    public static readonly IBrush PillGreenBg = Brush(0x246FD35A); // --pass @0.14
    /// <summary>
    /// Each pill text colour is a lighter shade of its verdict hue so it stays readable over its
    /// own 0x24 (about 0.14 alpha) tint.
    /// </summary>
    public static readonly IBrush PillGreenFg = Brush(0xFF97DF87);
    public static readonly IBrush PillYellowBg = Brush(0x24E6C77A); // --warn @0.14
    public static readonly IBrush PillYellowFg = Brush(0xFFECD38F);
    public static readonly IBrush PillRedBg = Brush(0x24FF8A80); // --fail @0.14
    public static readonly IBrush PillRedFg = Brush(0xFFFFAEA6);
    /// <summary>
    /// The grey pill pairs with Fg78 text in Pill; it has no separate text brush.
    /// </summary>
    public static readonly IBrush PillGreyBg = Brush(0x245D636F); // neutral chrome
    public const string SmallTextKey = "OverlaySmallText";

    /// <summary>The segment brushes in order: success, faint, warning, danger.</summary>
    public static readonly IBrush[] Segment = [Success, Faint, Warning, Danger];

    // ── The card: Onyx surface under a faint top-to-bottom sheen.
    public static readonly Color Surface = Color.FromRgb(0x1C, 0x1F, 0x25);

    /// <summary>
    /// The sheen fades from about 0.05 white at the top to about 0.03 at the bottom, drawn over the
    /// Surface tint.
    /// </summary>
    public static readonly IBrush GlassSheen = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromUInt32(0x0DFFFFFF), 0),
            new GradientStop(Color.FromUInt32(0x08FFFFFF), 1),
        },
    }.ToImmutable();
    /// <summary>
    /// An inset one-pixel white line at about 0.06 alpha lights the top edge of the card.
    /// </summary>
    public static readonly BoxShadows TopLight = BoxShadows.Parse("inset 0 1 0 0 #0FFFFFFF");
    public static readonly BoxShadows PopShadow =
        BoxShadows.Parse("0 12 32 -12 #D9000000, 0 0 0 1 #0F38BDF8");

    /// <summary>The material for a transparency level, clamped to 0–2. Level 0
    /// uses blur at 0.75 alpha where the OS can provide it and a near-opaque
    /// 0.9 tint otherwise; level 1 is 0.75 and level 2 is 0.6, both without blur.</summary>
    public static Glass GlassFor(int level, bool blurAvailable) => Math.Clamp(level, 0, 2) switch
    {
        0 => blurAvailable ? new Glass(true, 0.75) : new Glass(false, 0.9),
        1 => new Glass(false, 0.75),
        _ => new Glass(false, 0.6),
    };

    /// <summary>The small-type brush for a material: slightly dimmer over blur.</summary>
    public static IBrush SmallText(Glass g) => g.Blur ? Fg78 : Fg;

    /// <summary>
    /// Tones other than the three verdicts fall back to plain foreground, never a verdict colour.
    /// </summary>
    public static IBrush Tone(VerdictTone tone) => tone switch
    {
        VerdictTone.Success => Success,
        VerdictTone.Warning => Warning,
        VerdictTone.Danger => Danger,
        _ => Fg,
    };

    /// <summary>(background, text) for a pill's three tones — a quiet tint of
    /// the verdict's own hue. Any other tone is a neutral chrome pill, never a
    /// verdict colour.</summary>
    public static (IBrush Bg, IBrush Fg) Pill(VerdictTone tone) => tone switch
    {
        VerdictTone.Success => (PillGreenBg, PillGreenFg),
        VerdictTone.Warning => (PillYellowBg, PillYellowFg),
        VerdictTone.Danger => (PillRedBg, PillRedFg),
        _ => (PillGreyBg, Fg78),
    };

    /// <summary>
    /// All brushes are immutable so the shared static instances can be used by every view without
    /// being changed.
    /// </summary>
    private static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(Color.FromUInt32(argb));
}

/// <summary>The card's material: whether the OS blur shows through, and the
/// alpha of the Onyx surface tint on top of it.</summary>
public readonly record struct Glass(bool Blur, double Alpha);

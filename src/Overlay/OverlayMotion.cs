using Avalonia;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Media.Transformation;

namespace ValdaTec.Overlay;

/// <summary>
/// The overlay's card entrance, kept apart so it can be read on its own. A card
/// <see cref="Hold"/>s at the pose it was announced from before showing, then
/// <see cref="Play"/>s to the resting pose, so it slides and fades in
/// instead of popping up at its resting place.
///
/// <para>
/// The two are separate calls, and that is a constraint rather than a choice. Setting
/// <c>Opacity</c> and a transform and then assigning <c>Transitions</c> leaves the card invisible:
/// the values were queued, but never settled into a timing, so nothing starts. So
/// <see cref="Hold"/> settles the from-state first and <see cref="Play"/> changes it only
/// afterwards.
/// </para>
/// </summary>
internal static class OverlayMotion
{
    /// <summary>Offset by (<paramref name="x"/>, <paramref name="y"/>) pixels. 0, 0 is unmoved.</summary>
    public static ITransform Translate(double x, double y)
    {
        // One operation is expected, so the builder is sized for one.
        var b = TransformOperations.CreateBuilder(1);
        b.AppendTranslate(x, y);
        return b.Build();
    }

    /// <summary>Scaled by <paramref name="k"/> about the control's centre, which Avalonia defaults to.</summary>
    public static ITransform Scale(double k)
    {
        var b = TransformOperations.CreateBuilder(1);
        b.AppendScale(k, k);
        return b.Build();
    }

    /// <summary>Show at <paramref name="opacity"/> and <paramref name="from"/>, with no animation.</summary>
    public static void Hold(Visual v, double opacity, ITransform from)
    {
        // Clearing the transitions first makes these assignments apply instantly instead of
        // animating from the previous pose.
        v.Transitions = null;
        v.Opacity = opacity;
        v.RenderTransform = from;
    }

    /// <summary>Glide to full opacity and the resting pose, with slack. Runs off whatever <see cref="Hold"/> set.</summary>
    public static void Play(Visual v, ITransform to, int ms, int delayMs = 0)
    {
        // The same duration, delay and easing drive both the transform and the opacity, so the
        // slide and the fade finish together.
        var dur = TimeSpan.FromMilliseconds(ms);
        var delay = TimeSpan.FromMilliseconds(delayMs);

        // The transitions are set before the target values; assigning the values first would jump
        // straight to them.
        v.Transitions =
        [
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = dur,
                Delay = delay,
                Easing = OverlayView.EaseOut,
            },
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = dur,
                Delay = delay,
                Easing = OverlayView.EaseOut,
            },
        ];

        // These changes happen with the transitions already in place, so they animate from the
        // values Hold set.
        v.Opacity = 1;
        v.RenderTransform = to;
    }
}

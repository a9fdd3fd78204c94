using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace ValdaTec.Overlay;

/// <summary>Карточка посадки. Слово вердикта и показатели входят вместе (Reveal),
/// маркеры шкал подъезжают к своим местам от левого края.</summary>
public partial class TouchdownView : UserControl, IOverlayCard
{
    /// <summary>Ход маркеров шкал; маркер G идёт с задержкой после FPM.</summary>
    private const int SweepMs = 400, SweepGDelayMs = 60;

    /// <summary>Подъём слова вердикта и проявление плашки с числом касаний.</summary>
    private const int PhraseMs = 200, PhraseDelayMs = 120, PillMs = 150;

    /// <summary>На сколько dip слово вердикта поднимается при появлении.</summary>
    private const double PhraseRiseDip = 4;

    /// <summary>Маркеры шкал — их двигает анимация появления.</summary>
    private Rectangle? _fpmMark, _gMark;
    private bool _sweep, _phrase, _pill;

    public TouchdownView() => InitializeComponent();

    public TouchdownView(TouchdownCard card) : this() => Apply(card);

    public void Apply(TouchdownCard c)
    {
        FpmValue.Text = c.FpmText;
        FpmValue.Foreground = OverlayPalette.Tone(c.FpmTone);
        // The returned marker is kept so Hold and Reveal can move it.
        _fpmMark = DrawScale(FpmScale, LandingVerdict.FpmBounds, LandingVerdict.Segment(c.FpmTone), c.FpmMarkerX);

        // G не измерено — «—» и подпись вместо шкалы.
        GValue.Text = c.GText ?? "—";
        GValue.Foreground = c.GMeasured ? OverlayPalette.Tone(c.GTone) : OverlayPalette.Faint;
        GScale.IsVisible = c.GMeasured;
        GUnmeasured.IsVisible = !c.GMeasured;
        // With no G measurement there is no marker, so Marks and Reveal skip G.
        _gMark = c.GMeasured
            ? DrawScale(GScale, LandingVerdict.GBounds, LandingVerdict.Segment(c.GTone), c.GMarkerX)
            : null;

        Phrase.Text = c.Phrase;
        Details.Text = c.Details;
        // An empty details string hides the line instead of leaving a blank row.
        Details.IsVisible = c.Details.Length > 0;
        BouncePill.IsVisible = c.TouchdownsText is not null;
        BounceText.Text = c.TouchdownsText ?? string.Empty;
    }

    /// <summary>Исходное состояние анимации: маркеры у левого края, слово ниже, плашка скрыта,
    /// если у предыдущей карточки её не было.</summary>
    public void Hold(Control? before)
    {
        // Markers and the verdict word animate only for the first card; a card replacing another
        // appears in place without the sweep.
        _sweep = _phrase = before is null;
        // The pill animates only if this card shows it and the previous card was not a touchdown
        // card already showing it, so a pill that stays on screen does not pop in again.
        _pill = BouncePill.IsVisible && before is not TouchdownView { BouncePill.IsVisible: true };
        if (_sweep)
            foreach (var m in Marks())
                OverlayMotion.Hold(m, 1, OverlayMotion.Translate(-Canvas.GetLeft(m), 0));
        if (_phrase) OverlayMotion.Hold(Phrase, 0, OverlayMotion.Translate(0, PhraseRiseDip));
        if (_pill) OverlayMotion.Hold(BouncePill, 0, OverlayMotion.Scale(0.95));
    }

    public void Reveal()
    {
        if (_sweep)
        {
            // Маркер G идёт следом за FPM.
            if (_fpmMark is { } fpm) OverlayMotion.Play(fpm, OverlayMotion.Translate(0, 0), SweepMs, 0);
            if (_gMark is { } g) OverlayMotion.Play(g, OverlayMotion.Translate(0, 0), SweepMs, SweepGDelayMs);
        }
        if (_phrase) OverlayMotion.Play(Phrase, OverlayMotion.Translate(0, 0), PhraseMs, PhraseDelayMs);
        if (_pill)
            OverlayMotion.Play(BouncePill, OverlayMotion.Scale(1), PillMs, _phrase ? PhraseDelayMs : 0);
        // Flags are cleared so a second Reveal without a new Hold plays nothing.
        _sweep = _phrase = _pill = false;
    }

    private IEnumerable<Rectangle> Marks()
    {
        if (_fpmMark is { } fpm) yield return fpm;
        if (_gMark is { } g) yield return g;
    }

    /// <summary>Рисует шкалу по отрезкам: активный непрозрачный, остальные приглушены,
    /// маркер поверх. Возвращает маркер — его двигает анимация.</summary>
    private static Rectangle DrawScale(Canvas canvas, double[] bounds, int active, double markerX)
    {
        // The canvas is cleared first, so calling Apply again redraws the scale instead of
        // stacking bars.
        canvas.Children.Clear();
        var segments = LandingVerdict.Segments(bounds);
        for (var i = 0; i < segments.Length; i++)
        {
            var bar = new Rectangle
            {
                Width = segments[i].W,
                Height = 4,
                RadiusX = 2, RadiusY = 2,
                Fill = OverlayPalette.Segment[i],
                Opacity = i == active ? 1 : 0.3,
            };
            Canvas.SetLeft(bar, segments[i].X);
            Canvas.SetTop(bar, 3);
            canvas.Children.Add(bar);
        }
        // The marker is added last so it draws over the bars.
        var marker = new Rectangle { Width = 2, Height = 10, RadiusX = 1, RadiusY = 1, Fill = OverlayPalette.Fg };
        Canvas.SetLeft(marker, markerX);
        canvas.Children.Add(marker);
        return marker;
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ValdaTec.Overlay;

/// <summary>Overall grade card: letter grade with its tone, the score text and a details line.</summary>
public sealed record SummaryCard(string Grade, VerdictTone GradeTone, string Score, string Details);

/// <summary>Approach gate card: tone, whether the approach was stabilized, title, decision, details
/// and the gate's sequence number.</summary>
public sealed record GateCard(VerdictTone Tone, bool Stabilized, string Title, string Decision, string Details, int Seq);

/// <summary>Touchdown card rendered on the overlay. FPM and G each carry their own text, tone and a
/// normalized marker position for the threshold bars; PhraseKey/Phrase give the short verdict and
/// Details the supporting line.</summary>
/// <param name="TouchdownsText">Touchdown count annotation; null when not available.</param>
/// <param name="LandingT">Evaluated flight's landing value shown in the card's footer.</param>
public sealed record TouchdownCard(string FpmText, VerdictTone FpmTone, double FpmMarkerX,
                                   string? GText, VerdictTone GTone, double GMarkerX,
                                   string PhraseKey, string Phrase, string Details, string? TouchdownsText, int LandingT)
{
    /// <summary>True when a G reading is present and the renderer should surface the G panel.</summary>
    public bool GMeasured => GText != null;
}

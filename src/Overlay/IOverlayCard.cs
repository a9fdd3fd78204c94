using Avalonia.Controls;

namespace ValdaTec.Overlay;

/// <summary>
/// A card the overlay presents in two steps: Hold sets the entrance's starting pose (knowing the
/// card it replaces, if any), Reveal plays it once the card is on screen.
/// </summary>
public interface IOverlayCard
{
    void Hold(Control? before);
    void Reveal();
}

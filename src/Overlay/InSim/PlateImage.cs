namespace ValdaTec.Overlay.InSim;

/// <summary>
/// Картинка карточки для плашки: PNG, размер в dip, масштаб рендера (<see cref="Scale"/>)
/// и поля вокруг карточки (<see cref="MarginDip"/>).
/// </summary>
public sealed record PlateImage(byte[] Png, double WidthDip, double HeightDip, double Scale, double MarginDip);

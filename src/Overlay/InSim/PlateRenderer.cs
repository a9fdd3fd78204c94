/*
 * Rasterizes a card into PNG for the in-sim plate. The content is wrapped in glass material,
 * padded by the shadow margin and attached to a reused host window. It is then laid out at its
 * natural size and drawn at Scale times 96 DPI. The PNG is returned with DIP size, scale and
 * margin.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ValdaTec.Overlay.InSim;

/// <summary>
/// Рисует карточку в PNG для плашки в симуляторе. Хост-окно создаётся один раз и
/// переиспользуется при каждом рендере.
/// </summary>
public sealed class PlateRenderer
{
    /// <summary>Множитель плотности относительно DIP.</summary>
    public const double Scale = 2;

    private Window? _host;

    /// <param name="content">Готовое содержимое карточки; оболочка строится внутри</param>
    public PlateImage Render(Control content, int opacityLevel)
    {
        var glass = OverlayPalette.GlassFor(opacityLevel, blurAvailable: false);
        // Returned as the image's margin, so clients know how much padding surrounds the card.
        double margin = OverlayWindow.ShadowDip;

        var overlay = new OverlayView { IsHitTestVisible = false };
        overlay.SetMaterial(glass);
        overlay.Present(content, animate: false);

        var shell = new Border { Padding = new Thickness(margin), Child = overlay };
        RenderOptions.SetTextRenderingMode(shell, TextRenderingMode.Antialias);

        var host = _host ?? (_host = new Window
        {
            WindowDecorations = WindowDecorations.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Width = 1,
            Height = 1,
        });
        host.Content = shell;
        try
        {
            // Measuring with infinite size gives the shell its natural size, which then fixes both
            // the arrange rect and the bitmap size.
            shell.Measure(Size.Infinity);
            var desired = shell.DesiredSize;
            shell.Arrange(new Rect(desired));

            // Rounded up so no edge is cropped: 150.3 DIP at Scale 2 gives 300.6, so 301 pixels.
            var pixelW = Math.Ceiling(desired.Width * Scale);
            var pixelH = Math.Ceiling(desired.Height * Scale);
            using var bmp = new RenderTargetBitmap(
                new PixelSize((int)pixelW, (int)pixelH),
                new Avalonia.Vector(96 * Scale, 96 * Scale));
            bmp.Render(shell);

            using var ms = new MemoryStream();
            bmp.Save(ms);
            return new PlateImage(ms.ToArray(), desired.Width, desired.Height, Scale, margin);
        }
        finally
        {
            // Хост переиспользуется: отвязываем содержимое
            host.Content = null;
        }
    }
}

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SkiaSharp;
using ValdaTec.Overlay;
using ValdaTec.Photos;

namespace ValdaTec.Capture;

/// <summary>
/// The screenshot hotkey's shot of the simulator window. On Windows the window is found among the
/// simulator processes and drawn by PrintWindow into a 32-bit DIB section; elsewhere there is no
/// capture. The pixels are then kept as a PNG in the flight's folder of the store.
/// </summary>
internal static class SimWindowCapture
{
    private const uint PwClientOnly = 1, PwRenderFullContent = 2;

    /// <summary>The simulator window's client area as top-down BGRA pixels, alpha opaque.</summary>
    internal static (byte[] Bgra, int Width, int Height) Capture()
    {
        if (!OperatingSystem.IsWindows()) throw new CaptureException(CaptureError.Unsupported);
        return CaptureWindow(FindSimWindow());
    }

    /// <summary>The one simulator process with a main window; none or several can't be captured.</summary>
    private static nint FindSimWindow()
    {
        var windows = OverlayNative.SimWindows();
        return windows.Count switch
        {
            0 => throw new CaptureException(CaptureError.CaptureFailed),
            1 => windows[0],
            _ => throw new CaptureException(CaptureError.Ambiguous),
        };
    }

    [SupportedOSPlatform("windows")]
    private static (byte[] Bgra, int Width, int Height) CaptureWindow(nint window)
    {
        if (!GetClientRect(window, out var rect) || rect.Right <= 0 || rect.Bottom <= 0)
            throw new CaptureException(CaptureError.CaptureFailed);
        int width = rect.Right, height = rect.Bottom;
        // A negative height makes the DIB top-down, the row order the PNG takes.
        var header = new BitmapInfoHeader { Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32 };
        var screen = GetDC(0);
        var memory = CreateCompatibleDC(screen);
        var dib = CreateDIBSection(screen, ref header, 0, out var bits, 0, 0);
        var old = dib != 0 ? SelectObject(memory, dib) : 0;
        try
        {
            if (dib == 0 || !PrintWindow(window, memory, PwClientOnly | PwRenderFullContent))
                throw new CaptureException(CaptureError.CaptureFailed);
            GdiFlush();
            var pixels = new byte[checked(width * height * 4)];
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            // All black is what a protected or not yet drawn window gives (as ToneMap.Convert
            // judges it); PrintWindow leaves alpha undefined, so it is made opaque.
            bool nonBlack = false;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                nonBlack |= (pixels[i] | pixels[i + 1] | pixels[i + 2]) != 0;
                pixels[i + 3] = 255;
            }
            if (!nonBlack) throw new CaptureException(CaptureError.ProtectedOrUnavailable);
            return (pixels, width, height);
        }
        finally
        {
            if (old != 0) SelectObject(memory, old);
            if (dib != 0) DeleteObject(dib);
            DeleteDC(memory);
            ReleaseDC(0, screen);
        }
    }

    /// <summary>
    /// Keeps top-down BGRA pixels as a new PNG of the flight: encoded into the store's ".png.tmp",
    /// the flight.json written, then the PNG published. A failed write is SaveFailed.
    /// </summary>
    internal static Guid Save(ScreenshotStore store, Guid sessionId, ScreenshotStore.FlightContext context,
        byte[] bgra, int width, int height)
    {
        var photoId = Guid.NewGuid();
        string? temp = null;
        try
        {
            temp = store.NewCapturePath(sessionId, photoId);
            using (var image = SKImage.FromPixelCopy(
                       new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque), bgra)
                   ?? throw new CaptureException(CaptureError.CaptureFailed))
            using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
            using (var file = File.Create(temp))
            {
                png.SaveTo(file);
            }
            store.SaveContext(sessionId, context);
            store.FinishCapture(sessionId, photoId);
            return photoId;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                if (temp != null) File.Delete(temp);
            }
            catch (Exception left) when (left is IOException or UnauthorizedAccessException) { }
            throw new CaptureException(CaptureError.SaveFailed);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint hWnd, nint hdc, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref BitmapInfoHeader info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();
}

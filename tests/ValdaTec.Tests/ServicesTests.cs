/*
 * Four independent checks of desktop services. ThemeChoice is checked for mapping between index
 * and id, ScreenshotStore with SimWindowCapture for writing raw captured pixels as a PNG,
 * PhotoEncoder for shrinking a PNG below MaxBytes, and CrashLog for folding repeated messages.
 */
using SkiaSharp;
using ValdaTec.Capture;
using ValdaTec.Config;
using ValdaTec.Photos;

namespace ValdaTec.Tests;

public class ServicesTests
{
    [Fact]
    public void ThemeChoiceRoundTripsIndexAndId()
    {
        // Indices 0 to 2 survive a round trip through an id.
        for (int i = 0; i < 3; i++) Assert.Equal(i, ThemeChoice.ToIndex(ThemeChoice.FromIndex(i)));
        // A leading space and a capital letter still map to index 2.
        Assert.Equal(2, ThemeChoice.ToIndex(" Dark"));
        // An unknown id and an out-of-range index both fall back to "system".
        Assert.Equal("system", ThemeChoice.Normalize("sepia"));
        Assert.Equal("system", ThemeChoice.FromIndex(7));
    }

    [Fact]
    public void CapturedPixelsAreSavedAsTheFlightsPng()
    {
        var store = new ScreenshotStore(Directory.CreateTempSubdirectory().FullName);
        var session = Guid.NewGuid();
        var context = new ScreenshotStore.FlightContext("VT123", "UUEE", "ULLI", false);
        // The buffer holds 4 × 3 pixels at 4 bytes each, 48 bytes in all.
        var bgra = new byte[4 * 3 * 4];
        // The bytes are in BGRA order (200, 100, 50, 255), so the decoded pixel below reads as
        // R=50, G=100, B=200.
        for (int i = 0; i < bgra.Length; i += 4) (bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]) = (200, 100, 50, 255);

        // The width of 4 and height of 3 must match the buffer length.
        var photo = SimWindowCapture.Save(store, session, context, bgra, 4, 3);

        // One capture yields exactly one photo in exactly one session, and the flight context
        // reads back equal.
        Assert.Equal([photo], store.Photos(session));
        Assert.Equal([session], store.Sessions());
        Assert.Equal(context, store.ReadContext(session));
        using var png = SKBitmap.Decode(store.OriginalPath(session, photo));
        Assert.Equal((4, 3), (png.Width, png.Height));
        Assert.Equal(new SKColor(50, 100, 200), png.GetPixel(3, 2));
        // No ".tmp" file may be left beside the finished PNG.
        Assert.False(File.Exists(store.OriginalPath(session, photo) + ".tmp"));
    }

    [Fact]
    public void PhotoEncoderTurnsALargePngIntoASmallJpeg()
    {
        var png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "shot.png");
        // The fixed seed 7 makes the noise, and so the file sizes, the same on every run.
        using (var bitmap = new SKBitmap(2560, 1440))
        {
            // Noise is the worst case for JPEG: only a smaller picture fits the limit.
            var pixels = new byte[bitmap.ByteCount];
            new Random(7).NextBytes(pixels);
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(png, data.ToArray());
        }
        // The PNG is over four times MaxBytes, so the encoder cannot pass it through by chance.
        Assert.True(new FileInfo(png).Length > 4 * PhotoEncoder.MaxBytes);

        var jpeg = PhotoEncoder.Encode(png);

        // The result must be non-empty and no larger than MaxBytes.
        Assert.InRange(jpeg.Length, 1, PhotoEncoder.MaxBytes);
        using var codec = SKCodec.Create(new MemoryStream(jpeg));
        Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
    }

    [Fact]
    public void CrashLogFoldsARepeatedMessage()
    {
        // VAT_CRASHLOG_DIR is set to a fresh temp folder before any note is written.
        Environment.SetEnvironmentVariable("VAT_CRASHLOG_DIR", Directory.CreateTempSubdirectory().FullName);
        // The GUID makes the message unique, so lines from other runs cannot match it.
        var message = "sim link lost " + Guid.NewGuid();
        for (int i = 0; i < 3; i++) CrashLog.Note(message);
        CrashLog.Note("sim link back");

        var lines = File.ReadAllLines(CrashLog.LogFile);
        // Three identical notes give a single message line. The next line counts the two extra
        // repeats, and the following note comes after that.
        int at = Array.FindIndex(lines, l => l.EndsWith("· " + message));
        Assert.Single(lines, l => l.EndsWith("· " + message));
        Assert.Contains("ещё 2 раз", lines[at + 1]);
        Assert.EndsWith("· sim link back", lines[at + 2]);
    }
}

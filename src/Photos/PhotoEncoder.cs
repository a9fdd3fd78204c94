using SkiaSharp;

namespace ValdaTec.Photos;

/// <summary>
/// Turns an original PNG capture into the JPEG the flight album takes: at most 512 KiB. Quality
/// steps down first; when even the lowest step is too large, the picture shrinks by a quarter and
/// the steps start again.
/// </summary>
internal static class PhotoEncoder
{
    internal const int MaxBytes = 512 * 1024;
    private static readonly int[] Qualities = [88, 78, 68, 58];

    internal static byte[] Encode(string pngPath)
    {
        using var original = SKBitmap.Decode(pngPath)
            ?? throw new InvalidDataException($"Not an image: {Path.GetFileName(pngPath)}");
        var bitmap = original;
        try
        {
            while (true)
            {
                foreach (var quality in Qualities)
                {
                    using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality);
                    if (data.Size <= MaxBytes) return data.ToArray();
                }
                var next = bitmap.Resize(new SKImageInfo(
                    Math.Max(1, bitmap.Width * 3 / 4), Math.Max(1, bitmap.Height * 3 / 4)),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                if (!ReferenceEquals(bitmap, original)) bitmap.Dispose();
                bitmap = next;
            }
        }
        finally
        {
            if (!ReferenceEquals(bitmap, original)) bitmap.Dispose();
        }
    }
}

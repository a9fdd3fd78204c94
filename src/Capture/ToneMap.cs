/*
 * Converts a buffer of half-float RGBA pixels into 8-bit BGRA with opaque alpha. A first pass
 * measures the luminance range and rejects all-black frames. Frames brighter than the given white
 * level go through the HDR path. That path trims bright outliers with a histogram and tone-maps
 * intensity in an ICtCp space. Other frames are just scaled by the white level, and both paths end
 * with sRGB encoding.
 */
namespace ValdaTec.Capture;

internal static class ToneMap
{
    private const float N = 2610f / 16384, M = 2523f / 32, C1 = 3424f / 4096, C2 = 2413f / 128, C3 = 2392f / 128;

    /// <summary>
    /// Linear input of 125 gives a equal to 1, and (C1 + C2) / (1 + C3) is also 1, so 125 maps to
    /// the top of the PQ range. Negative input is treated as 0.
    /// </summary>
    private static float LinearPq(float x)
    {
        float a = MathF.Pow(MathF.Max(x, 0) / 125, N);
        return MathF.Pow((C1 + C2 * a) / (1 + C3 * a), M);
    }

    /// <summary>
    /// Inverse of LinearPq. The divisor is floored so it never reaches zero when a nears the top of
    /// the curve.
    /// </summary>
    private static float PqLinear(float x)
    {
        float a = MathF.Pow(MathF.Max(x, 0), 1 / M);
        return 125 * MathF.Pow(MathF.Max(a - C1, 0) / MathF.Max(C2 - C3 * a, .000001f), 1 / N);
    }

    /// <summary>
    /// Reinterprets the bits as a half-precision float. NaN and infinity become 0, so they can't
    /// spread into the min/max or histogram math.
    /// </summary>
    private static float Read(short bits)
    {
        float value = (float)BitConverter.UInt16BitsToHalf(unchecked((ushort)bits));
        return float.IsFinite(value) ? value : 0;
    }

    private static float Lum(float r, float g, float b)
        => r * .212639f + g * .715169f + b * .0721923f;

    /// <summary>
    /// Clamps to [0,1] and then applies the sRGB encoding curve, so values above white saturate at
    /// 255.
    /// </summary>
    private static byte Srgb(float v)
    {
        v = Math.Clamp(v, 0, 1);
        v = v <= .0031308f ? v * 12.92f : 1.055f * MathF.Pow(v, 1 / 2.4f) - .055f;
        return (byte)Math.Clamp((int)MathF.Round(v * 255), 0, 255);
    }

    /// <summary>
    /// Goes from linear RGB to XYZ and then LMS, PQ-encodes each LMS channel, and mixes the results
    /// into intensity and two chroma axes.
    /// </summary>
    private static System.Numerics.Vector3 ToIctcp(float r, float g, float b)
    {
        float x = .4123908f * r + .3575843f * g + .1804808f * b;
        float y = .212639f * r + .7151687f * g + .0721923f * b;
        float z = .0193308f * r + .1191948f * g + .9505321f * b;
        float l = LinearPq(.3592f * x + .6976f * y - .0358f * z);
        float m = LinearPq(-.1922f * x + 1.1004f * y + .0755f * z);
        float s = LinearPq(.007f * x + .0749f * y + .8434f * z);
        return new((.5f * l + .5f * m), 1.6137f * l - 3.3234f * m + 1.7097f * s, 4.378f * l - 4.2455f * m - .1325f * s);
    }

    private static System.Numerics.Vector3 FromIctcp(System.Numerics.Vector3 v)
    {
        float l = PqLinear(v.X + .008605146f * v.Y + .1110356f * v.Z);
        float m = PqLinear(v.X - .008605146f * v.Y - .1110356f * v.Z);
        float s = PqLinear(v.X + .5600489f * v.Y - .32063746f * v.Z);
        float x = 2.0701802f * l - 1.3264569f * m + .206616f * s;
        float y = .3649883f * l + .6804674f * m - .04542175f * s;
        float z = -.04959554f * l - .04942116f * m + 1.1879959f * s;
        return new(3.24097f * x - 1.5373832f * y - .4986108f * z, -.9692436f * x + 1.8759675f * y + .0415551f * z, .0556301f * x - .203977f * y + 1.0569715f * z);
    }

    internal static byte[] Convert(short[] pixels, int width, int height, float whiteNits, CancellationToken ct)
    {
        // The buffer must hold exactly four shorts per pixel. The checked product makes a huge
        // size throw instead of wrapping.
        if (width <= 0 || height <= 0 || pixels.Length != checked(width * height * 4) || !float.IsFinite(whiteNits) || whiteNits <= 0)
            throw new CaptureException(CaptureError.CaptureFailed);
        float min = float.PositiveInfinity, max = float.NegativeInfinity;
        bool nonBlack = false;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // Checks for cancellation once every 65536 pixels, because the index steps by 4.
            if ((i & 0x3FFFF) == 0) ct.ThrowIfCancellationRequested();
            float r = Read(pixels[i]), g = Read(pixels[i + 1]), b = Read(pixels[i + 2]), y = Lum(r, g, b);
            min = MathF.Min(min, y); max = MathF.Max(max, y); nonBlack |= MathF.Max(r, MathF.Max(g, b)) > .00001f;
        }
        // A frame with no channel above the tiny epsilon is reported as unavailable rather than
        // returned as black.
        if (!nonBlack) throw new CaptureException(CaptureError.ProtectedOrUnavailable);
        // For example, a whiteNits of 240 gives a bound of about 3.01, so only brighter peaks take
        // the HDR path.
        bool hdr = max > MathF.Max(1f, whiteNits * 1.00333f / 80f);
        float maxPq = LinearPq(1.5f), contentPq = maxPq;
        if (hdr && max > min)
        {
            int[] hist = new int[65536];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                if ((i & 0x3FFFF) == 0) ct.ThrowIfCancellationRequested();
                int bin = Math.Clamp((int)MathF.Round((MathF.Max(0, Lum(Read(pixels[i]), Read(pixels[i + 1]), Read(pixels[i + 2]))) - min) / (max - min) * 65536), 0, 65535);
                hist[bin]++;
            }
            // The threshold is 0.06% of the pixels, at least 1. A 1920x1080 frame gives
            // ceil(1244.16) = 1245.
            int count = 0, threshold = Math.Max(1, (int)Math.Ceiling((double)width * height * .0006));
            for (int i = 65535; i >= 0; i--)
            {
                count += hist[i];
                // Walking down from the brightest bin, max becomes the level that the threshold
                // count of pixels reaches, so isolated highlights don't set the peak.
                if (count >= threshold) { max = min + (max - min) * (i / 65536f); break; }
            }
            // The trimmed peak is capped at 18.75 and never set below maxPq.
            contentPq = MathF.Max(maxPq, LinearPq(MathF.Min(18.75f, max)));
        }
        byte[] dst = new byte[checked(width * height * 4)];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            if ((i & 0x3FFFF) == 0) ct.ThrowIfCancellationRequested();
            var rgb = new System.Numerics.Vector3(Read(pixels[i]), Read(pixels[i + 1]), Read(pixels[i + 2]));
            if (hdr)
            {
                var ictcp = ToIctcp(rgb.X, rgb.Y, rgb.Z);
                // With c equal to contentPq, this equals maxPq, so the content peak lands on the
                // output ceiling.
                float c = MathF.Max(ictcp.X, 0), tone = c * (1 + maxPq / (contentPq * contentPq) * c) / (1 + c / maxPq);
                if (c > 0)
                {
                    float boost = MathF.Pow(c, 1.18f), scale = boost * MathF.Max(tone / c, 0);
                    // This reduces to min(c/tone, tone/c), which is at most 1. Chroma shrinks as
                    // much as the intensity change.
                    float chroma = boost != 0 && scale != 0 ? MathF.Min(boost / scale, scale / boost) : 0;
                    ictcp = new(scale, ictcp.Y * chroma, ictcp.Z * chroma);
                }
                rgb = FromIctcp(ictcp);
            }
            else rgb /= whiteNits / 80f;
            // The channels are written in reverse, giving B, G, R, then alpha set to 255.
            dst[i] = Srgb(rgb.Z);
            dst[i + 1] = Srgb(rgb.Y);
            dst[i + 2] = Srgb(rgb.X);
            dst[i + 3] = 255;
        }
        return dst;
    }
}

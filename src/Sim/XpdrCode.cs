namespace ValdaTec.Sim;

/// <summary>
/// Decodes a raw transponder code reading: when every 4-bit group holds an octal digit the value is
/// read as packed digits — digit0 | digit1&lt;&lt;4 | digit2&lt;&lt;8 | digit3&lt;&lt;12; anything else is
/// taken as the squawk as-is. Zero and negative readings give 0.</summary>
public static class XpdrCode
{
    public static int Decode(double raw)
    {
        // The reading is rounded before its bits are read.
        int v = (int)Math.Round(raw);
        if (v <= 0) return 0;
        // Example: 1200 is 0x4B0. Its nibble B is above 7, so 1200 is returned unchanged.
        for (int s = 0; s < 16; s += 4)
            if (((v >> s) & 0xF) > 7) return v;          // not a packed octal digit → the value is already the squawk
        // Example: 0x1200 (4608) gives digits 1, 2, 0, 0, which decode to 1200.
        return ((v >> 12) & 7) * 1000 + ((v >> 8) & 7) * 100 + ((v >> 4) & 7) * 10 + (v & 7);
    }
}

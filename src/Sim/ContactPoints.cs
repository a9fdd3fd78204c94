using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Sim;

/// <summary>
/// Wheel and structure ground contact as reported by the sim.
///
/// Read-only telemetry: the tracker records these values but never drives
/// the plane. Only the on-ground flags, turned into bitmasks, and the
/// compression of the structural points are kept.
/// </summary>
public sealed class ContactPoints
{
    /// <summary>Points pulled from the sim, in element index order.</summary>
    public const int PointCount = 20;

    /// <summary>Gears.</summary>
    public const int GearCount = 16;

    /// <summary>Structural on-ground points that report a compression value.</summary>
    public const int CompressedCount = 6;

    /// <summary>Bit i set = point i on the ground.</summary>
    public int OnGroundMask { get; init; }

    /// <summary>Bit i set = gear i on the ground.</summary>
    public int GearOnGroundMask { get; init; }

    /// <summary>Compression 0..1 of the structural points.</summary>
    public IReadOnlyList<double> CompressionPct { get; init; } = [];

    /// <summary>
    /// Points at 31 or above, or negative indexes, are never set by Mask, so this returns false for
    /// them.
    /// </summary>
    public bool IsOnGround(int point) => (OnGroundMask >> point & 1) != 0;

    /// <param name="onGround">Sim reply per point, true/false as 1.0/0.0.</param>
    /// <param name="gearOnGround">Same, gears only (bit i = gear i).</param>
    /// <param name="compressionPct">Structural points, 0..1.</param>
    public static ContactPoints FromSim(IReadOnlyList<double> onGround,
        IReadOnlyList<double> gearOnGround, IReadOnlyList<double> compressionPct) => new()
    {
        OnGroundMask = Mask(onGround),
        GearOnGroundMask = Mask(gearOnGround),
        CompressionPct = compressionPct.ToArray(),
    };

    /// <summary>
    /// Any value above 0.5 counts as on the ground, so 1.0 sets the bit and 0.0 or NaN leaves it
    /// clear. Example: {1.0, 0.0, 1.0} gives 0b101 = 5.
    /// </summary>
    internal static int Mask(IReadOnlyList<double> bits)
    {
        int m = 0;
        // Stops at 31 entries so the shift never reaches the sign bit of the int mask; later
        // entries are dropped.
        for (int i = 0; i < bits.Count && i < 31; i++)
            if (bits[i] > 0.5) m |= 1 << i;
        return m;
    }
}

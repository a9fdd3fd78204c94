using System;

namespace ValdaTec.Sim;

/// <summary>
/// Flight control inputs as seen by the sim, in one convention shared by
/// every source (device axes and SimConnect alike).
///
/// Fields are null when the value isn't available.
/// </summary>
public sealed record ControlInputs
{
    /// <summary>Bits identifying which input devices supplied a value: bit 0 pitch,
    /// bit 1 roll, bit 2 pedals. This lets the UI distinguish a false zero (device
    /// connected but reporting zero input) from no device at all.</summary>
    public const int DeviceBitPitch = 1;
    /// <summary>
    /// Each stream owns its own bit, so they combine with OR, e.g. pitch plus pedals gives
    /// FromDevice = 5.
    /// </summary>
    public const int DeviceBitRoll = 2;
    public const int DeviceBitPedals = 4;

    /// <summary>
    /// Stick and pedal values are the pilot's inputs; the control surface values below are kept
    /// separately so the two can be compared.
    /// </summary>
    public double? StickPitch { get; init; }
    public double? StickRoll { get; init; }
    public double? Pedals { get; init; }
    public double? Elevator { get; init; }
    public double? Aileron { get; init; }
    public double? Rudder { get; init; }
    public double? PitchTrim { get; init; }
    /// <summary>Bitmask of which device input streams are currently active.
    /// Zero means no device input (all SimConnect fallback).</summary>
    public int FromDevice { get; init; }
    /// <summary>Sim-driven stick: from the <i>_SIMULATOR</i>
    /// (unbound) stick axes SimConnect exposes alongside the physical ones.
    /// That split is what makes force-moved controls detectable — a
    /// mismatch between the forced (un- or wrongly-bound) axis and its
    /// simulator twin means the sim is driving, and a "your input is
    /// overridden, check the Controls screen" note can be shown.</summary>
    public double? SimStickPitch { get; init; }
    /// <summary>
    /// Compared with StickRoll and Pedals the same way as SimStickPitch with StickPitch; null
    /// leaves that axis unchecked.
    /// </summary>
    public double? SimStickRoll { get; init; }
    public double? SimPedals { get; init; }

    /// <summary>Scales a device axis reading and clamps it to ±1.0.
    /// Null on a non-finite input so callers fall back to the sim.</summary>
    public static double? FromRatio(double value, double scale = 1.0) =>
        double.IsFinite(value) ? Clamp(value * scale) : null;

    /// <summary>
    /// Clamping keeps over-range device readings inside ±1.0, e.g. 0.8 at scale 1.5 gives 1.0, not
    /// 1.2.
    /// </summary>
    private static double Clamp(double v) => Math.Clamp(v, -1.0, 1.0);
}

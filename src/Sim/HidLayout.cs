using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Sim;

/// <summary>
/// One value cap of a parsed report descriptor: a HID usage at a position within a link
/// collection, with its report ID, logical range and report size.
/// </summary>
internal readonly record struct HidAxisCap(
    ushort UsagePage, ushort Usage, ushort LinkCollection, byte ReportId,
    int LogicalMin, int LogicalMax, ushort BitSize);

/// <summary>
/// A HID device as the platform parsed it: path, VID/PID, product name, top-level usage, and
/// each value cap. <see cref="HidLayout"/> turns it into the controller's named axes.
/// </summary>
internal sealed record HidDeviceInfo(
    string Path, ushort Vid, ushort Pid, string Product,
    ushort TopUsagePage, ushort TopUsage, HidAxisCap[] Caps);

/// <summary>
/// Turns a device's parsed report-descriptor caps into the axes the whole-game controller
/// source reads.
/// </summary>
internal static class HidLayout
{
    /// <summary>HID usage pages: Generic Desktop and Simulation Controls.</summary>
    private const ushort GenericDesktop = 0x01;
    private const ushort Simulation = 0x02;

    /// <summary>
    /// Fallback letters, in order, for extra controls whose own letters are already taken.
    /// </summary>
    private const string SpareLetters = "STDEWABCFGHIJKLMNOPQ";

    /// <summary>A joystick, gamepad, or simulation-controls top-level usage.</summary>
    internal static bool IsController(HidDeviceInfo d) =>
        d.TopUsagePage == Simulation ||
        (d.TopUsagePage == GenericDesktop && d.TopUsage is 0x04 or 0x05 or 0x08);

    /// <summary>
    /// The usage-to-control-letter table, in priority order:
    /// (GenericDesktop,48)=X, (GenericDesktop,49)=Y, (GenericDesktop,50)=Z,
    /// (GenericDesktop,53)=R, (GenericDesktop,51)=U, (GenericDesktop,52)=V,
    /// (Simulation,186)=R, (Simulation,187)=Z.
    /// </summary>
    private static readonly (ushort Page, ushort Usage, char Letter)[] Primary =
    [
        (GenericDesktop, 0x30, 'X'),
        (GenericDesktop, 0x31, 'Y'),
        (GenericDesktop, 0x32, 'Z'),
        (GenericDesktop, 0x35, 'R'),
        (GenericDesktop, 0x33, 'U'),
        (GenericDesktop, 0x34, 'V'),
        (Simulation, 0xBA, 'R'),
        (Simulation, 0xBB, 'Z'),
    ];

    /// <summary>
    /// Further usages and the letters they prefer; an empty pool falls back to
    /// <see cref="SpareLetters"/>.
    /// </summary>
    private static readonly Dictionary<(ushort Page, ushort Usage), string> Extra = new()
    {
        [(GenericDesktop, 0x36)] = "ST",
        [(GenericDesktop, 0x37)] = "DE",
        [(GenericDesktop, 0x38)] = "W",
        [(Simulation, 0xB0)] = "",
        [(Simulation, 0xB8)] = "",
        [(Simulation, 0xBA)] = "",
        [(Simulation, 0xBB)] = "",
        [(Simulation, 0xC4)] = "",
        [(Simulation, 0xC5)] = "",
        [(Simulation, 0xC8)] = "",
    };

    /// <summary>
    /// Pairs a device's controls with control letters. Primary usages claim their letter first,
    /// in table order; remaining caps with an extra usage take the first free letter of their
    /// pool, else the first free spare letter. Stops once no letter is left.
    /// </summary>
    internal static (HidAxisCap Cap, char Letter)[] Map(IEnumerable<HidAxisCap> caps)
    {
        // Zero usages are dropped, and a usage repeated within one link collection counts once.
        // The same usage in different collections stays separate, so each can take a letter.
        var distinctCaps = caps.Where(c => c.Usage != 0).DistinctBy(c => (c.UsagePage, c.Usage, c.LinkCollection)).ToList();
        var taken = new HashSet<char>();
        var used = new HashSet<HidAxisCap>();
        var result = new List<(HidAxisCap, char)>();

        foreach (var (page, usage, c) in Primary)
        {
            // A letter that is already taken blocks later rows, so Simulation R and Z only apply
            // when the Generic Desktop usages for R and Z are absent.
            if (taken.Contains(c)) continue;
            var cap = distinctCaps.FirstOrDefault(x => x.UsagePage == page && x.Usage == usage && !used.Contains(x));
            // A default cap means no match. This relies on every kept cap having a nonzero Usage,
            // so no real cap equals default.
            if (cap == default) continue;
            taken.Add(c);
            used.Add(cap);
            result.Add((cap, c));
        }
        foreach (var cap in distinctCaps)
        {
            if (used.Contains(cap) || !Extra.TryGetValue((cap.UsagePage, cap.Usage), out var pool)) continue;
            // A default char means the pool was empty or every letter in it was taken.
            char c = pool.FirstOrDefault(l => !taken.Contains(l));
            if (c == default) c = SpareLetters.FirstOrDefault(l => !taken.Contains(l));
            // Once every spare letter is used, no later cap can get one, so the loop stops.
            if (c == default) break;
            taken.Add(c);
            used.Add(cap);
            result.Add((cap, c));
        }
        return [.. result];
    }

    /// <summary>
    /// Probe names for devices: "VVVV:PPPP", with "#n" appended for every device after the
    /// first that shares a VID/PID pair. Devices are numbered in path order.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, string> DeviceIds(
        IEnumerable<HidDeviceInfo> devices)
    {
        var ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var seen = new Dictionary<string, int>();
        // Sorting by path makes the "#n" suffixes stable between enumerations, whatever order the
        // devices arrive in.
        foreach (var d in devices.OrderBy(d => d.Path, StringComparer.OrdinalIgnoreCase))
        {
            var model = $"{d.Vid:X4}:{d.Pid:X4}";
            seen[model] = seen.TryGetValue(model, out var n) ? n + 1 : 1;
            // The first device of a model keeps the bare name, and the second becomes
            // "046D:C215#2".
            ids[d.Path] = seen[model] == 1 ? model : $"{model}#{seen[model]}";
        }
        return ids;
    }

    /// <summary>
    /// Maps a raw report value into the whole game's axis range: logical min maps to -1, logical
    /// max to +1, clamped. Returns NaN when the range is empty.
    /// </summary>
    internal static double Scale(uint raw, HidAxisCap cap)
    {
        // The report size is clamped so the shifts below stay within 1..32 bits, even for a zero
        // or oversized BitSize.
        int bits = Math.Clamp((int)cap.BitSize, 1, 32);
        long min = cap.LogicalMin, max = cap.LogicalMax, v;
        if (min < 0)
        {
            // The negative range is the wire value's two's complement at the report size: decode
            // it when the range spans it, else view the wire value as an unsigned count of that
            // size.
            v = bits == 32
                ? (int)raw
                : ((int)raw & (1 << (bits - 1))) != 0 ? raw - (1L << bits) : raw;
        }
        else
        {
            v = raw;
            // A missing or inverted logical range falls back to the full unsigned span of the
            // report size, so 8 bits scales 0..255.
            if (max <= min)
            {
                min = 0;
                max = bits == 32 ? uint.MaxValue : (1L << bits) - 1;
            }
        }
        // Only a negative min with max at or below it reaches here, and it returns NaN rather than
        // dividing by zero or a negative span.
        if (max <= min) return double.NaN;
        // Worked example: min 0, max 1023, raw 512 gives 512/1023*2-1, about 0.001; raw 0 gives
        // -1. Readings outside the logical range clamp to -1 or +1.
        return Math.Clamp((v - (double)min) / (max - (double)min) * 2 - 1, -1, 1);
    }
}

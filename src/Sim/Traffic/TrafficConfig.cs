namespace ValdaTec.Sim.Traffic;

/// <summary>One traffic item's desired exterior configuration: lights, gear, flaps, spoilers and
/// engines.</summary>
public readonly record struct TrafficConfig(bool Nav, bool Beacon, bool Strobe, bool Landing,
    bool Taxi, bool GearDown, double Flaps, double Spoilers, bool Engines,
    bool Logo = false, bool Wing = false, bool Turnoff = false)
{
    /// <summary>
    /// Bit values for the posted lights mask; From decodes them bit by bit, so they must stay
    /// distinct powers of two and match the values the server sends.
    /// </summary>
    public const int LightNav = 1;
    public const int LightBeacon = 2;
    public const int LightStrobe = 4;
    public const int LightLanding = 8;
    public const int LightTaxi = 16;

    /// <summary>Resolve an item's exterior configuration: NPC items take the SOP configuration; others
    /// use the posted lights bitmask (with a default where it is missing); gear and control surfaces take
    /// their posted value, with gear defaulting to a best guess.</summary>
    public static TrafficConfig From(ValdaTec.Api.TrafficItemDto item, TrafficPose pose, DateTime? utc = null)
    {
        if (item.Npc) return SopLights.For(item, pose, utc ?? DateTime.UtcNow);   // NPC item: SOP-driven configuration
        bool onGround = pose.OnGround;
        bool lowAlt = pose.AltFt < SopLights.LowFt;
        // Default mask: 3 is nav + beacon; strobe (4) is added when airborne and landing (8) when
        // airborne below LowFt, e.g. 15 at 8,000 ft and 7 at 12,000 ft. This uses the 10,000 ft
        // boundary everywhere, even in North America.
        int lights = item.Lights ?? ((LightNav | LightBeacon) + (onGround ? 0 : LightStrobe) + (lowAlt && !onGround ? LightLanding : 0));  // default: nav + beacon, + strobe when airborne, + landing light when airborne below 10,000 ft
        // A posted gear value of 0.5 or more counts as down; with no posted value, gear is always
        // down on the ground.
        bool gearDown = item.Gear.HasValue ? item.Gear.Value >= 0.5 : (onGround || GuessGearDown(item, pose));
        // Posted percentages are turned into fractions and clamped, e.g. 150 gives 1 and -20 gives
        // 0; when missing, the surface is retracted.
        double flaps = item.FlapsPct is { } f ? Math.Clamp(f / 100, 0, 1) : 0;
        double spoilers = item.SpoilersPct is { } sp ? Math.Clamp(sp / 100, 0, 1) : 0;
        return new(
            (lights & LightNav) != 0, (lights & LightBeacon) != 0,
            (lights & LightStrobe) != 0, (lights & LightLanding) != 0,
            (lights & LightTaxi) != 0, gearDown, flaps, spoilers,
            item.Engines ?? true);
    }

    /// <summary>Best guess at gear state for an airborne item: down when below 5,000 ft, slower than
    /// 200 kt and descending faster than 200 fpm.</summary>
    internal static bool GuessGearDown(ValdaTec.Api.TrafficItemDto item, TrafficPose pose)
        => pose.AltFt < 5000 && pose.GsKt < 200 && item.VsFpm < -200;
}

/*
 * Bit flags naming simulator signals, combinable with bitwise OR; Core and All are preset sets.
 */
namespace ValdaTec.Sim;

[System.Flags]
public enum SopSignals
{
    None = 0,
    Agl = 1 << 0, GroundSpeed = 1 << 2, Ias = 1 << 3, Pitch = 1 << 4,
    Bank = 1 << 5,
    VerticalSpeed = 1 << 6, OnGround = 1 << 7, Gear = 1 << 8, Flaps = 1 << 9,
    Spoilers = 1 << 10, NavLight = 1 << 11, BeaconLight = 1 << 12,
    LandingLight = 1 << 13, TaxiLight = 1 << 14, StrobeLight = 1 << 15,
    LightMask = 1 << 16, Baro = 1 << 17,
    /// <summary>
    /// Msl takes bit 1, the gap between Agl and GroundSpeed, so bits 0 through 17 each hold one
    /// flag.
    /// </summary>
    Msl = 1 << 1,
    Core = Agl | Msl | GroundSpeed | Ias | Pitch | Bank | VerticalSpeed | OnGround, All = Core | VerticalSpeed | OnGround | Gear
        | Flaps | Spoilers | NavLight | BeaconLight | LandingLight | TaxiLight
        | StrobeLight | LightMask | Baro | Bank | Msl, }

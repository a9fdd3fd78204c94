using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>Reads whether a frame shows the aircraft flying, and spots the placeholder frames a
/// loading simulator sends before the aircraft has a position.</summary>
public static class AirborneGate
{
    /// <summary>Height above ground that a real flight clears; a sim flag flickering while the
    /// wheels are still on the runway stays below it.</summary>
    public const double MinAglFt = 5;

    /// <summary>Airspeed that only a flying aircraft holds clear of the ground.</summary>
    public const double MinIasKt = 30;

    /// <summary>Off the ground by the sim's flag, and either clear of the ground or flying
    /// speed, so a parked aircraft whose contact flag drops during loading is not airborne.</summary>
    public static bool LooksAirborne(SimFrame f) =>
        !f.OnGround && (f.AltitudeAglFt > MinAglFt || f.IasKt > MinIasKt);

    /// <summary>A frame whose position cannot be real: not finite, outside the latitude and
    /// longitude ranges, or parked at 0°/0° as a loading sim reports it.</summary>
    public static bool IsLoaderStub(SimFrame f) =>
        !double.IsFinite(f.Lat) || !double.IsFinite(f.Lon)
        || Math.Abs(f.Lat) > 90 || Math.Abs(f.Lon) > 180
        || (Math.Abs(f.Lat) < 0.01 && Math.Abs(f.Lon) < 0.01);
}

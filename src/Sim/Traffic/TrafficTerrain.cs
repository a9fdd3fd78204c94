namespace ValdaTec.Sim.Traffic;

/// <summary>The position computation, one concern: the altitude of the plane's CG. Airborne, the leg
/// altitude is used as given — except at low altitude, where it is pulled toward the ground-relative
/// altitude so the plane isn't buried in terrain.</summary>
public static class TrafficTerrain
{
    public const double FullBelowFt = 1500;  // AGL and below: altitude fully ground-relative
    public const double NoneAboveFt = 2500;  // AGL and above: legs flown as given, no blend

    /// <summary>The SimConnect CG altitude for a shown pose: ground-relative below <see cref="FullBelowFt"/>
    /// AGL (blending to the straight leg by <see cref="NoneAboveFt"/>) while the probe is current, else the leg as given.</summary>
    public static double AltitudeFor(TrafficPose pose, double? groundAltFt, double cgHeightFt)
    {
        // With no ground altitude nothing is adjusted, even for items on the ground.
        if (groundAltFt is not { } g) return pose.AltFt;
        double ground = g + cgHeightFt;
        if (pose.OnGround) return ground;   // on the surface: CG height above the ground
        if (pose.AglFt is not { } agl) return pose.AltFt;   // no probe reading (startup, probe gap): fly the leg as given
        double relative = ground + agl;
        // Worked blend: the weight is 0 at 1,500 ft AGL and 1 at 2,500 ft. At 2,000 ft AGL, w is
        // 0.5, so the result is halfway between the ground-relative and leg altitudes, with no
        // jump at either end.
        if (agl <= FullBelowFt) return relative;
        if (agl >= NoneAboveFt) return pose.AltFt;
        double w = (agl - FullBelowFt) / (NoneAboveFt - FullBelowFt);
        return relative + (pose.AltFt - relative) * w;
    }
}

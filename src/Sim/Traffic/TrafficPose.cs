namespace ValdaTec.Sim.Traffic;

/// <summary>World pose projected at the aircraft origin for one frame: what an AI target is set to.</summary>
public readonly record struct TrafficPose(
    double Lat, double Lon, double AltFt,
    double HeadingDeg, double PitchDeg, double BankDeg,
    double GsKt, bool OnGround = false, double? AglFt = null);

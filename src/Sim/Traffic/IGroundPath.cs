using ValdaTec.Api;

namespace ValdaTec.Sim.Traffic;

/// <summary>One taxi route's pose contract: its duration and the pose at any time along it.</summary>
public interface IGroundPath
{
    double DurationSec { get; }             // the route's duration in seconds
    TrafficPose PoseAt(double sec);         // the pose the given seconds into the route

    /// <summary>For a departure, the seconds into the route at which the aircraft holds short;
    /// otherwise null.</summary>
    double? HoldShortSec => null;
}

using ValdaTec.Api;

namespace ValdaTec.Sim.Traffic;

/// <summary>One reconcile pass: the targets to create, move and remove.</summary>
public sealed class TrafficPlan
{
    /// <summary>
    /// Created and moved targets are paired with the pose to apply in this pass.
    /// </summary>
    public List<(TrafficItemDto Target, TrafficPose Pose)> Create { get; } = new();

    public List<(TrafficItemDto Target, TrafficPose Pose)> Move { get; } = new();

    /// <summary>
    /// Removals need only the target's identifying string, with no pose.
    /// </summary>
    public List<string> Remove { get; } = new();
}

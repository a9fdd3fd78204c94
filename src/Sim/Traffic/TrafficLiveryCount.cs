namespace ValdaTec.Sim.Traffic;

/// <summary>One livery key and how many traffic aircraft were counted under it.</summary>
/// <param name="Key">An airline or a type.</param>
public sealed record TrafficLiveryCount(string Key, int Count);

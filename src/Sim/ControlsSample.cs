namespace ValdaTec.Sim;

/// <summary>
/// A complete, self-consistent control-surface reading captured on the SimConnect dispatch thread.
/// </summary>
public sealed record ControlsSample(ControlInputs Controls, double? PitchDeg, double? BankDeg, bool? OnGround);

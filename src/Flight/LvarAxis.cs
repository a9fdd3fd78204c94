namespace ValdaTec.Flight;

/// <summary>An LVar axis: one or more LVar names for the same axis (aircraft variants) in
/// priority order, together with the scale factor for the value.</summary>
public sealed record LvarAxis(double Scale, params string[] Names);

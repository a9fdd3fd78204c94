namespace ValdaTec.Flight;

/// <summary>The control a learned device axis drives (device-axes.json "role").</summary>
public enum StickRole { Pitch, Roll, Pedals }

/// <summary>The simulator signal a device axis was learned against (device-axes.json "ref").</summary>
public enum AxisRef { SimStick, Surface }

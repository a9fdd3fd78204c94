namespace ValdaTec.Config;

/// <summary>The simulator the pilot chose; Auto takes whichever answers. Stored in config.json as a number.</summary>
public enum SimSource { Auto, Msfs, XPlane }

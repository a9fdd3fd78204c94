/*
 * Six exclusive modes with explicit int values 0 to 5, not bit flags.
 */
namespace ValdaTec.Sim;
public enum XpdrModeKind : int { Off = 0, Standby = 1, Test = 2, On = 3, Alt = 4, Ground = 5 }

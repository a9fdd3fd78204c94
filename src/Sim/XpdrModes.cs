/*
 * Maps raw transponder mode numbers from MSFS and X-Plane onto shared XpdrModeKind values,
 * returning null for any number outside each table.
 */
namespace ValdaTec.Sim {
    public static class XpdrModes {
        public static XpdrModeKind? FromMsfs(int raw) {
            return raw switch { 0 => XpdrModeKind.Off, 1 => XpdrModeKind.Standby,
                                2 => XpdrModeKind.Test, 3 => XpdrModeKind.On,
                                4 => XpdrModeKind.Alt, 5 => XpdrModeKind.Ground, _ => null };
        }
        /// <summary>
        /// Unlike the MSFS table, 2 maps to On and 4 to Test here, and 6 and 7 both map to Alt.
        /// </summary>
        public static XpdrModeKind? FromXPlane(int raw) {
            return raw switch { 0 => XpdrModeKind.Off, 1 => XpdrModeKind.Standby,
                                2 => XpdrModeKind.On, 3 => XpdrModeKind.Alt,
                                4 => XpdrModeKind.Test, 5 => XpdrModeKind.Ground,
                                6 or 7 => XpdrModeKind.Alt, _ => null };
        }
    }
}

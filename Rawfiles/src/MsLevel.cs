namespace Rawfiles {
    /// <summary>
    /// MsLevel
    /// </summary>
    public enum MsLevel {
        /// <summary>
        /// ms1
        /// </summary>
        ms1 = 0,

        /// <summary>
        /// ms2
        /// </summary>
        ms2 = 1,

        /// <summary>
        /// Msms3D
        /// </summary>
        Msms3D = 2,

        /// <summary>
        /// PseudoMs3Full
        /// </summary>
        PseudoMs3Full = 3,

        /// <summary>
        /// PseudoMs3Fragmentation
        /// </summary>
        PseudoMs3Fragmentation = 4
    }
}

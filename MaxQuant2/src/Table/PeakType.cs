namespace MaxQuant2.Table {
    /// <summary>
    /// The kinds of precursor that RunLayer.GetPrecursorInfo reports for an MS/MS scan.
    /// </summary>
    public static class PeakType {
        public const byte Multi = 0;
        public const byte Isotopic = 1;
        public const byte Peak = 2;
    }
}

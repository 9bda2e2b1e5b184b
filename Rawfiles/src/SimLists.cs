/*
 * Holds mutable state for SIM scans: parallel lists of per-scan values such as region, retention
 * time, injection time, TIC, analyzer and m/z bounds, plus running counters. The fields are
 * internal, and the class itself only initialises them.
 */
using System.Collections.Generic;
using MsLib.Enums;

namespace Rawfiles {
    internal class SimLists {
        internal int previousSimScanNumber;
        /// <summary>
        /// These start at opposite extremes, so simMassMin exceeds simMassMax until masses are
        /// recorded.
        /// </summary>
        internal double simMassMin = double.MaxValue;
        internal double simMassMax = double.MinValue;
        internal List<int> simRegionList = new List<int>();
        internal List<float> simRtList = new List<float>();
        internal List<float> simIonInjectionTimesList = new List<float>();
        internal List<int> simPrevMs2IndexList = new List<int>();
        internal List<float> simElapsedTimesList = new List<float>();
        internal List<float> simticList = new List<float>();
        internal List<SignalType> simsigTypeList = new List<SignalType>();
        internal List<MassAnalyzerEnum> simAnalyzerList = new List<MassAnalyzerEnum>();
        internal List<int> simScansList = new List<int>();
        internal List<double> simMzMin = new List<double>();
        internal List<double> simMzMax = new List<double>();
        internal List<double> simMzs = new List<double>();
        internal List<int> simCharges = new List<int>();
        internal double previousSimMin = double.MinValue;
        internal double previousSimMax = double.MinValue;
        /// <summary>
        /// Starts at -1, below any valid list index. previousSimMin and previousSimMax both start
        /// at double.MinValue.
        /// </summary>
        internal int simRegionIndex = -1;
        internal List<float> simAgcFillList = new List<float>();
        /// <summary>
        /// Only the previous scan number is seeded from the argument; every list starts empty.
        /// </summary>
        internal SimLists(int firstScanNumber) {
            previousSimScanNumber = firstScanNumber;
        }
    }
}

/*
 * Holds fixed thresholds, tolerances and switches used elsewhere in the program, plus one mutable
 * strategy setting and three checks derived from it. Everything except simStrategy and
 * labileLinkerTimeCorrelation is a compile-time const. Code in other assemblies that reads a const
 * keeps its old value until that code is rebuilt.
 */
using MaxQuant2.Features;
using BasicLib.Param;
using System.Windows.Forms;
using BasicLib.Util;
using BasicLib.Data;

namespace MaxQuant2.Basic
{
    public static class MaxQuantConstants
    {
        public const double nsigmasMsms = 5.0;
        public const double nsigmasMatch = 3.0;
        public const bool writePeakTemplateData = false;
        public const bool writePeakProfiles = false;
        public const double multipletIsotopeCorrelation = 0.55;
        public const double multipletTimeCorrelation = 0.55;
        public const int pointsForCentroidMs = 5;
        public const int pointsForCentroidMsms = 3;
        public const CentroidPosition centroidPosition = CentroidPosition.gaussian;
        public const double isotopeValleyFactor = 1.2;
        public const double matchPpm = 7.5;
        public const int minCharge = 1;
        public const int maxAplSizeMb = 50;
        public const int firstSearchMaxCombinations = 100;
        public const int mainSearchMaxCombinations = 250;
        public const double ibaqMinMass = 600.0;
        public const double ibaqMaxMass = 2000.0;
        public const int ibaqMaxPepLen = 30;
        public const double simPpm = 2.0;
        /// <summary>
        /// Unlike the consts, this can be changed at run time and is shared by every thread in the
        /// process. The Sim properties below read it on each call, so changing it changes their
        /// answers at once.
        /// </summary>
        public static SimStrategy simStrategy = SimStrategy.None;

        public static double labileLinkerTimeCorrelation = 0.8;

        public enum SimStrategy
        {
            None = 0,
            DependentPreceding = 1,
            DependentSucceeding = 2,
            Tracking = 3
        }

        public static bool SimNone
        {
            get { return simStrategy == SimStrategy.None; }
        }

        /// <summary>
        /// For each of the four named SimStrategy values, exactly one of SimNone, SimDependent and
        /// SimTracking is true. DependentPreceding and DependentSucceeding both count as dependent.
        /// </summary>
        public static bool SimDependent
        {
            get
            {
                return (simStrategy == SimStrategy.DependentPreceding
                    || simStrategy == SimStrategy.DependentSucceeding);
            }
        }

        public static bool SimTracking
        {
            get { return simStrategy == SimStrategy.Tracking; }
        }
    }
}

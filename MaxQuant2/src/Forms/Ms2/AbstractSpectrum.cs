/*
 * Extends Spectrum with display and acquisition metadata, all of it marked XmlIgnore so that XML
 * serialization leaves it out. Instances come from separate mass and intensity sequences, copied
 * to arrays for the base class, or from an existing Spectrum. GetClosestIndex finds the nearest
 * entry in a sorted mass array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;

namespace MaxQuant2.Forms.Ms2
{
    [Serializable]
    [XmlRoot(ElementName = "AbstractSpectrum", IsNullable = false)]
    public class AbstractSpectrum : Spectrum
    {
        private PeakType peakType = PeakType.Normal;
        private bool visible;
        private SpectrumType type;
        private FragmentationTypeEnum fragTypeEnum;
        private MassAnalyzerEnum analyzerEnum;
        private SignalType signalType;
        private Unit unit;

        public AbstractSpectrum(
          IEnumerable<double> masses,
          IEnumerable<float> intensities,
          SpectrumType type,
          PeakType peakType)
          : base(masses.ToArray<double>(), intensities.ToArray<float>())
        {
            this.Type = type;
            this.PeakType = peakType;
        }

        /// <summary>
        /// Only masses and intensities are copied; Type and the other metadata keep their defaults,
        /// and PeakType starts as Normal.
        /// </summary>
        public AbstractSpectrum(Spectrum spectrum)
          : base(spectrum.masses.ToArray<double>(), spectrum.intensities.ToArray<float>())
        {
        }

        protected AbstractSpectrum()
        {
        }

        [XmlIgnore]
        public bool Visible
        {
            get
            {
                return this.visible;
            }
            set
            {
                this.visible = value;
            }
        }

        [XmlIgnore]
        public SpectrumType Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        [XmlIgnore]
        public FragmentationTypeEnum Fragmentation
        {
            get
            {
                return this.fragTypeEnum;
            }
            set
            {
                this.fragTypeEnum = value;
            }
        }

        [XmlIgnore]
        public MassAnalyzerEnum Analyzer
        {
            get
            {
                return this.analyzerEnum;
            }
            set
            {
                this.analyzerEnum = value;
            }
        }

        [XmlIgnore]
        public SignalType SignalType
        {
            get
            {
                return this.signalType;
            }
            set
            {
                this.signalType = value;
            }
        }

        [XmlIgnore]
        public PeakType PeakType
        {
            get
            {
                return this.peakType;
            }
            set
            {
                this.peakType = value;
            }
        }

        [XmlIgnore]
        public Unit Unit
        {
            get
            {
                return this.unit;
            }
            set
            {
                this.unit = value;
            }
        }

        /// <summary>
        /// masses must be sorted ascending, as Array.BinarySearch requires. An exact hit returns
        /// its index, and an empty array returns -1.
        /// </summary>
        public static int GetClosestIndex(double[] masses, double mass)
        {
            int index1 = Array.BinarySearch<double>(masses, mass);
            if (index1 >= 0)
                return index1;
            // On a miss, BinarySearch returns the complement of the insertion point, so -2 -
            // index1 is the index just below mass. For example, masses {1, 3, 6} with mass 4 gives
            // -3, so index2 is 1.
            int index2 = -2 - index1;
            double num1 = double.MaxValue;
            // A neighbour outside the array keeps double.MaxValue as its distance. For a mass
            // below all entries, index2 is -1, so index 0 is picked.
            if (index2 - 1 > -1 && index2 < masses.Length)
                num1 = Math.Abs(masses[index2 - 1] - mass);
            double num2 = double.MaxValue;
            if (index2 > -1 && index2 < masses.Length)
                num2 = Math.Abs(masses[index2] - mass);
            double num3 = double.MaxValue;
            if (index2 + 1 > -1 && index2 + 1 < masses.Length)
                num3 = Math.Abs(masses[index2 + 1] - mass);
            // The lower neighbour wins a tie with index2, and the upper one also wins a tie with
            // index2. {1, 3, 6} with 4 gives distances 3, 1 and 2, which returns 1; {1, 3, 5} with
            // 4 returns 2.
            return num1 != double.MaxValue && num1 == Math.Min(num1, num2) && num1 == Math.Min(num1, num3) ? index2 - 1 : (num3 != double.MaxValue && num3 == Math.Min(num3, num2) && num3 == Math.Min(num3, num1) ? index2 + 1 : index2);
        }
    }
}

/*
 * Turns a tab-separated chromatography log into nine numeric arrays, one for each named column,
 * and keeps them in public get/set properties for XML serialization. The reading constructor is
 * the only code that fills all the arrays together, in one pass over the rows. After that the
 * object only holds values and checks nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Xml.Serialization;

namespace MaxQuant2.QcModel
{
    /// <summary>
    /// Pump and gradient traces of a chromatography run, read from a tab-separated log and
    /// serializable to XML.
    /// </summary>
    [Serializable]
    [DebuggerStepThrough]
    [XmlType(AnonymousType = true)]
    [XmlRoot(ElementName = "ProxeonInfo", IsNullable = false)]
    public class ProxeonInfo
    {
        /// <summary>
        /// Backing fields for the properties below. An index in any of the nine arrays stands for
        /// the same row of the log.
        /// </summary>
        private double[] retentiontime;
        private float[] pressurePumpA;
        private float[] desiredflowratePumpA;
        private float[] realflowratePumpA;
        private float[] pressurePumpB;
        private float[] desiredflowratePumpB;
        private float[] realflowratePumpB;
        private double[] gradientbufferB;
        private double[] gradientflowrate;

        /// <summary>
        /// The parameterless constructor exists for XML deserialization.
        /// </summary>
        protected ProxeonInfo()
        {
        }

        /// <summary>
        /// Reads the header line, then one sample per row into parallel arrays, so every array has
        /// the same length and index i is the same time point. Columns are found by header name on
        /// every row, so column order in the file does not matter.
        /// </summary>
        public ProxeonInfo(System.IO.StreamReader reader)
        {
            // The first line must be the header. On an empty stream ReadLine returns null, and the
            // Split call then throws NullReferenceException.
            string line = reader.ReadLine();
            // If a name appears twice in the header, Array.IndexOf finds the first one, so the
            // later column is never read.
            string[] header = line.Split('\t');
            var retent = new List<double>();
            var pressureA = new List<float>();
            var desiredA = new List<float>();
            var realA = new List<float>();
            var pressureB = new List<float>();
            var desiredB = new List<float>();
            var realB = new List<float>();
            var gradbuffB = new List<double>();
            var gradflowrate = new List<double>();
            // A log with only a header line leaves the loop at once and yields nine empty arrays,
            // not null ones.
            while((line = reader.ReadLine()) != null)
            {
                // A row with fewer fields than a looked-up column index throws
                // IndexOutOfRangeException. A blank line splits into one empty field and fails the
                // same way or in Parse. Fields that no header name selects are ignored.
                string[] parts = line.Split('\t');
                // Parsing uses the invariant culture; a missing header name gives index -1 and an
                // exception, as does any non-numeric field.
                retent.Add(double.Parse(parts[Array.IndexOf(header, "Retention time")], CultureInfo.InvariantCulture));
                // Pump readings are stored as float, so they keep about seven significant digits,
                // while time and gradient values stay double.
                pressureA.Add(float.Parse(parts[Array.IndexOf(header, "PumpA pressure [bar]")], CultureInfo.InvariantCulture));
                desiredA.Add(float.Parse(parts[Array.IndexOf(header, "PumpA desired flow-rate [nl/min]")], CultureInfo.InvariantCulture));
                realA.Add(float.Parse(parts[Array.IndexOf(header, "PumpA real flow-rate [nl/min]")], CultureInfo.InvariantCulture));
                pressureB.Add(float.Parse(parts[Array.IndexOf(header, "PumpB pressure [bar]")], CultureInfo.InvariantCulture));
                desiredB.Add(float.Parse(parts[Array.IndexOf(header, "PumpB desired flow-rate [nl/min]")], CultureInfo.InvariantCulture));
                realB.Add(float.Parse(parts[Array.IndexOf(header, "PumpB real flow-rate [nl/min]")], CultureInfo.InvariantCulture));
                gradbuffB.Add(double.Parse(parts[Array.IndexOf(header, "Gradient buffer B [%]")], CultureInfo.InvariantCulture));
                gradflowrate.Add(double.Parse(parts[Array.IndexOf(header, "Gradient flow rate [nl/min]")], CultureInfo.InvariantCulture));
            }
            // The arrays are stored only after every row has parsed. A failing row therefore makes
            // the constructor throw, and no partly filled object is returned.
            Retentiontime = retent.ToArray();
            PressurePumpA = pressureA.ToArray();
            DesiredflowratePumpA = desiredA.ToArray();
            RealflowratePumpA = realA.ToArray();
            PressurePumpB = pressureB.ToArray();
            DesiredflowratePumpB = desiredB.ToArray();
            RealflowratePumpB = realB.ToArray();
            GradientBufferB = gradbuffB.ToArray();
            GradientFlowRate = gradflowrate.ToArray();
        }

        /// <summary>
        /// Each getter returns the stored array itself, so changing its elements changes this
        /// object. Each setter replaces one array on its own, so equal lengths are guaranteed only
        /// after the reading constructor.
        /// </summary>
        public double[] Retentiontime
        {
            get { return retentiontime; }
            set { retentiontime = value; }
        }

        /// <summary>
        /// XmlSerializer writes public properties that have both a get and a set accessor, as all
        /// nine here do.
        /// </summary>
        public float[] PressurePumpA
        {
            get { return pressurePumpA; }
            set { pressurePumpA = value; }
        }

        public float[] DesiredflowratePumpA
        {
            get { return desiredflowratePumpA; }
            set { desiredflowratePumpA = value; }
        }

        public float[] RealflowratePumpA
        {
            get { return realflowratePumpA; }
            set { realflowratePumpA = value; }
        }

        public float[] PressurePumpB
        {
            get { return pressurePumpB; }
            set { pressurePumpB = value; }
        }

        public float[] DesiredflowratePumpB
        {
            get { return desiredflowratePumpB; }
            set { desiredflowratePumpB = value; }
        }

        public float[] RealflowratePumpB
        {
            get { return realflowratePumpB; }
            set { realflowratePumpB = value; }
        }

        public double[] GradientBufferB
        {
            get { return gradientbufferB; }
            set { gradientbufferB = value; }
        }

        public double[] GradientFlowRate
        {
            get { return gradientflowrate; }
            set { gradientflowrate = value; }
        }
    }
}

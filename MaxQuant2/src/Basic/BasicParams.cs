/*
 * Holds a job's per-file settings as parallel arrays, where index i of FilePaths, Experiments,
 * Fractions and ParamGroupIndices describes the same raw file, plus flat options that are
 * serialized as XML elements. Output and parameter-file locations all derive from the directory of
 * the first file path. Grouping queries read Experiments and Fractions, treating an empty name or
 * 32767 as "not set". The temp-folder methods create directories on disk as a side effect, and
 * Write serializes the whole object through XmlSerialization.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Diagnostics;
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Basic
{
    /// <summary>
    /// The root of the XML document for defining the complete runtime and output behaviour of MaxQuant jobs. 
    /// </summary>
    [Serializable]
    [XmlRootAttribute(ElementName = "MaxQuantParams", IsNullable = false)]
    [DebuggerStepThrough]
    [XmlTypeAttribute(AnonymousType = true)]
    public abstract class BasicParams
    {
        /// <summary>
        /// The paths of the raw files to take into account.
        /// </summary>
        private string[] filePaths;
        [XmlArrayAttribute("filePaths")]
        public string[] FilePaths
        {
            get { return filePaths; }
            set { filePaths = value; }
        }
        
        /// <summary>
        /// The experiment names of the files. Empty string if no experiment name.
        /// </summary>
        private string[] experiments;
        [XmlArrayAttribute("experiments")]
        public string[] Experiments
        {
            get { return experiments; }
            set { experiments = value; }
        }

        /// <summary>
        /// The fractions of the files. 32767 if no fraction is defined.
        /// </summary>
        private short[] fractions;
        [XmlArrayAttribute("fractions")]
        public short[] Fractions
        {
            get { return fractions; }
            set { fractions = value; }
        }


        /// <summary>
        /// The indices of the parameter groups of the files.
        /// </summary>
        private int[] paramGroupIndices;
        [XmlArrayAttribute("paramGroupIndices")]
        public int[] ParamGroupIndices
        {
            get { return paramGroupIndices; }
            set { paramGroupIndices = value; }
        }
        

        /// <summary>
        /// The folder to which all output is written.
        /// </summary>
        public string ProcessFolder
        {
            get
            {
                // FilePaths must be non-null here or this throws. It returns null only for an
                // empty array. For a first file C:\data\a.raw the result is C:\data\combined\proc.
                if (FilePaths.Length == 0)
                {
                    return null;
                }
                return Path.Combine(CombinedFolder, "proc");
            }
        }

        public string CombinedFolder
        {
            get
            {
                if (FilePaths.Length == 0)
                {
                    return null;
                }
                // Only the first file's directory counts, so files kept in other folders do not
                // move the output location.
                return Path.Combine(Path.GetDirectoryName(FilePaths[0]), "combined");
            }
        }


		public string BaseFolder
		{
			get
			{
				if (FilePaths.Length == 0)
				{
					return null;
				}
				return Path.GetDirectoryName(FilePaths[0]);
			}
		}

		public string CalcBaseFilename()
		{
            // Unlike the folder properties, this tolerates a null FilePaths and returns null
            // instead of throwing.
            if (FilePaths != null && FilePaths.Length > 0)
            {
                return Path.Combine(Path.GetDirectoryName(FilePaths[0]), "mqparams.xml");
            }
            else return null;
		}

        [XmlElement("slicePeaks")]
        public bool slicePeaks = true;

		[XmlElement("minTime")]
		public double minTime = Double.NaN;

		[XmlElement("maxTime")]
		public double maxTime = Double.NaN;


        [XmlElement("tempFolder")]
        public string tempFolder;

        public bool HasTempFolder() 
        {
            return !String.IsNullOrEmpty(tempFolder);
        }

        /// <summary>
        /// Static, so every instance draws temp-folder names from the same generator.
        /// </summary>
        private static Random random = new Random();

        /// <summary>
        /// Gets the next temp folder. If <c>HasTempFolder()==false</c>, <c>null</c> is returned. 
        /// </summary>
        public string GetNextTempFolder()
        {
            if (!HasTempFolder())
            {
                return null;
            }
            // The root temp folder is created on demand so the subfolder can be made inside it.
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }

            // Names are "t" plus a random non-negative int, for example t184467. The loop redraws
            // until the name is unused, and the folder is then created so later calls see it as
            // taken.
            string r = Path.Combine(tempFolder, "t" + random.Next());
            while (Directory.Exists(r))
            {
                r = Path.Combine(tempFolder, "t" + random.Next());
            }
            Directory.CreateDirectory(r);

            return r;
        }

        /// <summary>
        /// Gets the main temp folder. If <c>HasTempFolder()==false</c>, <c>null</c> is returned. 
        /// </summary>
        public string GetMainTempFolder()
        {
            if (!HasTempFolder())
            {
                return null;
            }
            // Returns the shared root itself rather than a fresh subfolder, creating it first if
            // absent.
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }
            return tempFolder;
        }

        [XmlElement("ionCountIntensities")]
        public bool ionCountIntensities;

        [XmlElement("verboseColumnHeaders")]
        public bool verboseColumnHeaders;

        [XmlElement("calcPeakProperties")]
        public bool calcPeakProperties;

        [XmlElement("useOriginalPrecursorMz")]
        public bool useOriginalPrecursorMz;

        public void Write(string filename)
        {
            XmlSerialization.SerializeObject(this, filename);
        }

		protected BasicParams()
		{}


        public string GetFileName(int index)
        {
            // Drops both directory and extension: C:\x\run1.raw gives run1. GetRawFileIndex
            // matches against this form.
            return Path.GetFileNameWithoutExtension(FilePaths[index]);
        }

        public bool HasFractions
        {
            get
            {
                // 32767 (Int16.MaxValue) marks a file with no fraction. This is true once any file
                // has a real fraction and false for an empty array.
                foreach (short s in Fractions)
                {
                    if (s != Int16.MaxValue) return true;
                }
                return false;
            }
        }

        public bool HasExperiments
        {
            get
            {
                foreach (string e in Experiments)
                {
                    if (!String.IsNullOrEmpty(e)) return true;
                }
                return false;
            }
        }

        public string[] AllExperimentValues
        {
            get
            {
                return ArrayUtils.UniqueValues(Experiments);
            }
        }

        public short[] AllFractionValues
        {
            get
            {
                short[] x = ArrayUtils.UniqueValues(Fractions);
                // The "no fraction" marker is removed, so only real fraction numbers remain. For
                // example {1, 1, 32767, 2} leaves 1 and 2.
                return ArrayUtils.Remove(x, Int16.MaxValue);
            }
        }

        public int FileCount
        {
            get
            {
                return FilePaths.Length;
            }
        }

        public HashSet<int> GetFileIndices(string exp)
        {
            HashSet<int> r = new HashSet<int>();
            for (int i = 0; i < Experiments.Length; i++)
            {
                // This is an exact, case-sensitive match. A null entry in Experiments would throw
                // here.
                if (Experiments[i].Equals(exp))
                {
                    r.Add(i);
                }
            }
            return r;
        }

        public int GetRawFileIndex(string rawFileName)
        {
            for (int i = 0; i < FilePaths.Length; i++)
            {
                // The first file whose extensionless name matches wins, and -1 means no match.
                if (GetFileName(i).Equals(rawFileName))
                {
                    return i;
                }
            }
            return -1;
        }
        
        public string[] GetExperimentValues(int[] fileIndices)
        {
            // Takes the experiment names at the given file indices, then keeps each distinct name
            // once.
            return ArrayUtils.UniqueValues(ArrayUtils.SubArray(Experiments, fileIndices));
        }        

        public string[] GetColumnNames()
        {
            // The single "Experiment" column appears only when at least one file has a non-empty
            // experiment name.
            if (HasExperiments)
            {
                return new string[] { "Experiment" };
            }
            else
            {
                return new string[] { };
            }
        }

        public string GetValue(int rawFileIndex, string colName)
        {
            // colName is not consulted; the experiment name is returned for any column, which
            // matches GetColumnNames offering at most that one column.
            return Experiments[rawFileIndex];
        }
    }
}

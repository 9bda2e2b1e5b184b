/*
 * Holds the runs of a quality control dataset and builds merged, sorted views of them for display.
 * Runs is the only list written to XML, along with the optional PeptideMatrix. The other list
 * properties are built again from the runs on every read and are not serialized. The scan event
 * and chromatography views add each run's RawFileIndex to the run's own objects, so those index
 * lists stay filled after the first read. The output folder comes from the first run and is cached
 * on that run; Read and Write go through the XmlSerialization helper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

using BasicLib.Util;

using MaxQuant2.QcModel.Method;
using Utils.Util;

namespace MaxQuant2.QcModel
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    [DebuggerStepThrough]
    [XmlRoot(ElementName = "Dataset", IsNullable = false)]
    public class Dataset
    {
        private SortableBindingList<QcRun> runs;
        [XmlArray("Runs")]
        public SortableBindingList<QcRun> Runs
        {
        	get 
        	{
        	    // Creates the list on first read, so callers and the serializer never get null
        	    // here; a null passed to the setter is replaced by a new empty list on the next
        	    // get.
        	    return runs ?? (runs = new SortableBindingList<QcRun>());
        	}
        	set
            {
            	runs = value;
            }
        }

        /// <summary>
        /// Built anew on each get with one summary per run, in run order; adding to or removing
        /// from the returned list leaves Runs unchanged.
        /// </summary>
        [XmlIgnore]
        public SortableBindingList<Summary.Summary> Summaries
        {
            get
            {
                SortableBindingList<Summary.Summary> result = new SortableBindingList<Summary.Summary>();
                foreach (var var in Runs)
                {
                    result.Add(var.Summary);
                }
                return result;
            }
        }

        [XmlIgnore]
        public SortableBindingList<ScanEventQc> ScanEvents
        {
            get
            {               
                // Stays null when no run has scan events, so callers get null rather than an empty
                // list.
                SortableBindingList<ScanEventQc> result = null;
                foreach (var var in runs)
                {
                    if (var.ScanEvents == null)
                        continue;

                    SortableBindingList<ScanEventQc> scanEvents = var.ScanEvents;

                    // Tags each event of this run with the run's RawFileIndex, at most once, so
                    // the same run's events can be read again without duplicate indices.
                    foreach (var se in from se in scanEvents where !se.Indizies.Contains(var.RawFileIndex) select se)
                    {
                        se.Indizies.Add(var.RawFileIndex);
                    }

                    // The first run with events seeds the result; each later run is merged into it
                    // by scan type number.
                    if (result == null)
                        result = new SortableBindingList<ScanEventQc>(scanEvents);
                    else
                    {
                        // Walks type numbers 1, 2, 3 and so on, and stops at the first number this
                        // run has no event for; for a run with types 1, 2 and 4, only 1 and 2 are
                        // merged.
                        for (int i = 1; ; i++)
                        {
                            IEnumerable<ScanEventQc> nextScanTypes = from se in scanEvents where se.ScanTypeNumber == i select se;
                            IEnumerable<ScanEventQc> allScanTypes = from se in result where se.ScanTypeNumber == i select se;

                            if (nextScanTypes.Count() == 0)
                                break;

                            // Only the first event of this run with type i is compared. Every
                            // equal entry already in the result gets this run's index; if none is
                            // equal, the event is added as a separate entry.
                            ScanEventQc scan = nextScanTypes.First();
                            if (allScanTypes.Count() == 0)
                                result.Add(scan);
                            else
                            {
                                bool found = false;
                                foreach (ScanEventQc scan1 in from scanEvent in allScanTypes where scan.Equals(scanEvent) select scanEvent)
                                {
                                    if (!scan1.Indizies.Contains(var.RawFileIndex))
                                        scan1.Indizies.Add(var.RawFileIndex);
                                    found = true;
                                }
                                if (!found)
                                    result.Add(scan);
                            }
                        }
                    }
                }
                
                // Sorted twice, by the RawIndizies property and then by ScanTypeNumber, and only
                // when there is a result.
                if (result != null)
                {
                    result.Sort("RawIndizies", typeof(ScanEventQc));
                    result.Sort("ScanTypeNumber", typeof(ScanEventQc));
                }
                return result;
            }
        }

        [XmlIgnore]
        public SortableBindingList<Chromatography.Chromatography> ColumnDetails
        {
            get
            {
                // Unlike Chromatrography, this gives one entry per run with no merging of equal
                // setups, sorted by RawFilename.
                SortableBindingList<Chromatography.Chromatography> result = new SortableBindingList<Chromatography.Chromatography>();
                foreach (var var in Runs)
                {
                    Chromatography.Chromatography c = var.Chromatography;
                    result.Add(c);
                }
                result.Sort("RawFilename", typeof(Chromatography.Chromatography));
                return result;
            }
        }

        [XmlIgnore]
        public SortableBindingList<Chromatography.Chromatography> Chromatrography
        {
            get
            {
                SortableBindingList<Chromatography.Chromatography> result = new SortableBindingList<Chromatography.Chromatography>();
                foreach (QcRun var in Runs)
                {
                    Chromatography.Chromatography chromatography = var.Chromatography;

                    // Adds the run's index to the run's own Chromatography object, so the merged
                    // entries below carry the indices of all runs that share them.
                    if (!chromatography.Indizies.Contains(var.RawFileIndex))
                        chromatography.Indizies.Add(var.RawFileIndex);

                    if (result.Count() == 0)
                        result.Add(chromatography);
                    else
                    {
                        bool found = false;
                        foreach (Chromatography.Chromatography chromo in result)
                        {
                            // Equal chromatography setups are merged into one entry that lists
                            // every run index using them. Each index is listed at most once, even
                            // when this is read again.
                            if (chromatography.Equals(chromo))
                            {
                                if (!chromo.Indizies.Contains(var.RawFileIndex))
                                    chromo.Indizies.Add(var.RawFileIndex);
                                found = true;
                                // Stops at the first equal entry, so a run's index goes into at
                                // most one merged entry.
                                break;
                            }
                        }
                        if (!found)
                            result.Add(chromatography);
                    }
                }
                result.Sort("RawIndizies", typeof(Chromatography.Chromatography));
                return result;
            }
        }

        /// <summary>
        /// Unlike runs, this is not created on demand and stays null until it is set or read from
        /// XML.
        /// </summary>
        List<Matrix<double>> wp;
        [XmlArray("PeptideMatrix")]
        public List<Matrix<double>> PeptideMatrix
        {
        	get { return wp; }
        	set { wp = value; }
        }

        public SampleType SampleType
        {
            get
            {
                // Taken from the first run only, so at least one run must be present.
                return Runs[0].SampleType;
            }
        }

        public string Outpath
        {
            get
            {
                return GetCombinedFolder();
            }
        }

        public string ProcessFolder
        {
            get
            {
                string output = GetCombinedFolder();
                // Gives null unless both the combined folder and its "proc" subfolder exist on
                // disk.
                if (string.IsNullOrEmpty(output) || !Directory.Exists(output))
                    return null;

                string tmpPath = Path.Combine(output, "proc");
                if (Directory.Exists(tmpPath))
                    return tmpPath;
                return null;
            }
        }

        public string GetCombinedFolder()
        {
            if (Runs == null || Runs.Count < 1)
                return null;

            // Returns the first run's stored Combined value. If it is null, it uses the "combined"
            // folder next to that run's raw file and stores it on the run; for a raw file in
            // D:\data this gives D:\data\combined.
            return runs[0].Combined ??
                          (runs[0].Combined = Path.Combine(Path.GetDirectoryName(runs[0].Summary.RawFilePath), "combined"));
        }

        public static Dataset Read(string filename)
        {
            // The cast assumes the file holds a Dataset root element.
            return (Dataset)XmlSerialization.DeserializeObject(filename, typeof(Dataset));
        }

        public void Write(string filename)
        {
            XmlSerialization.SerializeObject(this, filename);
        }
    }
}

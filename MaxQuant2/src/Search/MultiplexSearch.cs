/*
 * Runs multiplex spectrum assembly for one raw file on a pool of threads and merges the per-thread
 * results into a single spectrum file. MultiplexAssemply loads the run and its existing
 * identifications. It gives each MS2 scan number to a MultiplexWorker on its own thread, and all
 * workers share one tab-separated rescore writer. Each worker writes spectra to its own temporary
 * binary file and records scan/missed-cleavage pairs plus file offsets. These are sorted together,
 * copied in that order into one .msx.aplbin file and attached to the run, and then the
 * identifications are written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

using BasicLib.Util;
using MsLib.Data;
using System.Collections;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using Utils;
using MsLib.Enums;

namespace MaxQuant2.Search
{
    public class MultiplexSearch
    {
        private const string classname = "MultiplexSearch";

        /// <summary>
        /// Upper bound on worker threads; the count actually used is capped by the number of scans.
        /// </summary>
        int ncores;
        readonly MaxQuantParams mqpar;

        /// <summary>
        /// Loads the parameters from the given parameter file path.
        /// </summary>
        public MultiplexSearch(string mqparFile, int ncores)
        {
            this.ncores = ncores;
            mqpar = MaxQuant2.Basic.MaxQuantParams.Read(mqparFile);
        }

        public MultiplexSearch(MaxQuantParams mqpar, int ncores)
        {
            this.mqpar = mqpar;
            this.ncores = ncores;
        }

        /// <summary>
        /// fileIndex selects an entry of mqpar.FilePaths; a null scannumbers means every MS2 scan
        /// of the run is processed.
        /// </summary>
        public void MultiplexAssemply(int fileIndex, IList<int> scannumbers)
        {
            var rawfileName = mqpar.FilePaths[fileIndex];
            var run = new MaxQuant2.Data.Run(rawfileName).GetPosLayer();
            var identifications = ReadIdentifications(run);
            if (scannumbers == null)
            {
                scannumbers = new List<int>(run.RawFileLayer.Ms2ScanNumbers);
            }
            // Capping prevents idle workers, e.g. 8 cores and 3 scans give 3 workers; an empty
            // scan list gives 0 workers, so no thread starts and the loop exits at once.
            int ncores = Math.Min(this.ncores, scannumbers.Count);
            string basePath = run.PeakListLayer.basePath;
            StreamWriter rescoreFile = new StreamWriter(run.BasePath + "_rescore.txt");
            rescoreFile.WriteLine(StringUtils.Concat("\t", new List<object> {"Scan number", "Precursor", "Precursor count", 
                "Precursor intensity", "Precursor intensity fraction", "Charge", "Num Modifications", "Sequence 1", "Score 1", "Sequence 2", "Score 2",
                "Delta", "Reverse", "Combination count"}));
            var threads = new Thread[ncores];
            var workers = new MultiplexWorker[ncores];
            for (int i = 0; i < ncores; i++)
            {
                // Each worker gets a temporary file suffixed with its index, e.g.
                // basePath_2.msx.aplbin for worker 2, so workers never write to the same binary
                // file.
                workers[i] = new MultiplexWorker(mqpar, fileIndex, run)
                {
                    Writer = rescoreFile,
                    Identifications = identifications,
                    BinaryFile = basePath + "_" + i + ".msx.aplbin"
                };
            }
            var scanqueue = new Queue<int>(scannumbers);
            // Polls the slots continuously: an empty slot takes the next scan and starts Assemble,
            // and a finished thread clears its slot. A worker object is reused across scans, so
            // its Scannumber is only overwritten once its previous thread has ended. The loop ends
            // when no thread is alive and the queue is empty.
            while (true)
            {
                bool isAlive = false;
                for (int i = 0; i < threads.Length; i++)
                {
                    if (threads[i] == null && scanqueue.Count > 0)
                    {
                        workers[i].Scannumber = scanqueue.Dequeue();
                        threads[i] = new Thread(workers[i].Assemble);
                        threads[i].Start();
                    }
                    if (threads[i] != null && threads[i].IsAlive)
                    {
                        isAlive = true;
                    }
                    else
                    {
                        threads[i] = null;
                    }
                }
                if (!isAlive && scanqueue.Count == 0) break;
            }
            Thread.Sleep(5000);
            rescoreFile.Flush();

            // Parallel lists with one entry per spectrum written by any worker: the
            // scan/missed-cleavage pair, the byte offset in that worker's file, and the worker's
            // index.
            var indices = new List<long>();
            var scanPairs = new List<PairC<int, byte>>();
            var workerNum = new List<int>();

            var spectrumReaders = new BinaryReader[workers.Count()];
            for(int i = 0; i < workers.Count(); i++)
            {
                scanPairs.AddRange(workers[i].MsxPairs);
                indices.AddRange(workers[i].FilePointer);
                workerNum.AddRange(ArrayUtils.FillArray<int>(i, workers[i].FilePointer.Count));
                // The worker's writer is closed before a reader is opened on the same file, so the
                // reader sees everything that was written.
                if (workers[i].BinaryWriter != null) workers[i].BinaryWriter.Close();
                spectrumReaders[i] = FileUtils.GetBinaryReader(workers[i].BinaryFile);
            }
            //sort both index and scanpairs 
            int[] order = ArrayUtils.Order(scanPairs.ToArray());
            // The same order is applied to offsets and worker indices so they stay aligned with
            // the sorted pairs.
            indices = ArrayUtils.SubArray(indices, order).ToList();
            workerNum = ArrayUtils.SubArray(workerNum, order).ToList();
            // Splits the sorted pairs into scan numbers and missed-cleavage counts for the final
            // index.
            int[] scans = (from x in ArrayUtils.SubArray(scanPairs, order) select x.First).ToArray();
            byte[] missedCleavages = (from x in ArrayUtils.SubArray(scanPairs, order) select x.Second).ToArray();

            var spectrumFile = basePath + ".msx.aplbin";
            var indexFile = basePath + ".msx.aplind";

            var buffer = new SpecBuffer();
            var output = FileUtils.GetBinaryWriter(spectrumFile);
            IList<long> newIndex = new List<long>();
            // Copies the spectra in sorted order by seeking the owning worker's reader to the
            // recorded offset. The buffer is flushed at i = 100, 200, ..., so the first flush
            // holds 101 spectra, and each flush appends positions to newIndex.
            for (int i = 0; i < indices.Count; i++)
            {
                var reader = spectrumReaders[workerNum[i]];
                reader.BaseStream.Seek(indices[i], SeekOrigin.Begin);
                double[] masses;
                float[] intens;
                string peptide;
                string assembly;
                MsmsDataMsx.ReadSpectrum(reader, out masses, out intens, out peptide, out assembly);
                buffer.Add(new Spectrum(masses, intens), peptide, assembly);
                if (i % 100 == 0 && i > 0)
                {
                    buffer.Flush(output, newIndex);
                }
            }
            // Writes whatever is left after the last periodic flush.
            buffer.Flush(output, newIndex);
            output.Close();
            // Temporary files are deleted only after their readers are closed; a failed delete is
            // logged at debug level and not rethrown.
            for(int i = 0; i < spectrumReaders.Length; i++)
            {
                spectrumReaders[i].Close();
                try
                {
                    File.Delete(workers[i].BinaryFile);
                }
                catch (Exception ex)
                {
                    Logger.Debug(classname, ex.Message);
                }
            }
            // Attaches the merged file, its new offsets and the sorted scan data to the run.
            run.MsmsDataMsx = new MsmsDataMsx(spectrumFile, indexFile, newIndex.ToArray(), scans, missedCleavages); 

            WriteIdentifications(run);

            rescoreFile.Dispose();
        }

        /// <summary>
        /// Collects identifications for each QueryType value, skipping types whose identifications
        /// or index are null.
        /// </summary>
        private IList<Identifications> ReadIdentifications(RunLayer run)
        {
            IList<Identifications> res = new List<Identifications>();
            foreach(var typeName in Enum.GetNames(typeof(QueryType)))
            {
                Logger.Debug(classname, "Read identifications for " + typeName + "  of " + run.RawFileName);
                string query;
                var type = (QueryType)Enum.Parse(typeof(QueryType), typeName);
                var ids = ReadIdentifications(type, run, out query);
                if (ids == null || ids.IdentificationIndex == null) continue;
                res.Add(ids);
            }
            return res;
        }

        /// <summary>
        /// Maps a query type to the run's matching identifications; any value without a case
        /// returns null with query left as "_peak_".
        /// </summary>
        private Identifications ReadIdentifications(QueryType type, RunLayer run, out string query)
        {
            Identifications identifications = null;
            query = "_peak_";
            switch (type)
            {
                case QueryType.Silac: query = "sil0";
                    identifications = run.MultiIdentifications;
                    break;
                case QueryType.Isotope:
                    query = "iso";
                    identifications = run.IsotopeIdentifications;
                    break;
                case QueryType.Unspecified:
                    query = "peak";
                    identifications = run.PeakIdentifications;
                    break;
            }
            return identifications;
        }

        private void WriteIdentifications(RunLayer run)
        {
            foreach (var typeName in Enum.GetNames(typeof(QueryType)))
            {
                var type = (QueryType)Enum.Parse(typeof(QueryType), typeName);
                WriteIdentifications(type, run);
            }
        }

        /// <summary>
        /// Writes a type's identifications only when they have an index; a QueryType value with no
        /// case throws.
        /// </summary>
        private void WriteIdentifications(QueryType type, RunLayer run)
        {
            switch (type)
            {
                case QueryType.Silac:
                    if (run.MultiIdentifications.IdentificationIndex != null) run.MultiIdentifications.Write();
                    break;
                case QueryType.Isotope:
                    if (run.IsotopeIdentifications.IdentificationIndex != null) run.IsotopeIdentifications.Write();
                    break;
                case QueryType.Unspecified:
                    if (run.PeakIdentifications.IdentificationIndex != null) run.PeakIdentifications.Write();
                    break;

                default:
                    throw new Exception("Could not find QueryType!");
            }
        }
    }
}

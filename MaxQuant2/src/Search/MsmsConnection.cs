/*
 * Runs the MS/MS connection step for one raw file or a block of consecutive files. ConnectMsmsMain
 * waits a short random delay, then either handles a single file directly when fewer than two cores
 * are given, or starts an MsmsConnector2 over several files.
 */
using System;
using System.Threading;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Worker;
using Rawfiles;

namespace MaxQuant2.Search
{
    public static class MsmsConnection
    {
        public static void ConnectMsmsMain(string mqparFile, int index, string infoFolder, bool runOnCluster, int ncores, int nfiles)
        {
            var rr = new Random(index);
            // Seeding with the index gives each job its own pause of 0 to 299 ms, staggering jobs
            // that start together.
            Thread.Sleep(rr.Next(300));
            if (ncores < 2)
            {
                ConnectMsms(mqparFile, index);
            }
            else
            {
                var maxNCores = nfiles;
                var nthreads = ncores;
                // Clamps the block so it ends at the last file: nfiles 10, index 8, ncores 4 gives
                // 8 + 4 = 12 > 10, so nthreads becomes 2.
                if (index + nthreads > maxNCores)
                {
                    nthreads = maxNCores - index;
                }
                var connector = new MsmsConnector2(mqparFile, index, nthreads, infoFolder, runOnCluster);
                connector.Start();
            }
        }

        public static void ConnectMsms(string mqparFile, int fileIndex)
        {
            var maxquantParams0 = MaxQuantParams.Read(mqparFile);

            var rawFile0 = maxquantParams0.FilePaths[fileIndex];

            var run = new Run(rawFile0);
            var layer = run.GetPosLayer();
            var msmsData = layer.MsmsData;
            var rawFiles = layer.RawFileLayer;
            var peakLayer = layer.PeakListLayer;
            var params0 = maxquantParams0.GetGroupParamsForFile(fileIndex);
            for (int i = 0; i < rawFiles.Ms2Count; i++)
            {
                var iw = rawFiles.GetMs2IsolationWidth(i);
            }


            // The layer is disposed once the pass over all MS2 scans finishes.
            layer.Dispose();

        }
    }
}

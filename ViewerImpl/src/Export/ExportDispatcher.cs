using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using BasicLib.Util;
using MsLib.Enums;
using ViewerImpl.Forms;

namespace ViewerImpl.Export
{
    /// <summary>
    /// Exports the MS/MS spectrum images of the chosen scans, one task per raw file, on several
    /// threads, and tells the export form how far it has come.
    /// </summary>
    public class ExportDispatcher : WorkDispatcher
    {
        private readonly ExportForm form;
        private readonly Dictionary<string, List<Tuple<int, byte>>> scanIndices;
        private readonly List<string> rawFiles;
        private readonly List<string> outputFolders;
        private readonly Size size;
        private readonly bool showGrid;
        private int done;

        public ExportDispatcher(int nThreads, ExportForm form, Dictionary<string, List<Tuple<int, byte>>> scanIndices,
            List<string> rawFiles, ref List<string> outputFolders, Size size, bool showGrid, string infoFolder,
            bool runOnCluster) : base(nThreads, rawFiles.Count, infoFolder, runOnCluster)
        {
            this.form = form;
            this.scanIndices = scanIndices;
            this.rawFiles = rawFiles;
            this.outputFolders = outputFolders;
            this.size = size;
            this.showGrid = showGrid;
        }

        public bool[] AdditionalExports { get; set; }
        public AnnotationStyle AnnotationStyle { get; set; }
        public DataStyle DataStyle { get; set; }
        public DirectoryStyle DirectoryStyle { get; set; }
        public object ImageFormat { get; set; }

        /// <summary>
        /// The share of raw files done, in percent.
        /// </summary>
        public int Percent
        {
            get { return nTasks == 0 ? 100 : done * 100 / nTasks; }
        }

        public override string GetMessagePrefix()
        {
            return "Exporting spectra ";
        }

        /// <summary>
        /// The scans of a raw file are listed under its name without extension.
        /// </summary>
        protected override void InternalCalculation(int taskIndex)
        {
            string path = rawFiles[taskIndex];
            List<Tuple<int, byte>> scans;
            if (scanIndices.TryGetValue(Path.GetFileNameWithoutExtension(path), out scans))
            {
                form.StatusMessage("Exporting " + Path.GetFileName(path));
                Export.DoViewerExport(path, scans, outputFolders[taskIndex], AdditionalExports, DirectoryStyle, ImageFormat,
                    size, AnnotationStyle, DataStyle, showGrid);
            }
            Interlocked.Increment(ref done);
            form.StatusMessage("Exported " + Path.GetFileName(path));
        }
    }
}

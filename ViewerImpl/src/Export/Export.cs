/*
 * Renders mass-spectrometry plots to image files or data URIs: a peptide sequence plot, a single
 * MS2 spectrum, or a batch of MS2 scans from a raw file. Each entry point sets up a Windows Forms
 * plot control off-screen and can wrap it with an information panel, fragment table and surface
 * plot. It then either draws the control into a bitmap saved in a GDI+ format or paints it through
 * SVG or PDF graphics. The format argument is an ImageFormat or the string "SVG" or "PDF", and its
 * lower-cased ToString also becomes the file extension. Batch export reuses one plot control
 * across scans, reloads its data for each scan, and records progress in a status file and failures
 * in an error log.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Imaging;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Forms.Ms2;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using ViewerImpl.Msms;
using ViewerImpl.Forms;
using Utils;
using ViewerImpl.SpectrumView;
using static ViewerImpl.Msms.Ms2SpectrumPlot;
using static ViewerImpl.SpectrumView.ViewerUtil;


namespace ViewerImpl.Export
{
    public static class Export
    {
        /// <summary>
        /// Renders the peptide sequence plot of one hit and returns either the written file path
        /// or, when base64image is set, a data URI string. Any exception is only written to the
        /// console, so the returned path may name a file that was never created.
        /// </summary>
        public static string DoWebExport(PeptideHit hit, List<Annotation> annotations, FragmentationType fragmentation, object imageFormat, string folder, Size size, bool base64image)
        {
            // The extension comes from the format's lower-cased name, for example ImageFormat.Png
            // gives "peptide.png" and the string "SVG" gives "peptide.svg".
            string filename = Path.Combine(folder, "peptide." + imageFormat.ToString().ToLower());

            try
            {
                var peptidePlot = new PeptidePlot
                {
                    Annotations = annotations,
                    BorderWidth = 0.0F,
                    BackColor = Color.White,
                    FixedMods = hit.FixMods,
                    VarMods = hit.VarMods,
                    FragmentType = fragmentation,
                    Sequence = hit.Sequence,
                    Unit = Unit.MOD,
                    Size = size
                };

                var control = peptidePlot;

                // Invalidating and creating the control makes its handle and layout exist before
                // it is drawn, because it is never shown on screen.
                peptidePlot.Invalidate(true);
                peptidePlot.CreateControl();

                // Any existing file is removed up front, even on the base64 path, which writes
                // nothing to disk.
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }

                if (base64image)
                {
                    // For base64 output the format must be an ImageFormat; the return value is
                    // then the data URI rather than a path.
                    Image image = CreateBitmap(control);
                    filename = ImageToBase64(image, imageFormat as ImageFormat);
                    image.Dispose();
                }
                else
                {
                    if (imageFormat is ImageFormat)
                    {
                        Image image = CreateBitmap(control);
                        image.Save(filename, imageFormat as ImageFormat);
                        image.Dispose();
                    }
                    else if (imageFormat is string && ((string)imageFormat).ToUpper().Equals("SVG"))
                    {
                        var graphics = new SvgGraphicsExposed(filename, control.Width, control.Height);
                        // The background is painted first so that the plot content is drawn over
                        // it.
                        ExportGraphics.DoPaintBackground(graphics, control);
                        ExportGraphics.DoPaint(graphics, control);
                        graphics.Dispose();
                    }
                    else if (imageFormat is string && ((string)imageFormat).ToUpper().Equals("PDF"))
                    {
                        var graphics = new PdfGraphicsExposed(filename, control.Width, control.Height);
                        ExportGraphics.DoPaintBackground(graphics, control);
                        ExportGraphics.DoPaint(graphics, control);
                        graphics.Dispose();
                    }
                    else
                    {
                        // Raised inside the try, so an unknown format ends up only as a console
                        // message and the path is still returned.
                        throw new NotImplementedException($"Export of imageFormat {imageFormat} is not implemented.");
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return filename;
        }

        /// <summary>
        /// Exports one spectrum with a graph supplied by the caller and returns the file path, or a
        /// data URI when image64base is set. RunExport is called with dispose false, so errors are
        /// only logged to the console and the caller keeps ownership of the spectra.
        /// </summary>
        public static string DoWebExport(Spectra spectra, Graph graph, string folder, string filename, bool[] viewOptions, object imageFormat, Size size, AnnotationStyle annotationStyle, DataStyle dataStyle, bool showGrid, bool showLegend, bool showPeptidePlot, bool image64base, PeakDescription peakStyle)
        {
            // This replaces the font styles on a shared static stylesheet, so the change also
            // applies to every later export until something sets it again.
            if (peakStyle != null) StyleConstant.stylesheet.fontStyles = peakStyle;
            var spectrumPlot = new Ms2SpectrumPlot { Size = size, LineColor = Color.Black };
            // initsize is false here, so the header and peptide plot keep their default layout
            // sizes instead of the fixed layout used for batch export.
            InitSpectrumPlot(spectrumPlot, size, annotationStyle, dataStyle, showGrid, false, showLegend, showPeptidePlot);
            spectrumPlot.SpectrumPanel.Spectra = new List<Spectra> { spectra };
            spectrumPlot.SpectrumPanel.Graph = graph;
            // The graph factory has to run after Spectra and Graph are assigned, since it builds
            // the drawn content from them.
            spectrumPlot.SpectrumPanel.RunGraphFactory();
            string f = Path.Combine(folder, filename + "." + imageFormat.ToString().ToLower());
            // No Run is passed, so the surface plot is never filled in for this export.
            RunExport(spectrumPlot, spectra, null, viewOptions, imageFormat, ref f, false, image64base);
            return f;
        }

        /// <summary>
        /// Exports every listed MS2 scan of one raw file, one image per scan. Each tuple holds an
        /// index into the raw file's MS2 scan list and a precursor index. A failure in one scan is
        /// logged and the loop moves on to the next scan.
        /// </summary>
        public static void DoViewerExport(string rawFilePath, IList<Tuple<int, byte>> scanIndices, string folder, bool[] viewOptions, DirectoryStyle dirStyle, object imageFormat, Size size, AnnotationStyle annotationStyle, DataStyle dataStyle, bool showGrid)
        {
            var spectrumPlot = new Ms2SpectrumPlot { Size = size };
            // initsize is true, so the header, peptide plot and spectrum panel get fixed sizes and
            // the control grows taller than the requested size.
            InitSpectrumPlot(spectrumPlot, size, annotationStyle, dataStyle, showGrid, true, true, true);

            string rawFileName = FileUtils.GetFileName(rawFilePath, false);
            var run = new Run(rawFilePath);
            var rawFileLayer = run.GetPosLayer();
            // With AllinOne the logs sit directly in the folder; otherwise they go into a
            // subfolder named after the raw file, for example folder\run1\error.log.
            string errorLogFile = dirStyle == DirectoryStyle.AllinOne ? folder + "\\error.log" : folder + "\\" + rawFileName + "\\error.log";
            string statusFile = dirStyle == DirectoryStyle.AllinOne ? folder + "\\status.log" : folder + "\\" + rawFileName + "\\status.log";
            // Carried through GetFilename by ref across the whole loop, so once the user chooses
            // to overwrite, later existing files are overwritten without asking again.
            bool doOverride = false;
            int numErrors = 0;
            List<string> fileList = new List<string>();
            for (int i = 0; i < scanIndices.Count; i++)
            {
                // Stays -1 in the error log if the failure happens before the scan number is
                // looked up.
                int ms2ScanNumber = -1;
                try
                {
                    // Clears the data of the previous scan, because the same plot control is
                    // reused for every scan.
                    spectrumPlot.InvalidateData();
                    int index = scanIndices[i].Item1;
                    ms2ScanNumber = rawFileLayer.RawFileLayer.Ms2ScanNumbers[index];
                    Spectra spectra = spectrumPlot.ProvideMs2Data(ms2ScanNumber, scanIndices[i].Item2, rawFileLayer, rawFilePath);
                    // Replaced by the scan number that the returned spectra report, so that the
                    // status and error lines show it.
                    ms2ScanNumber = spectra.ScanNumber;
                    spectrumPlot.SpectrumPanel.Spectra = new List<Spectra> { spectra };
                    // Pads the mass axis by 50 on each side, for example data from 150 to 1800 is
                    // shown from 100 to 1850.
                    spectrumPlot.SpectrumPanel.Graph.SetMassRange(spectra.MinMass(dataStyle) - 50, spectra.MaxMass(dataStyle) + 50);
                    spectrumPlot.SpectrumPanel.RunGraphFactory();
                    string filename = GetFilename(spectra, folder, dirStyle, imageFormat, ref doOverride, dataStyle);
                    // Every planned filename is recorded, so that files missing after the loop can
                    // be reported.
                    fileList.Add(filename);
                    // dispose is true, so RunExport clears the per-scan controls and spectra, and
                    // it rethrows errors so that the catch below counts them.
                    RunExport(spectrumPlot, spectra, run, viewOptions, imageFormat, ref filename, true, false);

                    //write status file
                    try
                    {
                        // Overwritten on each scan with the loop position, the error count so far,
                        // the scan number and the raw file path, tab-separated.
                        File.WriteAllText(statusFile, i + "\t" + numErrors + "\t" + ms2ScanNumber + "\t" + rawFilePath);
                    }
                    catch (Exception)
                    {
                        Console.Error.WriteLine("Cannot write to status file");
                    }
                }
                catch (Exception e)//in case of error
                {
                    numErrors++;
                    string error = FileUtils.GetFileName(rawFileName, false) + "\t" + scanIndices[i].Item1 + "\t" + ms2ScanNumber + "\n" +
                                    e.Message + "\n" + e.StackTrace + "\n\n";
                    // Creates the log directory first, because in per-raw-file mode the subfolder
                    // may not exist yet if the first scan failed.
                    Directory.CreateDirectory(Path.GetDirectoryName(errorLogFile));
                    File.AppendAllText(errorLogFile, error);
                }
            }
            if (numErrors > 0)
            {
                // Each planned filename that does not appear in the folder listing gets a note in
                // the error log.
                var files = new List<string>(Directory.GetFiles(folder));
                foreach (var fileName in fileList.Where(t => !files.Contains(t)))
                {
                    File.AppendAllText(errorLogFile, "Could not export: " + fileName + ". Please check previous error messages.");
                }
            }
            // The status file only reflects a run in progress, so it is removed when the loop
            // finishes.
            if (File.Exists(statusFile))
            {
                File.Delete(statusFile);
            }
            spectrumPlot.SpectrumPanel.Dispose();
            spectrumPlot.SpectrumPanel.Dispose();
            spectrumPlot.Dispose();
        }

        /// <summary>
        /// Saves the image into memory in the given format and wraps the bytes as a data URI, for
        /// example "data:image/png;base64,..." for ImageFormat.Png.
        /// </summary>
        private static string ImageToBase64(Image image, ImageFormat format)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, format);

                byte[] byteImage = stream.ToArray();

                string base64 = Convert.ToBase64String(byteImage);

                return $"data:image/{format.ToString().ToLower()};base64,{base64}";
            }
        }

        /// <summary>
        /// Draws the spectrum plot, or the table that wraps it, in the requested format. filename
        /// is passed by ref because base64 output replaces it with the data URI. When dispose is
        /// true, the per-scan controls and the spectra are released afterwards and any exception is
        /// rethrown after logging; otherwise it is only logged.
        /// </summary>
        private static void RunExport(Ms2SpectrumPlot spectrumPlot, Spectra spectra, Run run, IList<bool> viewOptions, object imageFormat, ref string filename, bool dispose, bool base64image)
        {
            try
            {
                PeptideHit pepHit = null;
                // Only the first peptide hit is used; with no hits the plot is exported without
                // the extra panels.
                if (spectra.Hits.Count != 0)
                {
                    pepHit = spectra.Hits[0];
                }
                bool newTable;
                // The returned control is either the spectrum plot itself or a new table that
                // holds it; newTable tells Clear which case applies.
                Control control = GetControlForExport(spectra, pepHit, run, spectrumPlot, viewOptions, out newTable);
                spectrumPlot.Invalidate(true);
                spectrumPlot.CreateControl();

                if (imageFormat is ImageFormat)
                {
                    Image image = CreateBitmap(control);
                    if (base64image)
                    {
                        filename = ImageToBase64(image, imageFormat as ImageFormat);
                    }
                    else
                    {
                        image.Save(filename, imageFormat as ImageFormat);
                    }
                    image.Dispose();
                }
                else if (imageFormat is string && ((string)imageFormat).ToUpper().Equals("SVG"))
                {
                    // Removes any previous file at that path before the vector writer is created
                    // for it.
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                    var graphics = new SvgGraphicsExposed(filename, control.Width, control.Height);
                    ExportGraphics.DoPaintBackground(graphics, control);
                    ExportGraphics.DoPaint(graphics, control);
                    graphics.Dispose();
                }
                else if (imageFormat is string && ((string)imageFormat).ToUpper().Equals("PDF"))
                {
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                    var graphics = new PdfGraphicsExposed(filename, control.Width, control.Height);
                    ExportGraphics.DoPaintBackground(graphics, control);
                    ExportGraphics.DoPaint(graphics, control);
                    graphics.Dispose();
                }
                else
                {
                    throw new NotImplementedException($"Export of imageFormat {imageFormat} is not implemented.");
                }
                // Clear runs only after a successful export; on an exception it is skipped and the
                // exception is rethrown.
                if (dispose)
                {
                    Clear(spectra, control, newTable);
                }
            }
            catch (Exception e)
            {
                
                Console.WriteLine(e.Message);
                if (dispose) throw;
            }
        }
        
        /// <summary>
        /// Exports a multi-panel comparison plot, assigning spectra[i] to sub-plot i, so spectra
        /// must have at least as many entries as there are sub-plots. A format other than an
        /// ImageFormat, "SVG" or "PDF" writes nothing and raises no error.
        /// </summary>
        private static void RunComparisonExport(AdvancedSpectrumPlot plot, IList<Spectra> spectra, object imageFormat, string filename, bool dispose)
        {
            for (int i = 0; i < plot.SpectrumPlots.Count; i++)
            {
                plot.SpectrumPlots[i].SpectrumPanel.Spectra = new List<Spectra> { spectra[i] };
                plot.SpectrumPlots[i].SpectrumPanel.RunGraphFactory();
            }
            
            if (imageFormat is ImageFormat)
            {
                // Only the bitmap path creates the control; the vector paths call the plot's own
                // paint methods directly on the export graphics.
                plot.CreateControl();
                Image image = CreateBitmap(plot);

                image.Save(filename, imageFormat as ImageFormat);
                image.Dispose();
            }
            else if (imageFormat is string && ((string)imageFormat).ToUpper().Equals("SVG"))
            {
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
                var graphics = new SvgGraphicsExposed(filename, plot.Width, plot.Height);
                plot.DoPaintBackground(graphics);
                plot.DoPaint(graphics);
                graphics.Dispose();
            }
            else if (imageFormat is string && ((string)imageFormat).ToUpper().Equals("PDF"))
            {
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
                var graphics = new PdfGraphicsExposed(filename, plot.Width, plot.Height);
                plot.DoPaintBackground(graphics);
                plot.DoPaint(graphics);
                graphics.Dispose();
            }
            if (dispose)
            {
                foreach (Spectra spec in spectra)
                {
                    // Clear is called with newTable false, so only each spectra is disposed and no
                    // child controls are.
                    Clear(spec, plot, false);
                }
            }
        }

        /// <summary>
        /// Adds one sub-plot per entry in showLegend, then configures sub-plot i with entry i of
        /// each list, so all lists must be at least that long. Each sub-plot keeps its own size,
        /// and initsize is false.
        /// </summary>
        private static void InitAdvancedSpectrumPlot(out AdvancedSpectrumPlot plot, Size size, IList<AnnotationStyle> annotationStyle, IList<DataStyle> dataStyle, bool grid, IList<bool> showLegend, IList<bool> showPeptidePlot)
        {
            plot = new AdvancedSpectrumPlot { Size = size };
            foreach (bool b in showLegend)
            {
                plot.AddSpectrumPlot();
            }

            for (int i = 0; i < plot.SpectrumPlots.Count; i++)
            {
                InitSpectrumPlot(plot.SpectrumPlots[i], plot.SpectrumPlots[i].Size, annotationStyle[i], dataStyle[i], grid, false, showLegend[i], showPeptidePlot[i]);
            }
            plot.SetSplitDistance();
        }

        /// <summary>
        /// Configures axes, header and peptide plot visibility and the spectrum panel styles. With
        /// initsize set, it also fixes the panel sizes so that the layout does not depend on the
        /// control ever being shown.
        /// </summary>
        private static void InitSpectrumPlot(Ms2SpectrumPlot spectrumPlot, Size size, AnnotationStyle annotationStyle, DataStyle dataStyle, bool showGrid, bool initsize, bool showLegend, bool showPeptidePlot)
        {
            //init spectrumHeader and PeptidePlot
            spectrumPlot.InvalidateData();
            spectrumPlot.IsSpectrumHeaderVisible = showLegend;
            spectrumPlot.IsPeptidePlotVisible = showPeptidePlot;
            // With neither legend nor peptide plot shown, the top panel is dropped, and the size
            // code below then skips its top-panel steps.
            if (!showLegend && !showPeptidePlot)
            {
                spectrumPlot.TopPanel = null;
            }
            
            // The top axis is hidden and removed, so only the left, right and bottom axes are
            // drawn.
            if(spectrumPlot.TopAxis != null)
            {
                spectrumPlot.TopAxis.Visible = false;
                spectrumPlot.TopAxis = null;
            }
            if (spectrumPlot.RightAxis != null)
            {
                spectrumPlot.RightAxis.Visible = true;
                spectrumPlot.RightAxis.Text = "Intensity";
            }
            if (spectrumPlot.LeftAxis != null)
            {
                spectrumPlot.LeftAxis.Visible = true;
                spectrumPlot.LeftAxis.Text = "Relative Abundance";
            }

            if (spectrumPlot.BottomAxis != null)
            {
                spectrumPlot.BottomAxis.Visible = true;
                spectrumPlot.BottomAxis.Text = "m/z [amu]";
            }

            spectrumPlot.PeptidePlot.BorderColor = Color.White;
            spectrumPlot.SpectrumHeader.BorderColor = Color.White;
            if (initsize)
            {
                //set size of SpectrumHeader and PeptidePlot
                int width = size.Width;
                // The full requested height goes to the bottom panel, so the top panel adds to the
                // total height rather than sharing it.
                int heightBottomPanel = size.Height;

                spectrumPlot.SpectrumHeader.Margin = new Padding(50, 10, 50, 0);
                spectrumPlot.PeptidePlot.Margin = new Padding(50, 0, 50, 10);
                spectrumPlot.PeptidePlot.Padding = new Padding(0, 0, 0, 10);
                // Both top elements are at least 90 pixels high, and their maximum height is later
                // pinned to this minimum.
                spectrumPlot.PeptidePlot.MinimumSize = new Size(0, 90);
                spectrumPlot.SpectrumHeader.MinimumSize = new Size(0, 90);

                var temp = spectrumPlot.TopPanel as SplitContainer;
                if (temp != null)
                {
                    temp.Panel1MinSize = spectrumPlot.PeptidePlot.Height;
                    temp.Panel2MinSize = spectrumPlot.SpectrumHeader.Height;
                }
                if (spectrumPlot.TopPanel != null)
                {
                    // Minimum and maximum are the same, which locks the top panel to the summed
                    // heights of header and peptide plot.
                    spectrumPlot.TopPanel.MinimumSize = new Size(width, spectrumPlot.SpectrumHeader.Height + spectrumPlot.PeptidePlot.Height);
                    spectrumPlot.TopPanel.MaximumSize = new Size(width, spectrumPlot.SpectrumHeader.Height + spectrumPlot.PeptidePlot.Height);
                }
                
                spectrumPlot.BottomPanel.MinimumSize = new Size(width, heightBottomPanel);
                spectrumPlot.BottomPanel.MaximumSize = new Size(width, heightBottomPanel);
                if (spectrumPlot.TopPanel != null)
                {
                    spectrumPlot.MinimumSize = new Size(width, spectrumPlot.TopPanel.Height + spectrumPlot.BottomPanel.Height);
                    // For example, a requested 1200 by 800 with header and peptide plot both 90
                    // high gives a 1200 by 980 plot.
                    spectrumPlot.Size = new Size(width, spectrumPlot.TopPanel.Height + spectrumPlot.BottomPanel.Height);
                }

                spectrumPlot.PeptidePlot.MaximumSize = new Size(width, spectrumPlot.PeptidePlot.MinimumSize.Height);
                spectrumPlot.SpectrumHeader.MaximumSize = new Size(width, spectrumPlot.SpectrumHeader.MinimumSize.Height);

                var vsplit = spectrumPlot.Controls[0] as SplitContainer;
                // Minimum pane sizes on the outer split keep it from shrinking the top panel or
                // the spectrum area.
                if (vsplit != null && spectrumPlot.TopPanel!=null)//spectrumplot is horizontal split container
                {
                    vsplit.Panel1MinSize = spectrumPlot.TopPanel.Height;
                    vsplit.Panel2MinSize = heightBottomPanel;
                    
                }
            }

            spectrumPlot.SpectrumPanel.OldWidth = spectrumPlot.SpectrumPanel.Width;

            spectrumPlot.SpectrumPanel.AnnotationStyle = annotationStyle;
            spectrumPlot.SpectrumPanel.DataStyle = dataStyle;
        }

        /// <summary>
        /// Builds the output path for one scan. It asks the user when the file already exists and
        /// overwriting has not been chosen yet: Yes overwrites and sets doOverride, No picks a
        /// numbered name, and Cancel returns null.
        /// </summary>
        private static string GetFilename(Spectra spectra, string folder, DirectoryStyle dirStyle, object imageFormat, ref bool doOverride, DataStyle dataStyle)
        {
            string filename;
            if (spectra.RawFileName != null)
            {
                // For example raw file "run1", scan 1234 with two precursors and precursor index 1
                // give "run1_Scannumber1234_1"; with one precursor the suffix is left off.
                filename = spectra.RawFileName + "_Scannumber" + spectra.ScanNumber + 
                    (spectra.NumPrecursors > 1 ? "_" + spectra.PrecursorIndex : "");
            }
            else
            {
                // Without a raw file name, the scan number and the data style are used, for
                // example "1234_" followed by the lower-cased style name.
                filename = spectra.ScanNumber + "_" + dataStyle.ToString().ToLower();
            }

            string path;
            if (dirStyle == DirectoryStyle.AllinOne)
            {
                path = folder;
            }
            else
            {
                // Outside AllinOne mode, each raw file gets its own subfolder, which is created on
                // first use.
                path = folder + "\\" + spectra.RawFileName;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }

            string type = imageFormat.ToString().ToLower();
            string fileName = path + @"\" + filename + @"." + type;
            if (File.Exists(fileName) && !doOverride)
            {
                bool doAutoRename = false;
                string question = "File " + fileName + " exists. Overwrite?";
                // A modal dialog, so the batch loop waits here until the user answers.
                DialogResult result1 = MessageBox.Show(question, "Error Detected in Input", MessageBoxButtons.YesNoCancel);
                if (result1 == DialogResult.Yes)
                {
                    doOverride = true;
                    return fileName;
                }
                if (result1 == DialogResult.No)
                {
                    doAutoRename = true;
                }
                if (doAutoRename)
                {
                    int i = 1;
                    // Counts up until a free name is found, for example run1_Scannumber1234.png
                    // becomes run1_Scannumber1234-1.png, then -2, and so on.
                    while (File.Exists(fileName))
                    {
                        fileName = path + @"\" + filename + "-" + i + "." + imageFormat.ToString().ToLower();
                        ++i;
                    }
                    return fileName;
                }
                return null;
            }
            return fileName;
        }

        /// <summary>
        /// viewOptions holds three flags in the order information panel, fragment table, surface
        /// plot. With a peptide hit and at least one flag set, the spectrum plot goes in the top
        /// row of a new table and the chosen panels share the row below it, in that order;
        /// otherwise the plot itself is returned.
        /// </summary>
        private static Control GetControlForExport(Spectra spectra, PeptideHit pepHit, Run run, Ms2SpectrumPlot spectrumPlot, IList<bool> viewOptions, out bool newTable)
        {
            TableLayoutPanel vsplit = null;
            TableLayoutPanel hsplit = null;
            InformationPanel infoPanel = null;
            PeptideFragmentTable fragTable = null;
            PictureBox surfacePlot = null;
            bool showInformation = viewOptions[0];
            bool showFragmentTable = viewOptions[1];
            bool showSurfacePlot = viewOptions[2];

            if (pepHit != null && (showFragmentTable || showInformation || showSurfacePlot))
            {
                hsplit = new TableLayoutPanel // actually vertical, but container is flipped.
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White
                };
                if (showInformation)
                {
                    infoPanel = new InformationPanel(spectra, pepHit)
                    {
                        Dock = DockStyle.Fill
                    };
                    hsplit.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    hsplit.Controls.Add(infoPanel, hsplit.Controls.Count, 0);
                }
                if (showFragmentTable)
                {
                    var fragmentTable = new PeptideFragmentTable(pepHit, GetAnnotations(0, spectrumPlot.SpectrumPanel.Graph), spectra.FragmentSpectrumSettings.Tolerance.Unit);
                    fragmentTable.Dock = DockStyle.Fill;
                    fragmentTable.BackColor = Color.White;
                    fragTable = fragmentTable;
                    fragTable.Font = new Font(fragTable.Font.FontFamily, fragTable.MinFontSize);
                    fragTable.Init();
                    hsplit.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    hsplit.Controls.Add(fragTable, hsplit.Controls.Count, 0);
                }
                if (showSurfacePlot)
                {
                    surfacePlot = new PictureBox
                    {
                        Dock = DockStyle.Fill,
                        SizeMode = PictureBoxSizeMode.StretchImage
                    };
                    hsplit.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    hsplit.Controls.Add(surfacePlot, hsplit.Controls.Count, 0);
                }
                vsplit = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White
                };
                // The first row gets the plot's current absolute height, so the plot keeps its
                // size and the panels go below it.
                vsplit.RowStyles.Add(new RowStyle(SizeType.Absolute, spectrumPlot.Height));
                vsplit.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                vsplit.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                vsplit.Controls.Add(spectrumPlot, 0, 0);
                vsplit.Controls.Add(hsplit, 0, 1);
                vsplit.ColumnCount = 2;
                hsplit.ColumnCount = hsplit.Controls.Count;
            }

            //work on container sizes
            int maxHeight = 0;
            var widths = new int[3];
            if (vsplit != null)
            {

                // Loaded from the spectra's combined path; it is used to check that the hit's
                // evidence exists before the surface plot is built.
                CombinedData combined = new CombinedData(spectra.CombinedPath);
                if (infoPanel != null)
                {
                    if (infoPanel.MinimumSize.Height > maxHeight)
                    {
                        // The information panel's height is scaled up by half, for example a
                        // 200-pixel minimum gives a 300-pixel row.
                        maxHeight = (int)(infoPanel.MinimumSize.Height * 1.5F);
                    }
                    widths[0] = infoPanel.MinimumSize.Width;
                }

                if (fragTable != null && !string.IsNullOrEmpty(pepHit.Sequence))
                {
                    if (fragTable.Height > maxHeight)
                    {
                        maxHeight = fragTable.MinimumSize.Height;
                    }
                    widths[1] = fragTable.MinimumSize.Width;
                }
                if (surfacePlot != null && run != null && combined.GetEvidenceAt(pepHit.MsmsHit.EvidenceId) != null)
                {
                    // The surface plot gets whatever width the other two panels leave, for example
                    // 1200 minus 300 minus 500 gives 400.
                    widths[2] = hsplit.Width - widths[0] - widths[1];
                }

                if (maxHeight == 0)
                {
                    // When no panel set a height, the row uses half the spectrum panel's height,
                    // for example 200 for a 400-pixel panel.
                    maxHeight = spectrumPlot.SpectrumPanel.Height / 2;
                }
                if (infoPanel != null)
                {
                    infoPanel.MinimumSize = new Size(widths[0], maxHeight);
                }
                if (fragTable != null && !string.IsNullOrEmpty(pepHit.Sequence))
                {
                    fragTable.MinimumSize = new Size(widths[1], maxHeight);
                    fragTable.DoResize();
                }
                if (surfacePlot != null && run != null && combined.GetEvidenceAt(pepHit.MsmsHit.EvidenceId) != null)
                {
                    // The heat map is built at the computed cell size and stored on the plot, then
                    // copied into the picture box.
                    ProvideSurfacePlot(spectrumPlot, spectra, run, pepHit, combined.GetMqParamsFile(), new Size(widths[2], maxHeight));
                    surfacePlot.Image = spectrumPlot.SurfaceImage;
                }
                hsplit.RowStyles.Add(new RowStyle(SizeType.Absolute, maxHeight));
                // The table's height is the plot plus the panel row, so the exported image
                // includes both.
                vsplit.Size = new Size(spectrumPlot.Width, spectrumPlot.Height + maxHeight);

                newTable = true;
                return vsplit;
            }
            else
            {
                newTable = false;
                return spectrumPlot;
            }
        }

        /// <summary>
        /// Looks up the hit's evidence, reads the parameters file to find the raw file's parameter
        /// group, and stores a heat map for this scan and precursor on the plot. It returns without
        /// changes when the plot is null, the evidence id is -1, or no evidence exists for that id.
        /// </summary>
        private static void ProvideSurfacePlot(Ms2SpectrumPlot spectrumPlot, Spectra spectra, Run run, PeptideHit peptide, string mqparFile, Size size)
        {
            if (spectrumPlot == null) return;
            int evidenceId = peptide.MsmsHit.EvidenceId;
            if (evidenceId == -1) return;
            CombinedData combined = new CombinedData(spectra.CombinedPath);
            if (combined.GetEvidenceAt(evidenceId) == null) return;
            var mqpar = MaxQuantParams.Read(mqparFile);
            int rawFileIndex = mqpar.GetRawFileIndex(run.RawFileName);
            int paramGroup = mqpar.ParamGroupIndices[rawFileIndex];
            Tuple<int, byte> msmsIndex = new Tuple<int, byte>(spectra.ScanNumber, spectra.PrecursorIndex);
            spectrumPlot.SurfaceImage = ProvideHeatMap(evidenceId, msmsIndex, run, combined, mqpar, paramGroup, size);
        }

        /// <summary>
        /// Draws the control into a bitmap the size of the control, created from the control's own
        /// Graphics. It returns null when an ArgumentException occurs, for example when a width or
        /// height is zero.
        /// </summary>
        private static Image CreateBitmap(Control control)
        {
            Bitmap bitmap = null;
            using (Graphics g = control.CreateGraphics())
            {
                try
                {
                    Rectangle rect = new Rectangle(new Point(0, 0), control.Size);
                    bitmap = new Bitmap(rect.Width, rect.Height, g);
                    control.DrawToBitmap(bitmap, rect);

                }
                catch (ArgumentException)
                {
                    if (bitmap != null)
                    {
                        bitmap.Dispose();
                    }
                    bitmap = null;
                }
            }
            return bitmap;
        }

        #region private methods
        /// <summary>
        /// The spectrum plot is not disposed here, because batch export reuses it for the next
        /// scan. The forced collection releases memory from each scan before the next one is
        /// loaded.
        /// </summary>
        private static void Clear(Spectra spectra, Control control, bool newTable)
        {
            if (control != null && newTable)//dispose all members of hsplit, which are not disposed elsewhere (e.g., the spectrumplot)
            {
                // Controls[1] is the lower panel row added second in GetControlForExport.
                foreach (Control c in control.Controls[1].Controls)
                {
                    c.Dispose();
                }
            }
            spectra.Dispose();

            GC.Collect();
        }
        #endregion
    }
}

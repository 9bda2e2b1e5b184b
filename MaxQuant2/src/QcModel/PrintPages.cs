/*
 * Renders a dataset's quality-control report into a PDF file, one page at a time. Print draws
 * either one front page, or paged summary tables followed by a parameter page. When there is more
 * than one run it adds pages of summary graphs, and it ends with one detail page per run. Each
 * page control is sized to the sheet, initialized, given its handle with CreateControl, painted
 * onto the shared PDF graphics and disposed before the next one is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using MaxQuant2.QcModel.Pages;
using Utils;
using Utils.Util;

namespace MaxQuant2.QcModel
{
    public class PrintPages
    {
        private readonly string filename;
        private readonly PaperSize papersize;

        public PrintPages(string filename)
        {
            this.filename = filename;
            // The size is in hundredths of an inch, 11.69 by 8.27, an A4 sheet in landscape. No
            // printer is asked: the pages go to a PDF file.
            papersize = new PaperSize("Customized", 1169, 827);
        }

        public void Print(Dataset dataset)
        {
            var printer = new PdfGraphicsExposed(filename, papersize.Width, papersize.Height);
            int index;
            // Under 20 runs a single front page is bound to all summaries; otherwise the summaries
            // are split into table pages of 30.
            if(dataset.Runs.Count < 20)
            {
                var frontPage = new FrontPage {Size = new Size(papersize.Width, papersize.Height), SummaryBindingSource = dataset.Summaries};
                frontPage.Init(dataset);
                frontPage.CreateControl();
                frontPage.DoPaint(printer);
                frontPage.Dispose();
            }
            else
            {
                int pages = 0;
                // This loop yields the ceiling of the summary count over 30: 65 summaries give 3
                // pages holding 30, 30 and 5. With no summaries no table page is drawn.
                while (30 * pages < dataset.Summaries.Count)
                {
                    pages++;
                }
                for (int i = 0; i < pages; i++)
                {
                    var table = new SummaryTablePage() { Size = new Size(papersize.Width, papersize.Height) };
                    var source = new SortableBindingList<Summary.Summary>();
                    for (int j = i * 30; j < (i + 1) * 30 && j < dataset.Summaries.Count; j++)
                    {
                        source.Add(dataset.Summaries[j]);
                    }
                    table.SummaryBindingSource = source;

                    table.Init(dataset);
                    table.CreateControl();

                    // Only pages after the first open with NewPage.
                    if (i != 0)
                    {
                        printer.NewPage();
                    }
                    table.DoPaint(printer);
                    table.Dispose();
                }
                var par = new ParamPage { Size = new Size(papersize.Width, papersize.Height) };
                par.Init(dataset);
                par.CreateControl();
                printer.NewPage();
                par.DoPaint(printer);
                par.Dispose();
            }
            if (dataset.Runs.Count > 1)
            {
                var multipleRun = new List<bool>();
                var tempPage = new SummaryGraphPage();
                // CollectControls is handed the empty flag list, and the loop below reads one flag
                // per returned control; tempPage only supplies its font.
                var toShow = SummaryGraphPage.CollectControls(dataset, multipleRun, tempPage.Font);
                // Graphs per page shrink as runs grow: up to 6 runs give 9, 7 to 12 give 6, 13 to
                // 24 give 4, above 24 give 2.
                int maxGraphs = 9;
                if (dataset.Runs.Count > 6)
                    maxGraphs = 6;
                if (dataset.Runs.Count > 12)
                    maxGraphs = 4;
                if (dataset.Runs.Count > 24)
                    maxGraphs = 2;
                if (dataset.Runs.Count > 30)
                    maxGraphs = 2;

                index = 0;
                while (index < toShow.Count)
                {
                    var sortPage = new SummaryGraphPage { Size = new Size(papersize.Width, papersize.Height) };
                    var plots = new List<Control>();
                    // A control flagged in multipleRun gets a page to itself. It is taken alone
                    // when it comes first on the page; otherwise the page closes before it. Flags
                    // F, F, T, F give pages with controls 0 and 1, then 2, then 3. The first
                    // control is always taken, so index always advances.
                    for (int j = index; plots.Count < maxGraphs && j < toShow.Count; j++)
                    {
                        if (multipleRun[j])
                        {
                            if (j == index)
                            {
                                plots.Add(toShow[j]);
                            }
                            break;
                        }
                        plots.Add(toShow[j]);
                    }
                    index += plots.Count;
                    sortPage.Init(plots, dataset);
                    sortPage.CreateControl();
                    printer.NewPage();
                    sortPage.DoPaint(printer);
                    sortPage.Dispose();
                }
            }
            // Runs and summaries are paired by position, stopping at the shorter list.
            for (int i = 0; i < dataset.Runs.Count && i < dataset.Summaries.Count; i++ )
            {
                var run = dataset.Runs[i];
                var detailPage = new DetailPage { Size = new Size(papersize.Width, papersize.Height) };
                detailPage.Init(run, dataset.Summaries[i]);
                detailPage.CreateControl();
                detailPage.ClearSelection();
                printer.NewPage();
                detailPage.DoPaint(printer);
                detailPage.Dispose();
            }
            printer.Dispose();
        }
    }
}

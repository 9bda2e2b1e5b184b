/*
 * Delegate types for spectrum view events: axis range changes, legend and peptide-plot data
 * requests, and raw-file runs with a spectrum provider.
 */
using System;
using System.Windows.Forms;

using MsLib;

namespace ViewerImpl.SpectrumView
{
    public delegate void AxisHandler(double min, double max);

    public delegate void LegendDataNeedHandler(object source, EventArgs e);

    public delegate void PeptidePlotDataNeedHandler(object source, EventArgs e);

    public delegate void RunNeedHandler(Ms2SpectrumProvider dataProvider, string rawfilePath);
}

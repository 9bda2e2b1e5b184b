/*
 * Defines the tracks that each draw one row of a protein in the sequence viewer. Each subclass
 * supplies a row title and a RenderTrack method that draws one character per residue cell for a
 * given protein group and protein. Callers pass the visible cell range, the horizontal scroll
 * offset in pixels and the row's top edge in view coordinates, so a character for cell c lands at
 * c*CellWidth - x. Track data comes from SequenceWindow2 getters. Feature tracks pick their color
 * from the hash of each feature's type or name.
 */
using System;
using System.Drawing;

namespace ViewerImpl.Sequence
{
    public abstract class DisplayTrack
    {
        public abstract String Title { get; }

        /// <summary>
        /// startInd and endInd are inclusive cell indices of the visible columns. x is the
        /// horizontal scroll offset subtracted from each cell's pixel position. y1 is the track's
        /// top edge already shifted by the vertical scroll.
        /// </summary>
        public abstract void RenderTrack(int protGroupInd, int protInd, BasicLib.Graphic.IGraphics g, SequenceWindow2 sequenceWindow, int startInd, int endInd, int x, int y1);

    }

    public class DisplayTrackSequence : DisplayTrack
    {
        /// <summary>
        /// A monospaced font keeps glyph widths uniform from one residue cell to the next.
        /// </summary>
        public static readonly Font sequenceFont = new Font("Courier New", 6f, FontStyle.Bold);
        public override string Title
        {
            get { return "Sequence"; }
        }

        public override void RenderTrack(int protGroupInd, int protInd, BasicLib.Graphic.IGraphics g, SequenceWindow2 sequenceWindow, int startInd, int endInd, int x, int y1)
        {
            int protLen = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            // Nothing is drawn when the first visible cell lies past the protein's length.
            if (startInd > protLen)
                return;
            string protId = sequenceWindow.ProteinIds[protGroupInd][protInd];
            int groupIndex = sequenceWindow.GroupIndices[protGroupInd];
            // Sequence coloring depends on the group's peptide ids and razor flags, which are
            // looked up by group index rather than protein index.
            var si = sequenceWindow.GetSequenceInfo(protId, sequenceWindow.PeptideIds[protGroupInd], sequenceWindow.Razor[protGroupInd]);
            string seq = si.Sequence;
            Brush[] brushes = si.GetBrushes();
            // Cells are 0-based, so residue i sits at i*CellWidth - x. Negative indices are
            // skipped, and the loop stops once i passes the sequence, since endInd can run beyond
            // it.
            for (int i = startInd; i <= endInd; i++)
            {
                int x1 = i * sequenceWindow.CellWidth - x;
                if (i < 0)
                    continue;
                if (i >= seq.Length)
                    break;
                string s = "" + seq[i];
                // Residues covered by no peptide have a null brush and are drawn black.
                Brush brush = brushes[i] ?? Brushes.Black;
                // The one-pixel upward shift is the same one the other tracks and the row-header
                // labels use.
                g.DrawString(s, sequenceFont, brush, x1, y1 - 1);
            }
        }
    }

    public class DisplayTrackKnownMods : DisplayTrack
    {
        public static readonly Font modFont = new Font("Courier New", 6f, FontStyle.Bold);
        public override string Title
        {
            get { return "Known modifications"; }
        }

        public override void RenderTrack(int protGroupInd, int protInd, BasicLib.Graphic.IGraphics g, SequenceWindow2 sequenceWindow, int startInd, int endInd, int x, int y1)
        {
            int protLen = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            if (startInd > protLen)
                return;
            KnownModsTrackInfo mi = sequenceWindow.GetKnownModsInfo(protGroupInd, protInd);
            // Every modification is drawn regardless of startInd and endInd; those outside the
            // visible columns get x positions outside the view.
            for (int modInd = 0; modInd < mi.Count; modInd++)
            {
                int i = mi.ModPos[modInd];
                string m = mi.ModTypes[modInd];
                // Equal type strings give equal hashes and so the same color from
                // GetPredefinedColor. The symbol is the type's first character, or a space for an
                // empty type.
                int h = m.GetHashCode();
                char symbol = m.Length > 0 ? m[0] : ' ';
                Color color = BasicLib.Forms.Base.FormUtil.GetPredefinedColor(h);
                Brush brush = new SolidBrush(color);
                // Positions here are treated as 1-based: a modification at position 5 is drawn in
                // cell 4, at 4*CellWidth - x.
                int x1 = (i - 1)*sequenceWindow.CellWidth - x;
                g.DrawString("" + symbol, modFont, brush, x1, y1 - 1);
            }
        }
    }

    public class DisplayTrackMeasuredMods : DisplayTrack
    {
        public static readonly Font modFont = new Font("Courier New", 6f, FontStyle.Bold);

        public override string Title
        {
            get { return "Measured modifications"; }
        }

        public override void RenderTrack(int protGroupInd, int protInd, BasicLib.Graphic.IGraphics g, SequenceWindow2 sequenceWindow, int startInd, int endInd, int x, int y1)
        {
            int protLen = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            if (startInd > protLen)
                return;
            MeasuredModsTrackInfo mi = sequenceWindow.GetMeasuredModsInfo(protGroupInd, protInd);
            for (int modInd = 0; modInd < mi.Count; modInd++)
            {
                int i = mi.ModPos[modInd];
                string m = mi.ModTypes[modInd];
                int h = m.GetHashCode();
                char symbol = m.Length > 0 ? m[0] : ' ';
                Color color = BasicLib.Forms.Base.FormUtil.GetPredefinedColor(h);
                Brush brush = new SolidBrush(color);
                // Positions here are used directly as 0-based cell indices, so position 5 is drawn
                // in cell 5.
                int x1 = i*sequenceWindow.CellWidth - x;
                g.DrawString("" + symbol, modFont, brush, x1, y1 - 1);
            }
        }
    }

    public class DisplayTrackPfamDomains : DisplayTrack
    {
        public static readonly Font modFont = new Font("Courier New", 6f, FontStyle.Bold);

        public override string Title
        {
            get { return "Pfam domains"; }
        }

        public override void RenderTrack(int protGroupInd, int protInd, BasicLib.Graphic.IGraphics g, SequenceWindow2 sequenceWindow, int startInd, int endInd, int x, int y1)
        {
            int protLen = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            if (startInd > protLen)
                return;

            PfamDomainsTrackInfo pi = sequenceWindow.GetPfamDomainsInfo(protGroupInd, protInd);
            for (int domInd = 0; domInd < pi.Count; domInd++)
            {
                int start = pi.PfamStart[domInd];
                int end = pi.PfamEnd[domInd];
                string name = pi.PfamNames[domInd];
                int h = name.GetHashCode();
                Color color = BasicLib.Forms.Base.FormUtil.GetPredefinedColor(h);
                Brush brush = new SolidBrush(color);

                // Every residue from start to end inclusive gets one letter, cycling through the
                // domain name. For the name "Kinase" starting at 10, positions 10 to 13 show K, i,
                // n, a.
                for (int i = start; i <= end; i++)
                {
                    int j = name.Length > 0 ? (i - start)% name.Length : 0;
                    char symbol = name.Length > 0 ? name[j] : ' ';
                    // Positions are 1-based, so position 10 is drawn in cell 9.
                    int x1 = (i-1)*sequenceWindow.CellWidth - x;
                    g.DrawString(""+symbol, modFont, brush, x1, y1 - 1);
                }
            }
        }

    }

    public class DisplayTrackUniprotFeature : DisplayTrack
    {
        public static readonly Font modFont = new Font("Courier New", 6f, FontStyle.Bold);

        private readonly string title;

        /// <summary>
        /// The title both labels the row and is passed back to GetUniprotFeatureInfo as the key
        /// that selects which features to draw.
        /// </summary>
        public DisplayTrackUniprotFeature(string title)
        {
            this.title = title;
        }

        public override string Title
        {
            get { return title; }
        }

        public override void RenderTrack(int protGroupInd, int protInd, BasicLib.Graphic.IGraphics g, SequenceWindow2 sequenceWindow, int startInd, int endInd, int x, int y1)
        {
            int protLen = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            if (startInd > protLen)
                return;

            UniprotFeatureTrackInfo ui = sequenceWindow.GetUniprotFeatureInfo(protGroupInd, protInd, Title);
            for (int i = 0; i < ui.Count; i++)
            {
                Utils.Parser.UniprotFeature uf = ui.UpFeatures[i];
                // Feature bounds are stored as text, and int.Parse throws on any value that is not
                // an integer.
                int start = int.Parse(uf.FeatureBegin);
                int end = int.Parse(uf.FeatureEnd);
                string name = uf.FeatureDescription;
                int h = name.GetHashCode();
                Color color = BasicLib.Forms.Base.FormUtil.GetPredefinedColor(h);
                Brush brush = new SolidBrush(color);

                for (int pos = start; pos <= end; pos++)
                {
                    int j = name.Length > 0 ? (pos - start)% name.Length : 0;
                    // An empty description fills the feature's cells with 'X' rather than a space.
                    char symbol = name.Length > 0 ? name[j] : 'X';
                    int x1 = (pos-1) * sequenceWindow.CellWidth - x;
                    g.DrawString("" + symbol, modFont, brush, x1, y1 - 1);
                }
            }
        }
    }
}

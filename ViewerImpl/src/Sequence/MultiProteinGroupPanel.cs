/*
 * Scrollable panel that stacks protein groups vertically and draws them in three regions: a column
 * header with residue numbers, a row header with protein and track labels, and a main view where
 * each DisplayTrack renders its row. SequenceWindow2 supplies the data and the geometry (cell
 * size, gaps, group start offsets, track list). With no window set, the panel reports a 100-by-100
 * size and paints nothing. Within each visible group, every protein takes one row per track in
 * track order, followed by a separator line. ExportPdf replays the same three paint routines into
 * a PDF.
 */
using System;
using System.Drawing;
using BasicLib.Forms.Scroll;
using BasicLib.Util;
using Utils;

namespace ViewerImpl.Sequence
{
    public class MultiProteinGroupPanel : CompoundScrollableControl
    {
        /// <summary>
        /// Light grey used for alternating stripes, both on even residue columns in the header and
        /// on even-indexed track rows.
        /// </summary>
        private static readonly Color oddBgColor = Color.FromArgb(247, 247, 247);
        private static readonly Brush oddBgBrush = new SolidBrush(oddBgColor);
        public static readonly Font rowHeaderFont = new Font("Arial Unicode MS", 7f);
        public static readonly Font numbersFont = new Font("Arial Unicode MS", 6f);

        private SequenceWindow2 sequenceWindow;

        public SequenceWindow2 SequenceWindow
        {
            get { return sequenceWindow; }
            set { sequenceWindow = value; }
        }

        public override int TotalWidth
        {
            get { return SequenceWindow == null ? 100 : SequenceWindow.TotalWidth; }
        }

        public override int TotalHeight
        {
            get { return SequenceWindow == null ? 100 : SequenceWindow.TotalHeight; }
        }

        protected override void OnPaintColumnHeaderView(BasicLib.Graphic.IGraphics g, int x, int width)
        {
            if (SequenceWindow == null || SequenceWindow.GroupIndices == null || SequenceWindow.GroupIndices.Length == 0)
                return;
            // The visible cells run from x/CellWidth to (x+width)/CellWidth inclusive. With
            // CellWidth 10, x 35 and width 50, that is cells 3 to 8.
            int x1 = x/SequenceWindow.CellWidth;
            int x2 = (x + width)/SequenceWindow.CellWidth;
            if (x1 < 0)
                return;
            for (int i = x1; i <= x2; i++)
            {
                int xx = i*SequenceWindow.CellWidth - x;
                // Even cells get a stripe in the header's lower half, where the per-cell digits
                // are drawn.
                if (i%2 == 0)
                    g.FillRectangle(oddBgBrush, xx, ColumnHeaderHeight/2, SequenceWindow.CellWidth, ColumnHeaderHeight/2);
                // Column numbers are 1-based, so cell 0 is labelled 1.
                int i2 = i + 1;
                string m = GetNumberString(i2, SequenceWindow.CellWidth);
                g.DrawString(m, numbersFont, Brushes.Black, xx, ColumnHeaderHeight/2 - 1);
                // Every tenth position also gets its full number in the upper half, since the
                // per-cell label may be truncated.
                if (i2%10 == 0)
                    g.DrawString("" + i2, numbersFont, Brushes.Black, xx, -1f);
            }
        }

        /// <summary>
        /// Returns i as text cut to its last cellWidth/5 digits so that it fits in one cell. With
        /// cellWidth 10, 123 becomes "23". A cellWidth under 5 yields an empty string.
        /// </summary>
        public static string GetNumberString(int i, int cellWidth)
        {
            string s = "" + i;
            int maxChars = cellWidth/5;
            if (s.Length <= maxChars)
                return s;
            else
                return s.Substring(s.Length - maxChars, maxChars);
        }

        protected override void OnPaintCornerView(BasicLib.Graphic.IGraphics g)
        {
        }

        protected override void OnPaintMainView(BasicLib.Graphic.IGraphics g, int x, int y, int width, int height)
        {
            if (SequenceWindow == null || SequenceWindow.GroupIndices == null || SequenceWindow.GroupIndices.Length == 0)
                return;

            var tracks = SequenceWindow.GetTracks();

            var starts =SequenceWindow.ProteinGroupStarts;
            // The group range is widened by one on each side of the indices found for the view's
            // top and bottom, then clamped to the array. This way a group that starts above the
            // view but reaches into it is still painted.
            int groupInd1 = Math.Max(0, ArrayUtils.CeilIndex(starts, y) - 1);
            int groupInd2 = Math.Min(starts.Length - 1, ArrayUtils.FloorIndex(starts, y + height) + 1);
            if (groupInd1 < 0 || groupInd2 < 0)
                return;
            for (int i = groupInd1; i <= groupInd2; i++ )
            {
                if (i >= starts.Length)
                    continue;
                PaintMainViewProteinGroup(i, starts[i], g, x, y, width, height, tracks);
            }
        }

        protected override void OnPaintRowHeaderView(BasicLib.Graphic.IGraphics g, int y, int height)
        {
            if (SequenceWindow == null || SequenceWindow.GroupIndices == null || SequenceWindow.GroupIndices.Length == 0)
                return;
            var tracks = SequenceWindow.GetTracks();

            var starts =SequenceWindow.ProteinGroupStarts;
            // Same group range as the main view, so labels stay aligned with the rows they name.
            int groupInd1 = Math.Max(0, ArrayUtils.CeilIndex(starts, y) - 1);
            int groupInd2 = Math.Min(starts.Length - 1, ArrayUtils.FloorIndex(starts, y + height) + 1);
            if (groupInd1 < 0 || groupInd2 < 0)
                return;
            for (int i = groupInd1; i <= groupInd2; i++ )
            {
                if (i >= starts.Length)
                    continue;
                PaintRowViewProteinGroup(i, starts[i], g, y, height, tracks);
            }
        }

        private void PaintRowViewProteinGroup(int pgIndex, int pgStart, BasicLib.Graphic.IGraphics graphics, int y, int height, System.Collections.Generic.IList<DisplayTrack> tracks)
        {
            string[] protIds = SequenceWindow.ProteinIds[pgIndex];
            int[] protLens = SequenceWindow.ProteinLengths[pgIndex];
            int trackCount = tracks.Count;
            for (int j = 0; j < protIds.Length; j++)
            {
                int j1 = j;
                // A protein's offset within its group counts, for each earlier protein, trackCount
                // cells, trackCount-1 track gaps and one protein gap. With 3 tracks, CellHeight
                // 12, protein gap 8 and track gap 2, protein 2 starts at 72+16+8 = 96.
                int dy = j1*trackCount*SequenceWindow.CellHeight + j1*SequenceWindow.BetweenProteinsGap + (trackCount - 1)*j1*SequenceWindow.BetweenTracksGap;
                int dy1 = pgStart + dy;
                PaintRowViewProtein(protIds[j], protLens[j], dy1, graphics, y, height, tracks);
            }
        }

        private void PaintMainViewProteinGroup(int pgIndex, int pgStart, BasicLib.Graphic.IGraphics g, int x, int y, int width, int height, System.Collections.Generic.IList<DisplayTrack> tracks)
        {         
            string[] protIds = SequenceWindow.ProteinIds[pgIndex];
            int[] protLens = SequenceWindow.ProteinLengths[pgIndex];
            int trackCount = tracks.Count;
            for (int j = 0; j < protIds.Length; j++)
            {
                int j1 = j;
                // Uses the same layout formula as the row header, so the labels line up with the
                // tracks.
                int dy = j1 * trackCount * SequenceWindow.CellHeight + j1 * SequenceWindow.BetweenProteinsGap + (trackCount - 1) * j1 * SequenceWindow.BetweenTracksGap;
                int dy1 = pgStart + dy;
                PaintMainViewProtein(pgIndex, j, protIds[j], protLens[j], dy1, g, x, y, width, height, tracks);
            }
        }

        private void PaintRowViewProtein(string protId, int protLen, int protStart, BasicLib.Graphic.IGraphics g, int y, int height, System.Collections.Generic.IList<DisplayTrack> tracks)
        {
            // All stripes are filled before any label is drawn, so a later track's stripe cannot
            // cover text from an earlier one.
            int trackInd = 0;
            for (; trackInd < tracks.Count; trackInd++)
            {
                int trackStart = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap)*trackInd;
                PaintRowViewProteinTrackBg(trackInd, protId, protLen, trackStart, g, y, height, tracks[trackInd]);
            }
            trackInd = 0;
            for (; trackInd < tracks.Count; trackInd++)
            {
                int trackStart = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * trackInd;
                PaintRowViewProteinTrack(trackInd, protId, protLen, trackStart, g, y, height, tracks[trackInd]);
            }
            // The separator lies one track pitch below the last track's start, after a trailing
            // track gap. The +1 and -1 cancel, so the line is drawn at bottomY in view
            // coordinates.
            int bottomY = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * tracks.Count;
            int dotY = bottomY - y + 1;
            g.DrawLine(Pens.Black, 0, dotY - 1, RowHeaderWidth, dotY - 1);
        }

        private void PaintMainViewProtein(int protGroupInd, int protInd, string protId, int protLen, int protStart, BasicLib.Graphic.IGraphics g, int x, int y, int width, int height, System.Collections.Generic.IList<DisplayTrack> tracks)
        {
            // Backgrounds for every track come first and content second, so no stripe can paint
            // over glyphs that overflow from a neighbouring track.
            int trackInd = 0;
            for (; trackInd < tracks.Count; trackInd++)
            {
                int trackStart = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap)*trackInd;
                PaintMainViewProteinTrackBg(trackInd, protGroupInd, protInd, protId, protLen, trackStart, g, x, y, width, height, tracks[trackInd]);
            }
            trackInd = 0;
            for (; trackInd < tracks.Count; trackInd++)
            {
                int trackStart = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * trackInd;
                PaintMainViewProteinTrack(trackInd, protGroupInd, protInd, protId, protLen, trackStart, g, x, y, width, height, tracks[trackInd]);
            }
            int bottomY = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * tracks.Count;
            int dotY = bottomY - y + 1;
            // Here the separator spans the whole control width; in the row header it spans only
            // the label column.
            g.DrawLine(Pens.Black, 0, dotY - 1, Width, dotY - 1);
        }

        private void PaintMainViewProteinTrackBg(int trackInd, int protGroupInd, int protInd, string protId, int protLen, int trackStart, BasicLib.Graphic.IGraphics g, int x, int y, int width, int height, DisplayTrack track)
        {
            // Content y is converted to view y by subtracting the vertical scroll. Only even track
            // indices get a stripe, which alternates the rows within each protein.
            int y1 = trackStart - y;
            if (trackInd%2 == 0)
                g.FillRectangle(oddBgBrush, 0, y1, width, SequenceWindow.CellHeight);
        }

        private void PaintMainViewProteinTrack(int trackInd, int protGroupInd, int protInd, string protId, int protLen, int trackStart, BasicLib.Graphic.IGraphics g, int x, int y, int width, int height, DisplayTrack track)
        {
            int y1 = trackStart - y;
            // The visible columns are computed as in the column header and handed to the track
            // along with x, so the track can place each cell.
            int x1 = x/SequenceWindow.CellWidth;
            int x2 = (x + width)/SequenceWindow.CellWidth;
            if (x1 < 0)
                return;
            track.RenderTrack(protGroupInd, protInd, g, SequenceWindow, x1, x2, x, y1);
        }

        private void PaintRowViewProteinTrack(int trackInd, string protId, int protLen, int trackStart, BasicLib.Graphic.IGraphics g, int y, int height, DisplayTrack track)
        {
            int rr = trackStart - y;
            // Each label names both the protein and the track, one label per track row.
            g.DrawString(protId + " " + track.Title, rowHeaderFont, Brushes.Black, 0, rr - 1);
        }

        private void PaintRowViewProteinTrackBg(int trackInd, string protId, int protLen, int trackStart, BasicLib.Graphic.IGraphics g, int y, int height, DisplayTrack track)
        {
            int yy = trackStart - y;
            if (trackInd%2 == 0)
            {
                g.FillRectangle(oddBgBrush, 0, yy, RowHeaderWidth, SequenceWindow.CellHeight);
            }
        }

        /// <summary>
        /// Paints the currently scrolled view into a PDF the size of the control: first the column
        /// header, then the row header, then the main view. Each region is drawn under its own
        /// clipping mask, sized from RowHeaderWidth and ColumnHeaderHeight.
        /// </summary>
        public void ExportPdf(string filename)
        {
            var g = new PdfGraphicsExposed(filename, Width, Height);

            g.SetClippingMask(Width - RowHeaderWidth, Height, RowHeaderWidth, 0);
            OnPaintColumnHeaderView(g, VisibleX, Width - RowHeaderWidth);

            g.SetClippingMask(RowHeaderWidth, Height, 0, ColumnHeaderHeight);
            OnPaintRowHeaderView(g, VisibleY, Height);

            g.SetClippingMask(Width, Height, RowHeaderWidth, ColumnHeaderHeight);
            OnPaintMainView(g, VisibleX, VisibleY, Width, Height);

            g.Dispose();
        }
    }
}

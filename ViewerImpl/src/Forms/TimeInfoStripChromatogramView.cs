/*
 * Draws a strip beside a heat map that covers the heat map's ZoomYMin to ZoomYMax retention-time
 * range, laid along x when Horizontal is true and along y otherwise. The background maps every
 * pixel to an MS1 scan index and shades even scans once scans are wide enough. The foreground
 * marks MS1 selection cells in red and the heat map's RealTime with a green line or triangle.
 * Pressing or dragging the mouse turns the pointer position into a retention time and selects the
 * matching MS1 scan. HeatMap and ViewerMainPanel must be assigned before painting or mouse input.
 */
#region

using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using BasicLib.Forms.Base;
using BasicLib.Graphic;

#endregion

namespace ViewerImpl.Forms
{
    public sealed class TimeInfoStripChromatogramView : BasicView
    {
        private bool horizontal;
        private HeatMapView heatMap;
        private ViewerMainPanel viewerMainPanel;

        /// <summary>
        /// True puts time along x, increasing rightward; false puts it along y, increasing upward,
        /// because ViewToModel flips the pixel index.
        /// </summary>
        public bool Horizontal
        {
            get { return horizontal; }
            set { horizontal = value; }
        }

        public HeatMapView HeatMap
        {
            internal get { return heatMap; }
            set { heatMap = value; }
        }

        public ViewerMainPanel ViewerMainPanel
        {
            internal get { return viewerMainPanel; }
            set { viewerMainPanel = value; }
        }

        /// <summary>
        ///     View 描画処理を行います。
        /// </summary>
        protected override void OnPaint(IGraphics g, int width, int height)
        {
            if (HeatMap == null)
            {
                return;
            }

            // Without a raw file layer there are no scans to map pixels to, so nothing is drawn.
            if (ViewerMainPanel.RawFileLayer == null)
            {
                return;
            }

            // 高品質にする
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // ペン
            var p = new Pen(Color.Red);

            // MS1瞬時再同定対象領域
            var sel = ViewerMainPanel.RunLayer.GetMs1SelectionOnGrid(HeatMap.ZoomYMin,
                (HeatMap.ZoomYMax - HeatMap.ZoomYMin) / GetLength(width, height), GetLength(width, height),
                ViewerMainPanel.selectedMs1Index);

            // MS1瞬時再同定対象領域描画
            for (var i = 0; i < sel.Length; i++)
            {
                // Entry i of the selection grid is pixel i along the length; vertically it is
                // drawn at row height - i - 1, so entry 0 is the bottom row.
                if (sel[i])
                {
                    if (Horizontal)
                    {
                        g.DrawLine(p, i, 0, i, height);
                    }
                    else
                    {
                        g.DrawLine(p, 0, height - i - 1, width, height - i - 1);
                    }
                }
            }

            // The marker is drawn only when RealTime lies inside the visible range, so x always
            // falls within the strip.
            if (HeatMap.RealTime >= HeatMap.ZoomYMin && HeatMap.RealTime <= HeatMap.ZoomYMax)
            {
                p = new Pen(Color.Green);
                Brush b = new SolidBrush(Color.Green);
                // Scales RealTime linearly onto the length; for a length of 200, a range of 10 to
                // 20 and a RealTime of 15, x = round(200 * 5 / 10) = 100.
                var x = (int)System.Math.Round(GetLength(width, height) * (HeatMap.RealTime - HeatMap.ZoomYMin) /
                                        (HeatMap.ZoomYMax - HeatMap.ZoomYMin));
                if (Horizontal)
                {
                    g.DrawLine(p, x, 0, x, height);
                }
                else
                {
                    // Vertically the marker is a triangle whose tip touches the right edge at the
                    // flipped row y and whose base lies on the left edge with half-height l; a
                    // width of 30 gives l = 20, so the base spans y - 20 to y + 20.
                    var y = height - x - 1;
                    var l = (int)System.Math.Round(width * 0.666);
                    g.FillPolygon(b, new[] {new Point(width, y), new Point(0, y - l), new Point(0, y + l)});
                }
            }

            // 高品質解除
            g.SmoothingMode = SmoothingMode.Default;
        }

        /// <summary>
        ///     描画方向の長さを取得
        /// </summary>
        private int GetLength(int width, int height)
        {
            // Returns the pixel count along the time axis, which every time-to-pixel conversion
            // here divides by.
            return Horizontal ? width : height;
        }

        /// <summary>
        ///     背景描画処理を行います。
        /// </summary>
        protected override void OnPaintBackground(IGraphics g, int width, int height)
        {
            // スキャン番号を取得しておく
            var indices = GetScanIndices(width, height);
            if (indices == null)
            {
                return;
            }

            var p = new Pen(Color.LightGray);

            // 同じスキャンが 9割を超えたときだけ描画する
            var count = 0;
            for (var i = 0; i < indices.Length; i++)
            {
                // Counts pixels that share their scan with a neighbour, which happens when one
                // scan covers several pixels.
                if (EqualNeighbor(i, indices))
                {
                    count++;
                }
            }

            // Shading is drawn only when over 90% of pixels repeat a neighbour's scan; with 100
            // pixels at least 91 must, so alternating bands stay readable.
            if (count > 0.9*indices.Length)
            {
                for (var i = 0; i < indices.Length; i++)
                {
                    // スキャン番号
                    if (indices[i]%2 == 0)
                    {
                        // スキャン番号が偶数なら
                        if (Horizontal)
                        {
                            g.DrawLine(p, i, 0, i, height);
                        }
                        else
                        {
                            g.DrawLine(p, 0, i, width, i);
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     View to Model
        /// </summary>
        public double ViewToModel(int m, int width, int height)
        {
            if (!Horizontal)
            {
                // Reverses the index in vertical mode so the bottom pixel maps to ZoomYMin.
                m = GetLength(width, height) - 1 - m;
            }
            // With a length of 100 and a range of 0 to 50, horizontal pixel 20 gives 10, while
            // vertical pixel 20 becomes 79 and gives 39.5.
            return HeatMap.ZoomYMin + m * (HeatMap.ZoomYMax - HeatMap.ZoomYMin) / GetLength(width, height);
        }

        /// <summary>
        ///     指定インデックスで値が近傍(左右)と等しいかどうか
        /// </summary>
        private static bool EqualNeighbor(int i, IList<int> indices)
        {
            // A list with fewer than two entries has no neighbours, so no pixel can match one.
            if (indices.Count < 2)
            {
                return false;
            }
            // The first and last pixels have only one neighbour each, so they are compared on one
            // side only.
            if (i == 0)
            {
                return indices[0] == indices[1];
            }
            if (i == indices.Count - 1)
            {
                return indices[indices.Count - 1] == indices[indices.Count - 2];
            }
            return indices[i] == indices[i + 1] || indices[i] == indices[i - 1];
        }

        /// <summary>
        ///     指定座標のスキャン番号を取得
        /// </summary>
        private int[] GetScanIndices(int width, int height)
        {
            if (HeatMap == null)
            {
                return null;
            }

            if (ViewerMainPanel.RawFileLayer == null)
            {
                return null;
            }

            // Samples the retention time at every pixel along the length and stores its MS1 index.
            var indices = new int[GetLength(width, height)];

            for (var i = 0; i < indices.Length; i++)
            {
                var rt = (float) ViewToModel(i, width, height);
                indices[i] = ViewerMainPanel.RawFileLayer.GetMs1IndexFromRt(rt);
            }

            return indices;
        }

        /// <summary>
        ///     マウスドラッグ時の動作
        /// </summary>
        protected override void OnMouseDragged(BasicMouseEventArgs e)
        {
            // Handling a drag the same way as a press makes the selected scan follow the pointer.
            OnMouseIsDown(e);
        }

        /// <summary>
        ///     マウス押しっぱなし時の動作
        /// </summary>
        protected override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            if (HeatMap == null)
            {
                return;
            }

            if (ViewerMainPanel.RawFileLayer == null)
            {
                return;
            }

            // マウス座標から保持時間を取得
            var rt = (float) ViewToModel(Horizontal ? e.X : e.Y, e.Width, e.Height);

            // 最も近い保持時間を持つスキャンの取得
            var selected = ViewerMainPanel.RawFileLayer.GetMs1IndexFromRt(rt);
            // A negative index means no scan was found for that time, so the current selection is
            // kept.
            if (selected < 0)
            {
                return;
            }
            
            // 選択スキャン
            ViewerMainPanel.SelectMs1(selected);
        }
    }
}

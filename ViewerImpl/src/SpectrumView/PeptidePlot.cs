/*
 * Draws a peptide as a WinForms control, with one column per residue. C-terminal fragment labels
 * sit above the sequence, then a modification row, then the residues, then N-terminal fragment
 * labels below. Property setters store inputs and null the cached arrays that depend on them.
 * DoPaint rebuilds missing caches through InitInput, then recomputes the layout and fonts through
 * InitTable and draws column by column in FillTable. Mouse moves arm a short timer whose tick
 * hit-tests the drawn items for tooltips and raises HighlightFragment. OnHighlightSequence stores
 * an annotation that recolours residues and marks matching labels on the next paint, and a click
 * opens a separate fragment table window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using BasicLib;
using BasicLib.Graphic;
using MaxQuant2;
using MaxQuant2.Forms.Ms2;
using MsLib.Annot;
using MsLib.Annot.Ions;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using Utils;
using Utils.Forms;
using Utils.Forms.Basic;
using BasicLib.Util;

namespace ViewerImpl.SpectrumView {
	public class PeptidePlot : BaseDrawControl, ICloneable {
		private PeptidePlotDataNeedHandler mData;
		private HighlightEvent mHighlightFragment;
		private static readonly Font modificationFont = new Font("Arial", 6, FontStyle.Regular);
		private static readonly Font sequenceFont = new Font("Arial", 9.5f, FontStyle.Regular);
		private Form ?fragmentationTable;
		private Font ?seqFont = null;
		private Font ?fragmFont = null;
		private Font ?modiFont = null;
		/// <summary>
		/// Column widths alternating w1 (residue) and w2 (gap between residues), starting with w1;
		/// rebuilt by InitTable on every paint.
		/// </summary>
		private float[] cols;
		/// <summary>
		/// Row heights from top to bottom: C-terminal rows, the modification row, the sequence row,
		/// then N-terminal rows.
		/// </summary>
		private IList<float> rows;
		private Rectangle region = Rectangle.Empty;


		/// <summary>
		/// N-Term fragments
		/// 0: b
		/// 1: b-Loss
		/// </summary>
		private Annotation[][]? nTermFragments;
		/// <summary>
		/// C-Term fragments
		/// 0: y
		/// 1: y-Loss
		/// </summary>
		private Annotation[][] ?cTermFragments;

		/// <summary>
		/// One entry per character of "_" + peptide + "_", so index 0 is the N-terminus marker, the
		/// last index is the C-terminus marker, and peptide residue k sits at index k+1.
		/// </summary>
		private StringObject[]? sequence;
		/// <summary>
		/// Parallel to sequence; an entry stays null where no variable modification applies.
		/// </summary>
		private StringObject[]? modifications;
		/// <summary>
		/// w1 is the residue column width, w2 the gap width, h1 the height of the sequence and
		/// fragment rows, h3 the modification row height.
		/// </summary>
		private float w1;
		private float w2;
		private float h1;
		private float h3;

		/// <summary>
		/// r1 and r3 are 0 or 1 (sequence row, modification row); r2C and r2N count the fragment
		/// slots (0 to 2) that hold any annotation.
		/// </summary>
		private int r1 = 0;
		private int r2C;
		private int r2N;
		private int r3;

		private List<Annotation>? annotations = null;
		private string? peptide = null;
		private Unit unit;
		private PeptideModificationState? varMods = null;
		private PeptideModificationState? fixedMods = null;
		private FragmentationType fragmentType;
		private readonly Timer mHoverTimer = new Timer();
		private readonly ImageToolTip tip = new ImageToolTip();
		private Point mouseHoverPosition;
		private Annotation? highlight = null;
		readonly Pen hookPen = new Pen(Color.Black, 2) {
			DashCap = DashCap.Round
		};
		/// <summary>
		/// Distance from the table top to the middle of the sequence row; every fragment hook
		/// starts at this height.
		/// </summary>
		private float center;
		public bool MultipleGraph = false;
		public bool MultiplePeptide = false;
		/// <summary>
		/// Index into the predefined palette used for residue and label colours when
		/// MultiplePeptide or MultipleGraph is set.
		/// </summary>
		public int Source = 0;

		public PeptidePlot() {
			// Single and double clicks both open the fragment table.
			this.MouseDoubleClick += MouseDoubleClickEvent;
			this.MouseClick += MouseDoubleClickEvent;
			mHoverTimer.Tick += HoverTick;
			// A 10 ms interval makes the hover hit test run almost as soon as the pointer settles.
			this.mHoverTimer.Interval = 10;
			this.FillColor = Color.Transparent;
			this.BorderColor = Color.Transparent;
		}

		public event PeptidePlotDataNeedHandler Changed {
			add { this.mData += value; }
			remove { this.mData -= value; }
		}

		public List<Annotation>? Annotations {
			set {
				// Reference comparison: any different list clears both fragment caches, so the
				// next paint rebuilds them in InitInput.
				if (this.annotations != value) {
					nTermFragments = null;
					cTermFragments = null;
				}
				this.annotations = value;
			}
		}



		public string? Sequence {
			set {
				// A new peptide drops the per-residue objects and layout; DoPaint then re-runs
				// InitInput because sequence is null.
				if (this.peptide != value) {
					sequence = null;
					cols = null;
					rows = null;
				}
				this.peptide = value;
			}
		}

		public Utils.PairC<int, int> Reference { get; set; }


		public Unit Unit {
			set {
				this.unit = value;
			}
		}

		public PeptideModificationState? VarMods {
			set {
				// Also clears the cache when the current state has null Modifications, even if the
				// same object is set again.
				if (this.varMods != value || this.varMods != null && varMods!.Modifications == null) {
					modifications = null;
				}
				this.varMods = value;
			}
		}

		public PeptideModificationState? FixedMods {
			set {
				// Clears the modification cache, though InitInput reads only varMods; fixedMods is
				// passed on to the fragment table.
				if (this.fixedMods != value) {
					modifications = null;
				}
				this.fixedMods = value;
			}
		}

		public FragmentationType FragmentType {
			set {
				this.fragmentType = value;
			}
		}

		private float borderWidth = 0;
		public float BorderWidth { private get { return borderWidth; } set { borderWidth = value; } }

		private Color borderColor;
		public Color BorderColor { private get { return borderColor; } set { borderColor = value; } }

		private Color fillColor;
		public Color FillColor { private get { return fillColor; } set { fillColor = value; } }

		public event HighlightEvent HighlightFragment {
			add { this.mHighlightFragment += value; }
			remove { this.mHighlightFragment -= value; }
		}

		protected override void OnPaint(PaintEventArgs e) {
			DoPaint(new CGraphics(e.Graphics));
		}

		public override void DoPaint(IGraphics g) {
			if (!Visible) {
				return;
			}
			// With no peptide, only a centred red "..." placeholder is drawn and no layout is
			// built.
			if (string.IsNullOrEmpty(peptide)) {
				Font DIALOG = new Font("Courier New", 20, FontStyle.Bold, GraphicsUnit.Pixel);
				SizeF s = g.MeasureString("...", DIALOG, this.Width);
				float w = this.Width / 2f - s.Width / 2f;
				float h = this.Height / 2f - s.Height / 2f;
				float _w = s.Width + 1f;
				float _h = s.Height + 1f;
				g.DrawString("...", DIALOG, new SolidBrush(Color.Red), new RectangleF(w, h, _w, _h));
				return;
			} else {
				// InitInput runs only when a setter or InvalidateData has nulled one of the
				// caches.
				if (this.modifications == null || this.sequence == null || nTermFragments == null || cTermFragments == null) {
					InitInput();
				}
				// The layout is recomputed on every paint because widths, heights and fonts depend
				// on the current region.
				InitTable();
				FillTable(g);
			}
		}

		protected override void OnPaintBackground(PaintEventArgs e) {
			base.OnPaintBackground(e);
			DoPaintBackground(new CGraphics(e.Graphics));
		}

		public override void DoPaintBackground(IGraphics g) {
			Point p = new Point(Margin.Left, Margin.Top);
			Size size = new Size(Width - Margin.Left - Padding.Left - Margin.Right - Padding.Right, Height - Margin.Top - Padding.Top - Margin.Bottom - Padding.Bottom);
			g.FillRectangle(new SolidBrush(FillColor), new Rectangle(p, size));
			g.DrawRectangle(new Pen(BorderColor, BorderWidth), p.X, p.Y, size.Width, size.Height);
			// The region is refreshed after each background paint, so a resize reaches the next
			// InitTable.
			SetRegion();
		}

		private void SetRegion() {
			Point p = new Point(Margin.Left + Padding.Left, Margin.Top + Padding.Top);
			// Inner area after margins and padding, scaled to 95%; for example, a 200 px wide
			// control with no margins or padding gives a 190 px wide region.
			Size size = new Size((int)((Width - Margin.Left - Padding.Left - Margin.Right - Padding.Right) * 0.95), (int)((Height - Margin.Top - Padding.Top - Margin.Bottom - Padding.Bottom) * 0.95));
			region = new Rectangle(p, size);
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			cols = null;
			rows = null;
			Invalidate();
		}

		/// <summary>
		/// Copies the appearance and data inputs. Event handlers, highlight, Reference and the
		/// Multiple* and Source fields are not copied, and the new control's caches start empty.
		/// </summary>
		public object Clone() {
			PeptidePlot peptide2 = new PeptidePlot {
				BackColor = this.BackColor,
				BorderColor = this.BorderColor,
				BorderWidth = this.BorderWidth,
				Dock = this.Dock,
				Anchor = this.Anchor,
				ForeColor = this.ForeColor,
				Location = this.Location,
				Margin = this.Margin,
				MinimumSize = this.MinimumSize,
				Padding = this.Padding,
				Size = this.Size,
				TabIndex = this.TabIndex,
				Sequence = this.peptide,
				Unit = this.unit,
				Annotations = this.annotations,
				VarMods = this.varMods,
				FixedMods = this.fixedMods,
				FragmentType = this.fragmentType
			};
			return peptide2;
		}

		/// <summary>
		/// Acts only when the Changed event has subscribers: it clears cached data and then asks
		/// them to supply new input through the setters.
		/// </summary>
		public void OnChanged(object? sender, EventArgs e) {
			if (this.mData != null) {
				InvalidateData();
				this.mData(this, e);
			}
		}

		/// <summary>
		/// With peptide null, DoPaint shows the placeholder until Sequence is set again.
		/// </summary>
		public void InvalidateData() {
			peptide = null;
			modifications = null;
			cTermFragments = null;
			nTermFragments = null;
		}

		#region private void InitTable()
		private void InitTable() {
			FontFamily family = StyleConstant.stylesheet.fontStyles.MainFont.FontFamily;

			// n counts both terminus markers; m is the peptide length. DoPaint calls this only for
			// a non-empty peptide, so m is at least 1.
			int n = this.sequence!.Length;
			int m = this.sequence.Length - 2;
			// Always 1 here, since the sequence holds at least the two markers.
			r1 = this.sequence.Length == 0 ? 0 : 1;

			r2C = 0;
			r2N = 0;

			int temp = modifications!.Count(x => x != null);
			r3 = temp == 0 ? 0 : 1;

			string maxString = "";

			// Slot 0 holds plain ions and slot 1 loss ions; each non-empty slot adds a row.
			// maxString keeps the longest plain-ion label so that the fragment font can be fitted
			// to the column.
			foreach (Annotation[]? annos in nTermFragments!) {
				if (annos != null) {
					if (annos.Count(x => x != null) > 0) {
						r2N++;
						foreach (Annotation? anno in annos) {
							if (anno != null && anno.PeakAnnotation is MsLib.Annot.MsmsPeakAnnotation && maxString.Length < anno.RichText.Length) {
								maxString = anno.RichText;
							}
						}
					}
				}
			}

			foreach (Annotation[]? annos in cTermFragments!) {
				if (annos != null) {
					if (annos.Count(x => x != null) > 0) {
						r2C++;
						foreach (Annotation? anno in annos) {
							if (anno != null && anno.PeakAnnotation is MsLib.Annot.MsmsPeakAnnotation && maxString.Length < anno.RichText.Length) {
								maxString = anno.RichText;
							}
						}
					}
				}
			}

			// 90% of the height goes to sequence and fragment rows and 10% to the modification
			// row; without modifications the rows get all of it.
			double cSpace = 0.9;
			double mSpace = 0.1;

			if (r3 == 0) {
				cSpace += mSpace;
				mSpace = 0;
			}

			if (region.IsEmpty) {
				SetRegion();
			}

			// For "PEPTIDE" (n 9, m 7) and a 900 px region: w1 = 0.85*900/9 = 85 and w2 =
			// 0.15*900/7 ≈ 19.3.
			this.w1 = System.Convert.ToSingle(0.85 * region.Width / n);
			this.w2 = System.Convert.ToSingle((1 - 0.85) * region.Width / m);


			// For a 200 px region with r3 1 and two slots on each side: h1 = 0.9*200/5 = 36 and h3
			// = 0.1*200/1 = 20.
			this.h1 = r1 > 0 ? System.Convert.ToSingle(cSpace * region.Height / (r1 + r2N + r2C)) : 0;
			this.h3 = r3 > 0 ? System.Convert.ToSingle(mSpace * region.Height / r3) : 0;

			float fh = h1;

			// Residues joined with spaces, used to check that the sequence font fits the control
			// width.
			string s = StringUtils.Concat(" ", this.sequence.Select(x => x.Text));
			seqFont = new Font(sequenceFont.FontFamily, fh < 2 ? 2 : fh, GraphicsUnit.Point);
			// Shrinks the font size by 1% per step until its height fits h1 and the joined text
			// fits the width, stopping once the size reaches 2.
			while (seqFont.Size > 2 && (seqFont.Height > h1 || TextRenderer.MeasureText(s, seqFont).Width > Width)) {
				fh *= 0.99f;
				seqFont = new Font(sequenceFont.FontFamily, fh < 2 ? 2 : fh, GraphicsUnit.Point);
			}

			fh = h1;
			fragmFont = r2N + r2C > 0 ? new Font(family, fh < 2 ? 2 : fh, GraphicsUnit.Point) : null;
			if (fragmFont != null) {
				// Fragment labels shrink until the font height fits h1 and the longest label fits
				// w1; this loop stops at size 5.
				while (fragmFont.Size > 5 && (fragmFont.Height > h1 || TextRenderer.MeasureText(maxString, fragmFont).Width > w1)) {
					fh *= 0.99f;
					fragmFont = new Font(family, fh < 2 ? 2 : fh, GraphicsUnit.Point);
				}
			}

			fh = h3;
			modiFont = h3 > 0 ? new Font(modificationFont.FontFamily, fh < 2 ? 2 : fh, GraphicsUnit.Point) : null;
			// The modification font only has to fit the height h3.
			while (modiFont != null && modiFont.Size > 2 && modiFont.Height > h3) {
				fh *= 0.99f;
				modiFont = h3 > 0 ? new Font(modificationFont.FontFamily, fh < 2 ? 2 : fh, GraphicsUnit.Point) : null;
			}

			int colsNo = n + m;
			cols = new float[colsNo];
			int i = 0;
			// Fills the columns pairwise with w1 then w2; with n + m = 2L + 2 columns there are L
			// + 1 pairs, which covers the column indices FillTable reads for the last marker.
			while (i < colsNo) {
				cols[i] = w1;
				if (i < colsNo - 1) {
					cols[i + 1] = w2;
					i++;
				}
				i++;
			}

			rows = new List<float>();
			for (int j = 0; j < r2C; j++) {
				rows.Add(h1);
			}
			for (int j = 0; j < r3; j++) {
				rows.Add(h3);
			}

			for (int j = 0; j < r1; j++) {
				// Set just before the sequence row is added. With the sample heights above, center
				// = 36 + 36 + 20 + 36/2 = 110.
				center = rows.Sum() + h1 / 2;
				rows.Add(h1);
			}
			for (int j = 0; j < r2N; j++) {
				rows.Add(h1);
			}
		}
		#endregion

		#region private void InitInput()
		private void InitInput() {
			// The underscores give the termini their own columns and tooltip targets.
			string? seq = "_" + this.peptide + "_";
			this.sequence = new StringObject[seq.Length];
			for (int i = 0; i < seq.Length; i++) {
				sequence[i] = new StringObject(seq[i]);
			}
			this.modifications = new StringObject[seq.Length];
			if (this.varMods != null) {
				ushort index;
				// An index of ushort.MaxValue is skipped, leaving that slot null.
				if ((index = this.varMods.NTermModification) != ushort.MaxValue) {
					modifications[0] = new StringObject(Tables.ModificationList[index].Abbreviation, index);
				}
				for (int i = 0; i < peptide!.Length; i++) {
					if ((index = this.varMods.GetModificationAt(i)) != ushort.MaxValue) {
						modifications[i + 1] = new StringObject(Tables.ModificationList[index].Abbreviation, index);
					}
				}
				if ((index = this.varMods.CTermModification) != ushort.MaxValue) {
					modifications[seq.Length - 1] = new StringObject(Tables.ModificationList[index].Abbreviation, index);
				}
			}

			// Two slots per terminus: index 0 collects MsmsPeakAnnotation entries, index 1
			// LossPeakAnnotation entries.
			nTermFragments = new Annotation[2][];
			cTermFragments = new Annotation[2][];
			if (annotations != null) {
				IEnumerable<Annotation> temp1 = annotations.Where(x => x != null && x.PeakAnnotation.IonType != null && x.PeakAnnotation.IonType.IsNTerminal);
				IEnumerable<Annotation> temp2 = annotations.Where(x => x != null && x.PeakAnnotation.IonType != null && x.PeakAnnotation.IonType.IsCTerminal);

				// Runs i over 1..sequence.Length to match PeakAnnotation.Index; each result is
				// stored at i-1, within the sequence-length row arrays.
				for (int i = 1; i <= this.sequence.Length; i++) {
					int n = i;
					SetNtermFragment(i, 0, temp1.Where(x => x.PeakAnnotation.Index == n && x.PeakAnnotation is MsLib.Annot.MsmsPeakAnnotation));
					SetNtermFragment(i, 1, temp1.Where(x => x.PeakAnnotation.Index == n && x.PeakAnnotation is MsLib.Annot.LossPeakAnnotation));
					int c = i;
					SetCtermFragment(i, 0, temp2.Where(x => x.PeakAnnotation.Index == c && x.PeakAnnotation is MsLib.Annot.MsmsPeakAnnotation));
					SetCtermFragment(i, 1, temp2.Where(x => x.PeakAnnotation.Index == c && x.PeakAnnotation is MsLib.Annot.LossPeakAnnotation));
				}
			}
		}

		/// <summary>
		/// Narrows the candidates in stages: y ions, then charge 1, then no neutral loss. Each
		/// filter applies only if it leaves something, so a stage never empties the set. The row
		/// array is created on the first non-empty position, so a slot with no candidates stays
		/// null and gets no row in InitTable.
		/// </summary>
		private void SetCtermFragment(int i, int n, IEnumerable<Annotation> temp) {
			if (temp.Any())
			{
				if (temp.Count(x => x.PeakAnnotation.IonType.Equals(IonType.Y)) > 0) {
					temp = temp.Where(x => x.PeakAnnotation.IonType.Equals(IonType.Y));
				}
				if (temp.Count(x => x.Charge == 1) > 0) {
					temp = temp.Where(x => x.Charge == 1);
				}
				if (temp.Count(x => x.PeakAnnotation.NeutralLossLevel == 0) > 0) {
					temp = temp.Where(x => x.PeakAnnotation.NeutralLossLevel == 0);
				}
				if (cTermFragments![n] == null) {
					cTermFragments[n] = new Annotation[sequence!.Length];
				}
				if (temp.Any() && temp.FirstOrDefault() != null) {
					cTermFragments[n][i - 1] = temp.FirstOrDefault()!.Clone();
				}
			}
		}

		/// <summary>
		/// Same staged choice preferring b ions. The two extra stages prefer loss level 1, then
		/// level 2, but only when no level-0 candidate survived. For loss ions this picks the
		/// lowest available loss level: if levels 1 and 2 exist, level 1 is kept.
		/// </summary>
		private void SetNtermFragment(int i, int n, IEnumerable<Annotation> temp) {
			if (temp.Any())
			{
				if (temp.Count(x => x.PeakAnnotation.IonType.Equals(IonType.B)) > 0) {
					temp = temp.Where(x => x.PeakAnnotation.IonType.Equals(IonType.B));
				}
				if (temp.Count(x => x.Charge == 1) > 0) {
					temp = temp.Where(x => x.Charge == 1);
				}
				if (temp.Count(x => x.PeakAnnotation.NeutralLossLevel == 0) > 0) {
					temp = temp.Where(x => x.PeakAnnotation.NeutralLossLevel == 0);
				}
				if (temp.Count(x => x.PeakAnnotation is MsLib.Annot.LossPeakAnnotation && x.PeakAnnotation.NeutralLossLevel == 1) > 0) {
					temp = temp.Where(x => x.PeakAnnotation is MsLib.Annot.LossPeakAnnotation && x.PeakAnnotation.NeutralLossLevel == 1);
				}
				if (temp.Count(x => x.PeakAnnotation is MsLib.Annot.LossPeakAnnotation && x.PeakAnnotation.NeutralLossLevel == 2) > 0) {
					temp = temp.Where(x => x.PeakAnnotation is MsLib.Annot.LossPeakAnnotation && x.PeakAnnotation.NeutralLossLevel == 2);
				}
				if (nTermFragments![n] == null) {
					nTermFragments[n] = new Annotation[sequence!.Length];
				}
				if (temp.Any() && temp.FirstOrDefault() != null) {
					nTermFragments[n][i - 1] = temp.FirstOrDefault()!.Clone();
				}
			}
		}
		#endregion

		#region private void FillTable(IGraphics g)
		/// <summary>
		/// Draws one sequence position per outer pass, moving h down through the C-terminal rows,
		/// the modification row and the residue. It then jumps to the bottom row and climbs back up
		/// through the N-terminal rows.
		/// </summary>
		private void FillTable(IGraphics g) {
			float x = 0;
			int colIndex = 0;
			int m = this.sequence!.Length - 2;
			//draw amino acid
			for (int i = 0; i < this.sequence.Length; i++) {
				float h = region.Y + 2.5f;
				// After the first column, x advances by one residue width plus one gap width,
				// which is why colIndex moves two at a time.
				if (i == 0) {
					x = region.X;
					colIndex++;
				} else {
					x += cols[colIndex - 1] + cols[colIndex];
					colIndex += 2;
				}
				int rowIndex = 0;
				// Labels are drawn only for 0 < i < m, that is the gaps after residues 1 to L-1. A
				// label placed at column i extends right across the gap into the next residue.
				for (int j = r2C - 1; j >= 0; j--) {
					if (i > 0 && i < m) {
						try {
							// Any drawing error clears the cached data and ends this paint; the
							// next paint rebuilds or shows the placeholder.
							DrawCtermAnnotation(i, j, x, h, region.Y + 2.5f + center, g);
						}
						catch (Exception) {
							InvalidateData();
							return;
						}
					}
					h += rows[rowIndex];
					rowIndex++;
				}
				if (r3 > 0) {
					if (this.modifications![i] != null) {
						modifications![i]!.Draw(g, modiFont!, new RectangleF(x, h, w1, h3));
					}
					h += rows[rowIndex];
					rowIndex++;
				}
				// Reset to regular on each column because CheckHighlighting may have switched it
				// to bold for the previous residue.
				seqFont = new Font(seqFont!, FontStyle.Regular);
				CheckHighlighting(i);
				sequence[i].Draw(g, seqFont, new RectangleF(x, h, w1, h1));
				rowIndex++;
				// Adds every N-terminal row height, which leaves h at the top of the bottom row;
				// this works because those rows and the sequence row all share h1.
				for (int j = rowIndex; j < rows.Count; j++) {
					h += rows[j];
					rowIndex = j;
				}
				for (int j = r2N - 1; j >= 0; j--) {
					if (i > 0 && i < m) {
						try {
							DrawNtermAnnotation(i, j, x, h, region.Y + 2.5f + center, rows[rowIndex], g);
						}
						catch (Exception) {
							InvalidateData();
							return;
						}
					}
					// Moves h up one row height per slot, so the slots are drawn from the bottom
					// row upward.
					h -= rows.Count - 1 > rowIndex + 1 ? rows[rowIndex++] : rows[rowIndex];
				}
			}
		}

		/// <summary>
		/// Base colour is black, or the Source palette colour when multiple plots are shown. An
		/// N-terminal highlight with Index 3 colours positions 0 to 3 (the marker plus three
		/// residues). For a 7-residue peptide (length 9), a C-terminal highlight with Index 3
		/// colours i &gt; 4, so positions 5 to 8.
		/// </summary>
		private void CheckHighlighting(int i) {
			if (highlight != null) {
				sequence![i].Pen.Color = MultiplePeptide || MultipleGraph ? ViewerStyleSheet.GetPredefinedColor(Source) : Color.Black;
				if (highlight.PeakAnnotation.IsNTerminal && highlight.PeakAnnotation.Index + 1 > i) {
					sequence![i].Pen.Color = highlight.Color;
				}
				if (highlight.PeakAnnotation.IsCTerminal && i > this.sequence!.Length - highlight.PeakAnnotation.Index - 2) {
					sequence[i].Pen.Color = highlight.Color;
				}

				// For an internal fragment, every occurrence of its text in the peptide is found
				// and shifted by the text length. A residue is coloured and bolded when some
				// occurrence starts before it and some occurrence ends at or after it.
				if (highlight.PeakAnnotation is MsLib.Annot.InternalPeakAnnotation == true) {
					var hit = highlight.PeakAnnotation as MsLib.Annot.InternalPeakAnnotation;
					int len = hit!.ToString().Length;
					int[]? rr = StringUtils.AllIndicesOf(this.peptide!, hit.ToString());
					if (rr.Any() && rr.Count(x => x < i) > 0) {
						int[]? positions = rr.Select(s => s + len).ToArray();
						if (positions.Any() && positions.Count(s => s >= i) > 0) {
							sequence![i].Pen.Color = highlight.Color;
							seqFont = new Font(seqFont!, FontStyle.Bold);
						}
					}
				}
			} else {
				if (MultiplePeptide || MultipleGraph) {
					sequence![i].Pen.Color = ViewerStyleSheet.GetPredefinedColor(Source);
				} else {
					sequence![i].Pen.Color = Color.Black;
				}
			}
		}

		/// <summary>
		/// Places the label over the residue column plus half the gap, bottom-aligned to the row.
		/// The hook runs from the sequence centre down the middle of the gap, then left by w1 under
		/// the label.
		/// </summary>
		private void DrawNtermAnnotation(int i, int j, float x, float y0, float c, float h, IGraphics g) {
			if (nTermFragments![j] == null) {
				return;
			}
			Annotation? annotation = nTermFragments[j][i - 1];
			if (annotation != null && annotation.Visible) {
				nTermFragments[j][i - 1] = nTermFragments[j][i - 1];
				annotation = nTermFragments[j][i - 1];

				float mx = x + w1 + (float)(w2 * 0.5);
				Font? f = StyleConstant.stylesheet.fontStyles.MainFont;
				f = new Font(f, FontStyle.Bold);
				f = ChangeFontSize(f, fragmFont!.Size);
				annotation.Location = new RectangleF(mx - w1 - w2 / 2, y0 + h - f.Height, w1 + w2 / 2, f.Height);
				annotation.Font = f;
				annotation.Highlight = highlight != null;
				// A label counts as selected when it is the same kind (loss or plain) as the
				// highlighted annotation and their ToString texts match.
				if (highlight != null) {

					bool sel = false;
					PeakAnnotation pa = highlight.PeakAnnotation;
					PeakAnnotation pa1 = annotation.PeakAnnotation;
					if (pa is LossPeakAnnotation && pa1 is LossPeakAnnotation && pa.ToString().Equals(pa1.ToString())) {
						sel = true;
					}
					if (pa is MsmsPeakAnnotation && pa1 is MsmsPeakAnnotation && pa.ToString().Equals(pa1.ToString())) {
						sel = true;
					}

					annotation.Selected = sel;
				} else {
					if (MultiplePeptide || MultipleGraph) {
						annotation.Color = ViewerStyleSheet.GetPredefinedColor(Source);
					} else {
						annotation.Color = Color.Empty;
					}
				}
				annotation.Draw(g);
				var p = new PointF[] { new PointF(mx, c), new PointF(mx, y0 + h), new PointF(mx - w1, y0 + h) };
				hookPen.Color = annotation.Pen.Color;
				g.DrawLines(hookPen, p);
			}
		}

		private void DrawCtermAnnotation(int i, int j, float x, float y0, float center, IGraphics g) {
			if (cTermFragments![j] == null) {
				return;
			}
			// C-terminal ions count from the other end: with length 9, the gap after residue 1
			// reads stored index 5, which holds Index 6, the ion spanning the six residues to its
			// right.
			Annotation? annotation = cTermFragments[j][sequence!.Length - 2 - i - 1];
			if (annotation != null && annotation.Visible) {
				cTermFragments[j][sequence.Length - 2 - i - 1] = cTermFragments[j][sequence.Length - 2 - i - 1];
				annotation = cTermFragments[j][sequence.Length - 2 - i - 1];
				float mx = x + w1 + (float)(w2 * 0.5);
				Font? f = StyleConstant.stylesheet.fontStyles.MainFont;
				f = new Font(f, FontStyle.Bold);
				f = ChangeFontSize(f, fragmFont!.Size);
				// The label starts at the middle of the gap and extends right, top-aligned to the
				// row; its hook rises from the sequence centre and turns right.
				annotation.Location = new RectangleF(mx, y0, w1 + w2 / 2, f.Height);
				annotation.Font = f;
				annotation.Highlight = highlight != null;
				if (highlight != null) {
					bool sel = false;
					PeakAnnotation pa = highlight.PeakAnnotation;
					PeakAnnotation pa1 = annotation.PeakAnnotation;
					if (pa is LossPeakAnnotation && pa1 is LossPeakAnnotation && pa.ToString().Equals(pa1.ToString())) {
						sel = true;
					}
					if (pa is MsmsPeakAnnotation && pa1 is MsmsPeakAnnotation && pa.ToString().Equals(pa1.ToString())) {
						sel = true;
					}

					annotation.Selected = sel;
				} else {
					if (MultiplePeptide || MultipleGraph) {
						annotation.Color = ViewerStyleSheet.GetPredefinedColor(Source);
					} else {
						annotation.Color = Color.Empty;
					}
				}
				annotation.Draw(g);
				var p = new PointF[] { new PointF(mx, center), new PointF(mx, y0), new PointF(mx + w1, y0) };
				hookPen.Color = annotation.Pen.Color;
				g.DrawLines(hookPen, p);
			}
		}

		/// <summary>
		/// Keeps the family, style, unit and GDI settings and changes only the size.
		/// </summary>
		private static Font ChangeFontSize(Font font, float fontsize) {
			return new Font(font.FontFamily, fontsize, font.Style, font.Unit, font.GdiCharSet, font.GdiVerticalFont);
		}
		#endregion

		private void MouseDoubleClickEvent(object? sender, MouseEventArgs? e) {
			ShowPeptideFragmentTable();
		}

		/// <summary>
		/// Disposes any earlier table window first, so one stays open at a time; nothing opens
		/// without a peptide and annotations.
		/// </summary>
		private void ShowPeptideFragmentTable() {
			if (this.fragmentationTable != null) {
				this.fragmentationTable.Dispose();
			}
			if (!string.IsNullOrEmpty(peptide) && this.annotations != null) {
				var peptideFragmentTable = new PeptideFragmentTable(peptide, fixedMods!, varMods!, annotations, unit) {
					Dock = DockStyle.Fill,
					BackColor = Color.White
				};
				peptideFragmentTable.Init();

				this.fragmentationTable = new Form {
					Size = new Size(peptideFragmentTable.Width, peptideFragmentTable.Height + 20),
					Text = "Fragment table"
				};
				this.fragmentationTable.Controls.Add(peptideFragmentTable);
				this.fragmentationTable.Text = peptideFragmentTable.Text;
				this.fragmentationTable.TopMost = true;
				this.fragmentationTable.Show();
			}
		}

		private void HoverTick(object? sender, EventArgs? e) {
			// The timer is disabled before the hit test, so each pause of the pointer runs it
			// once.
			if (mHoverTimer.Enabled) {
				this.mHoverTimer.Enabled = false;
				MouseHoverEvent();
			}
		}

		/// <summary>
		/// Hit-tests in a fixed order: modifications, residues, N-terminal labels, then C-terminal
		/// labels. The first hit shows a tooltip and returns; a fragment hit also raises
		/// HighlightFragment with it, and no hit raises it with null. The hit areas come from the
		/// last drawing pass.
		/// </summary>
		private void MouseHoverEvent() {
			if (this.modifications != null) {
				foreach (var item in this.modifications) {
					if (item != null && item.Contains(mouseHoverPosition)) {
						Modification itemM = Tables.ModificationList[item.Key];
						string s = $"modification: {itemM.Abbreviation}→{itemM.Title}" +
							$"\nposition: {itemM.Position}" +
							$"\nsites: {StringUtils.Concat(", ", itemM.GetSiteArray())}" +
							$"\ncomposition: {itemM.Composition}" +
							$"\ndelta mass: {itemM.DeltaMass}";
						tip.Show(s, null, this, mouseHoverPosition.X, mouseHoverPosition.Y);
						return;
					}
				}
			}

			if (this.sequence != null) {
				for (int i = 0; i < this.sequence.Length; i++) {
					var item = this.sequence[i];
					if (item != null && item.Contains(mouseHoverPosition)) {
						// Terminus markers show which end they mark based on their position.
						if (item.Text == "_") {
							tip.Show(i == 0 ? "N-Term" : "C-Term", null, this, mouseHoverPosition.X, mouseHoverPosition.Y);
						} else {
							MsLib.Mol.AminoAcid aa = MsLib.Mol.AminoAcid.FromLetter(item.Text[0])!;
							string s = $"amino acid: {aa.Letter}→{aa.Name} ({aa.Abbreviation})" +
								$"\nmonoisotopic mass: {aa.MonoIsotopicMass}";
							tip.Show(s, this, mouseHoverPosition.X, mouseHoverPosition.Y);
						}
						return;
					}
				}
			}

			if (nTermFragments != null) {
				foreach (Annotation[]? item in nTermFragments) {
					if (item != null) {
						foreach (Annotation? item1 in item) {
							if (item1 != null && item1.Contains(mouseHoverPosition)) {
								tip.Show(item1.ToString2(), null, this, mouseHoverPosition.X, mouseHoverPosition.Y);
								if (this.mHighlightFragment != null) {
									mHighlightFragment(item1);
								}
								return;
							}
						}
					}
				}
			}

			if (cTermFragments != null) {
				foreach (Annotation[]? item in cTermFragments) {
					if (item != null) {
						foreach (Annotation? item1 in item) {
							if (item1 != null && item1.Contains(mouseHoverPosition)) {
								tip.Show(item1.ToString2(), null, this, mouseHoverPosition.X, mouseHoverPosition.Y);
								if (this.mHighlightFragment != null) {
									mHighlightFragment(item1);
								}
								return;
							}
						}
					}
				}
			}
			if (this.mHighlightFragment != null) {
				mHighlightFragment(null);
			}
		}


		protected override void OnMouseMove(MouseEventArgs? e) {
			base.OnMouseMove(e);
			if (mHoverTimer.Enabled) {
				// While the hover is pending, moves within 4 px are ignored. If the stored point
				// lies outside the region, the tip is hidden and the timer stays armed; otherwise
				// a larger move cancels the pending hover.
				if (Math.Abs(e!.X - mouseHoverPosition.X) <= 4 && Math.Abs(e.Y - mouseHoverPosition.Y) <= 4) {
					return;
				}
				if (!region.Contains(mouseHoverPosition)) {
					if (tip != null) {
						tip.Hide(this);
					}
					return;
				}
				mHoverTimer.Enabled = false;
			} else {
				// When idle, moving more than 4 px from the last stored point records the new
				// point and arms the timer.
				if (Math.Abs(e!.X - mouseHoverPosition.X) > 4 || Math.Abs(e.Y - mouseHoverPosition.Y) > 4) {
					mouseHoverPosition = e.Location;
					mHoverTimer.Enabled = true;
				}
			}
		}

		protected override void OnMouseLeave(EventArgs? e) {
			base.OnMouseLeave(e);
			if (tip != null) {
				tip.Hide(this);
			}
		}

		/// <summary>
		/// The stored annotation drives residue colours in CheckHighlighting and label selection in
		/// the Draw*Annotation methods; null clears both.
		/// </summary>
		public void OnHighlightSequence(Annotation? pa) {
			highlight = pa;
			Invalidate();
		}
	}
}

/*
 * Holds the colors, gradient strips and visibility flags used to draw annotated MS2 peaks, kept
 * separately for regular and expert annotations. Each setting is looked up by a type key, taken
 * from the ion type or the peak annotation's class, and by a source index, which the color paths
 * take from the second member of an annotation's single reference. The private Get and Set helpers
 * grow per-key lists on demand, so lookups also write padding entries into the dictionaries. Unset
 * colors fall back to a per-type default table, and the brush style chooses between a solid color
 * and a gradient position set by deviation over tolerance.
 */
namespace MaxQuant2.Forms.Ms2
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Drawing;
	using System.Drawing.Text;

	using static MsLib.Analyzer.MassAnalyzer;
	using MsLib.Annot;
	using MsLib.Annot.Ions;
	using MsLib.Enums;

	using BasicLib.Forms.Colors;

	using Utils;
	using MaxQuant2.Properties;

	public class ViewerStyleSheet {

		/// <summary>
		/// Marks sources 0 and 1 of every known type as visible in both modes and fills the default
		/// color table; the other four dictionaries start empty, so their colors come from that
		/// table until set.
		/// </summary>
		public ViewerStyleSheet() {
			visibleOfRegular = AddDefault(visibleOfRegular, new int[] { 0, 1 }, new bool[] { true, true });
			visibleOfExpert = AddDefault(visibleOfExpert, new int[] { 0, 1 }, new bool[] { true, true });

			solidColorOfDefault = GetDefaultColor(solidColorOfDefault);

			solidColorOfRegular = new Dictionary<string, List<Color>>();
			solidColorOfExpert = new Dictionary<string, List<Color>>();
			gradientColorOfRegular = new Dictionary<string, List<ColorStrip>>();
			gradientColorOfExpert = new Dictionary<string, List<ColorStrip>>();
		}

		private static readonly Color[] predefinedColors = new Color[] {
				Color.Blue, 
				Color.Green,
				Color.Pink
			};

		/// <summary>
		/// Cycles through the three colors by index; Math.Abs keeps negative indices in range, e.g.
		/// -4 % 3 is -1, giving index 1, Green.
		/// </summary>
		public static Color GetPredefinedColor(int index) {
			return predefinedColors[Math.Abs(index % predefinedColors.Length)];
		}


		/// <summary>
		/// One color per type key from GetDefaultColor; the solid and gradient getters take their
		/// fallbacks from here, and reading it can append padding entries.
		/// </summary>
		public readonly Dictionary<string, List<Color>> solidColorOfDefault;

		public static readonly Font defaultFont = new Font("Lucida Sans Unicode", 8, FontStyle.Regular,
			GraphicsUnit.Point, 0);
		public static readonly Font boldFont = new Font("Lucida Sans Unicode", 8, FontStyle.Bold,
			GraphicsUnit.Point, 0);

		readonly Dictionary<string, List<Color>> solidColorOfRegular;
		readonly Dictionary<string, List<Color>> solidColorOfExpert;

		readonly Dictionary<string, List<ColorStrip>> gradientColorOfRegular;
		readonly Dictionary<string, List<ColorStrip>> gradientColorOfExpert;

		readonly Dictionary<string, List<bool>> visibleOfExpert;
		readonly Dictionary<string, List<bool>> visibleOfRegular;

		/// <summary>
		/// Clears any existing entries before adding, so a non-null dictionary is reset to just
		/// these thirteen keys with one color each.
		/// </summary>
		private Dictionary<string, List<Color>> GetDefaultColor(Dictionary<string, List<Color>> dictionary) {
			if (dictionary == null) {
				dictionary = new Dictionary<string, List<Color>>();
			}
			dictionary.Clear();
			dictionary.Add(IonType.A.ToString(), new List<Color> { Color.SkyBlue });
			dictionary.Add(IonType.B.ToString(), new List<Color> { Color.Blue });
			dictionary.Add(IonType.C.ToString(), new List<Color> { Color.Turquoise });
			dictionary.Add(IonType.X.ToString(), new List<Color> { Color.Green });
			dictionary.Add(IonType.Y.ToString(), new List<Color> { Color.Red });
			dictionary.Add(IonType.Z.ToString(), new List<Color> { Color.Red });
			dictionary.Add(IonType.Parent.ToString(), new List<Color> { Color.Aquamarine });
			dictionary.Add("NeutralLoss", new List<Color>  { Color.Orange});
			dictionary.Add("Immonium", new List<Color> { Color.MediumSeaGreen });
			dictionary.Add("Sidechain", new List<Color> { Color.LightSeaGreen });
			dictionary.Add("InternFragment", new List<Color> { Color.BlueViolet });
			dictionary.Add("Scramble", new List<Color> { Color.Plum });
			dictionary.Add("Diagnostic", new List<Color> { Color.Pink });

			return dictionary;
		}

		public static Color GetHighLightColor() {
			return Color.Pink;
		}

		/// <summary>
		/// Solid style or no reference uses the plain solid lookup (gray when there is no
		/// reference), and several references get the highlight color; otherwise the position on
		/// the reference's strip is |deviation| / tolerance, e.g. deviation -0.01 with tolerance
		/// 0.02 gives 0.5.
		/// </summary>
		private Color GetColor(string type, bool expert, IList<PairC<int, int>> references, double deviation) {
			if (brushStyle.Equals(BrushStyle.Solid) || references.Count == 0) {
				return GetColor(type, expert, references);
			} else if (references.Count > 1) {
				return GetHighLightColor();
			} else {
				ColorStrip cs = GetColorStrip(type, expert, references.First().Second);
				return cs.GetView().GetColorAt(Math.Abs(deviation / tolerance), cs.Width, cs.Height);
			}
		}

		public Color GetColor(Annotation a) {
			return GetColor(a.PeakAnnotation, a is ExpertAnnotation, a.References, a.Deviation);
		}

		/// <summary>
		/// Divisor that places a deviation on a color strip; settable through Tolerance.
		/// </summary>
		double tolerance = unknown.ToleranceDefault;

		public BrushStyle brushStyle = BrushStyle.Solid;

		/// <summary>
		/// Maps an annotation to the key used by every dictionary here: MsmsPeakAnnotation gives
		/// its ion type name, the other listed classes give fixed keys matching those in
		/// GetDefaultColor and AddDefault, and any other class gives null. The tests run in order,
		/// so an object passing more than one takes the first key.
		/// </summary>
		private static string GetType(PeakAnnotation pa) {
			if (pa is MsmsPeakAnnotation) {
				return pa.IonType.ToString();
			} else if (pa is ImmoniumPeakAnnotation) {
				return "Immonium";
			} else if (pa is SideChainPeakAnnotation) {
				return "Sidechain";
			} else if (pa is ScramblePeakAnnotation) {
				return "Scramble";
			} else if (pa is DiagnosticPeakAnnotation) {
				return "Diagnostic";
			} else if (pa is InternalPeakAnnotation) {
				return "InternFragment";
			} else if (pa is LossPeakAnnotation) {
				return "NeutralLoss";
			} else {
				return null;
			}
		}

		private Color GetColor(PeakAnnotation pa, bool expert, IList<PairC<int,int>> references, double deviation) {
			return GetColor(GetType(pa), expert, references, deviation);
		}

		public bool GetVisible(PeakAnnotation pa, bool expert, int peptideId) {
			return GetVisible(GetType(pa), expert, peptideId);
		}

		/// <summary>
		/// The source index is the second member of the only reference; zero references give gray
		/// and more than one give the highlight color.
		/// </summary>
		public Color GetColor(string type, bool expert, IList<PairC<int, int>> references) {
			if (references.Count == 0) {
				return Color.Gray;
			} else if (references.Count > 1) {
				return GetHighLightColor();
			} else {
				int peptide = references.First().Second;
				return GetColor(type, expert, peptide);
			}
		}

		/// <summary>
		/// Resolves the per-type default first, then looks in the expert or regular table with that
		/// as fallback. Example: type B, source 2, no overrides: the default list [Blue] is padded
		/// to three Blues, then the empty regular list is padded with Blue, so Blue is returned and
		/// stored.
		/// </summary>
		public Color GetColor(string type, bool expert, int source) {
			Color defaultColor = Get(solidColorOfDefault, type, source, Color.Empty);
			return expert ? Get(solidColorOfExpert, type, source, defaultColor) : Get(solidColorOfRegular, type, source, defaultColor);
		}

		public double Tolerance {
			get {
				return tolerance;
			}
			set {
				tolerance = value;
			}
		}

		public void SetColor(string type, bool expert, int source, Color value) {
			Set(expert ? solidColorOfExpert : solidColorOfRegular, type, source, value);
		}

		public ColorStrip GetColorStrip(string type, bool expert, int source) {
			// The fallback strip runs from the type's default solid color to white; an unset entry
			// takes this strip and keeps it.
			ColorStrip defaultStrip = new ColorStrip(Get(solidColorOfDefault, type, source, Color.Empty), Color.White);
			return expert ? Get(gradientColorOfExpert, type, source, defaultStrip) : Get(gradientColorOfRegular, type, source, defaultStrip);
		}

		public void SetColorStrip(string type, bool expert, int source, ColorStrip value) {
			Set(expert ? gradientColorOfExpert : gradientColorOfRegular, type, source, value);
		}

		/// <summary>
		/// Writes value[i] for source[i] into all thirteen type keys, creating the dictionary if
		/// null; value must be at least as long as source.
		/// </summary>
		public Dictionary<string, List<bool>> AddDefault(Dictionary<string, List<bool>> dict, int[] source, bool[] value) {
			if (dict == null) {
				dict = new Dictionary<string, List<bool>>();
			}
			for (int i = 0; i < source.Length; i++) {
				Set(dict, IonType.A.ToString(), source[i], value[i]);
				Set(dict, IonType.B.ToString(), source[i], value[i]);
				Set(dict, IonType.C.ToString(), source[i], value[i]);
				Set(dict, IonType.X.ToString(), source[i], value[i]);
				Set(dict, IonType.Y.ToString(), source[i], value[i]);
				Set(dict, IonType.Z.ToString(), source[i], value[i]);
				Set(dict, IonType.Parent.ToString(), source[i], value[i]);

				Set(dict, "NeutralLoss", source[i], value[i]);
				Set(dict, "Immonium", source[i], value[i]);
				Set(dict, "Sidechain", source[i], value[i]);
				Set(dict, "InternFragment", source[i], value[i]);
				Set(dict, "Scramble", source[i], value[i]);
				Set(dict, "Diagnostic", source[i], value[i]);
			}
			return dict;
		}

		public bool GetVisible(string type, bool expert, int source) {
			// Sources never set read as false, and the read stores that false.
			return expert ? Get(visibleOfExpert, type, source, false) : Get(visibleOfRegular, type, source, false);
		}

		public void SetVisible(string type, bool expert, int source, bool value) {
			Set(expert ? visibleOfExpert : visibleOfRegular, type, source, value);
		}

		/// <summary>
		/// Pads the list with the given fallback up to index source and returns the entry there, so
		/// a read also writes.
		/// </summary>
		private static bool Get(IDictionary<string, List<bool>> dict, String type, int source, bool value) {
			if (!dict.ContainsKey(type)) {
				dict.Add(type, new List<bool>());
			}
			List<bool> list = dict[type];
			while (source > list.Count - 1) {
				list.Add(value);
			}
			return list[source];
		}

		/// <summary>
		/// Gaps before source are padded with the new value itself, so setting source 3 on a
		/// two-entry list makes entries 2 and 3 both equal value.
		/// </summary>
		private static void Set(IDictionary<string, List<bool>> dict, String type, int source, bool value) {
			if (!dict.ContainsKey(type)) {
				dict.Add(type, new List<bool>());
			}
			List<bool> list = dict[type];
			while (source > list.Count - 1) {
				list.Add(value);
			}
			dict[type][source] = value;
		}

		private static Color Get(IDictionary<string, List<Color>> dict, String type, int source, Color value) {
			if (!dict.ContainsKey(type)) {
				dict.Add(type, new List<Color>());
			}
			List<Color> list = dict[type];
			// With no fallback given (Color.Empty) and a non-empty list, padding copies the list's
			// first color instead, so sources beyond those set reuse the color of source 0.
			if (list.Count > 0 && value.IsEmpty) {
				value = list[0];
			}
			while (source > list.Count - 1) {
				list.Add(value);
			}
			return list[source];
		}

		private static void Set(IDictionary<string, List<Color>> dict, String type, int source, Color value) {
			if (!dict.ContainsKey(type)) {
				dict.Add(type, new List<Color>());
			}
			List<Color> list = dict[type];
			while (source > list.Count - 1) {
				list.Add(value);
			}
			dict[type][source] = value;
		}

		private static ColorStrip Get(IDictionary<string, List<ColorStrip>> dict, String type, int source, ColorStrip value) {
			if (!dict.ContainsKey(type)) {
				dict.Add(type, new List<ColorStrip>());
			}
			List<ColorStrip> list = dict[type];
			while (source > list.Count - 1) {
				list.Add(value);
			}
			return list[source];
		}

		private static void Set(IDictionary<string, List<ColorStrip>> dict, String type, int source, ColorStrip value) {
			if (!dict.ContainsKey(type)) {
				dict.Add(type, new List<ColorStrip>());
			}
			List<ColorStrip> list = dict[type];
			while (source > list.Count - 1) {
				list.Add(value);
			}
			dict[type][source] = value;
		}

		/// <summary>
		/// Only keys already present in the expert table change; since each key exists, Set only
		/// replaces list entries and adds no key while the loop runs.
		/// </summary>
		public void SetAllExpertAnnotationVisible(int hitnumber, bool value) {
			foreach (String key in visibleOfExpert.Keys) {
				Set(visibleOfExpert, key, hitnumber, value);
			}
		}

		public int peptides = 2;

		public PeakDescription fontStyles = new PeakDescription();
	}
}

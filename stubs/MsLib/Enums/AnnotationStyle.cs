// Stand-in for MsLib.Enums.AnnotationStyle of the maker's library, which can't be had: which
// annotations of a spectrum's peaks are shown or counted: those of the regular matching, those of
// the expert system, both, or none. The program names each of the four in several ways; the names
// of one have one value.
namespace MsLib.Enums
{
	public enum AnnotationStyle
	{
		None,
		Regular,
		Expert,
		RegularAndExpert,
		AllInvisible = None,
		sequence = None,
		regular = Regular,
		Standard = Regular,
		Matched = Regular,
		AllSimple = Regular,
		expert = Expert,
		OverallExpert = Expert,
		regularPlusExpert = RegularAndExpert,
		All = RegularAndExpert,
		Combined = RegularAndExpert,
		AllExpert = RegularAndExpert
	}
}

// Stand-in for the mass-spectrometry library's MsLib.Enums.MassAnalyzerEnum: the analyzer that recorded a scan.
namespace MsLib.Enums {
	public enum MassAnalyzerEnum {
		FTMS, ITMS, TOFMS, FTICRMS, Sector
	}
}

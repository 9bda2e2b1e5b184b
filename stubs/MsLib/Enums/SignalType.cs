// Stand-in for the mass-spectrometry library's MsLib.Enums.SignalType: how a scan's signal is stored.
namespace MsLib.Enums {
	public enum SignalType {
		missing, Profile, Centroid, PROFILE = Profile, CENTROIDED = Centroid, PEAK = Centroid, FTMS, NORMAL
	}
}

// Stand-in for the mass-spectrometry library's MsLib.Enums.ScanType: the kind of scan an event records.
namespace MsLib.Enums {
	public enum ScanType {
		Collision, ETD, CollisionIonization, Full, SIM, Zoom
	}
}

// Stand-in for the mass-spectrometry library's MsLib.Decoy.DecoyMode: how decoy sequences are made from targets.
namespace MsLib.Decoy {
	public enum DecoyMode {
		None, Revert, Randomized, Reward, revert = Revert
	}
}

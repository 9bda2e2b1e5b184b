/*
 * Neutral-loss entry with no state; SetComposition accepts a composition and keeps nothing.
 */
namespace MaxQuant2.Parser {
	public class UnimodNeutralLoss {
		public void SetComposition(UnimodComposition composition) {
		}
	}
}

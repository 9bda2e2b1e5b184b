/*
 * Ignore entry with no state; SetComposition accepts a composition and keeps nothing.
 */
namespace MaxQuant2.Parser {
	public class UnimodIgnore {
		public void SetComposition(UnimodComposition composition) {
		}
	}
}

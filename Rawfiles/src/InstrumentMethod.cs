/*
 * Holds the parsed chromatography and mass spectrometry methods; each is built only from non-null
 * text and otherwise stays null.
 */
namespace Rawfiles {
	public class InstrumentMethod {
		public readonly ChromatographyMethod chromatography;
		public readonly MassSpectrometryMethod massSpectrometry;

		public InstrumentMethod(string massSpecMethod, string lcMethod) {
			if(lcMethod != null) chromatography = new ChromatographyMethod(lcMethod);
			if(massSpecMethod != null) massSpectrometry = new MassSpectrometryMethod(massSpecMethod);
		}
	}
}

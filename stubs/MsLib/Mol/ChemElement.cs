// Stand-in for MsLib.Mol.ChemElement of the maker's library, which can't be had: a chemical
// element by its symbol and the mass of its most abundant isotope, and the table of elements.
namespace MsLib.Mol
{
	public class ChemElement
	{
		public ChemElement(string symbol, double monoIsotopicMass)
		{
			Symbol = symbol;
			MonoIsotopicMass = monoIsotopicMass;
		}

		public string Symbol { get; }
		public double MonoIsotopicMass { get; }

		public static readonly ChemElement[] Elements =
		{
			new ChemElement("H", 1.00782503207), new ChemElement("C", 12.0), new ChemElement("N", 14.0030740048),
			new ChemElement("O", 15.99491461956), new ChemElement("F", 18.99840322), new ChemElement("Na", 22.9897692809),
			new ChemElement("Mg", 23.9850417), new ChemElement("P", 30.97376163), new ChemElement("S", 31.972071),
			new ChemElement("Cl", 34.96885268), new ChemElement("K", 38.96370668), new ChemElement("Ca", 39.96259098),
			new ChemElement("Fe", 55.9349375), new ChemElement("Cu", 62.9295975), new ChemElement("Zn", 63.9291422),
			new ChemElement("Se", 79.9165213), new ChemElement("Br", 78.9183371), new ChemElement("I", 126.904473)
		};
	}
}

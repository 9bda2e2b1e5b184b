// Stand-in for MsLib.Mol.ChemElement of the maker's library, which can't be had: a chemical
// element by its symbol and name, its natural isotopes with their masses and abundances, and the
// table of elements.
using System;
using System.Linq;

namespace MsLib.Mol
{
	public class ChemElement
	{
		public ChemElement(string symbol, string name, double[] isotopeMasses, double[] abundances)
		{
			Symbol = symbol;
			Name = name;
			IsotopeMasses = isotopeMasses;
			IsotopeAbundances = abundances;
		}

		public string Symbol { get; }
		public string Name { get; }

		/// <summary>
		/// The masses of the natural isotopes, ascending, and their abundances, which sum to 1.
		/// </summary>
		public double[] IsotopeMasses { get; }
		public double[] IsotopeAbundances { get; }

		/// <summary>
		/// The mass of the most abundant isotope.
		/// </summary>
		public double MonoIsotopicMass => IsotopeMasses[Array.IndexOf(IsotopeAbundances, IsotopeAbundances.Max())];

		/// <summary>
		/// The mass of the natural isotope mixture.
		/// </summary>
		public double AverageMass => IsotopeMasses.Zip(IsotopeAbundances, (m, a) => m * a).Sum();

		public static readonly ChemElement[] Elements =
		{
			new ChemElement("H", "Hydrogen", new[] {1.00782503207, 2.0141017778}, new[] {0.999885, 0.000115}),
			new ChemElement("C", "Carbon", new[] {12.0, 13.0033548378}, new[] {0.9893, 0.0107}),
			new ChemElement("N", "Nitrogen", new[] {14.0030740048, 15.0001088982}, new[] {0.99636, 0.00364}),
			new ChemElement("O", "Oxygen", new[] {15.99491461956, 16.99913170, 17.9991610}, new[] {0.99757, 0.00038, 0.00205}),
			new ChemElement("F", "Fluorine", new[] {18.99840322}, new[] {1.0}),
			new ChemElement("Na", "Sodium", new[] {22.9897692809}, new[] {1.0}),
			new ChemElement("Mg", "Magnesium", new[] {23.9850417, 24.98583692, 25.982592929}, new[] {0.7899, 0.1000, 0.1101}),
			new ChemElement("P", "Phosphorus", new[] {30.97376163}, new[] {1.0}),
			new ChemElement("S", "Sulfur", new[] {31.972071, 32.97145876, 33.96786690, 35.96708076}, new[] {0.9499, 0.0075, 0.0425, 0.0001}),
			new ChemElement("Cl", "Chlorine", new[] {34.96885268, 36.96590259}, new[] {0.7576, 0.2424}),
			new ChemElement("K", "Potassium", new[] {38.96370668, 39.96399848, 40.96182576}, new[] {0.932581, 0.000117, 0.067302}),
			new ChemElement("Ca", "Calcium", new[] {39.96259098, 41.95861801, 42.9587666, 43.9554818, 45.9536926, 47.952534},
				new[] {0.96941, 0.00647, 0.00135, 0.02086, 0.00004, 0.00187}),
			new ChemElement("Fe", "Iron", new[] {53.9396105, 55.9349375, 56.9353940, 57.9332756}, new[] {0.05845, 0.91754, 0.02119, 0.00282}),
			new ChemElement("Cu", "Copper", new[] {62.9295975, 64.9277895}, new[] {0.6915, 0.3085}),
			new ChemElement("Zn", "Zinc", new[] {63.9291422, 65.9260334, 66.9271273, 67.9248442, 69.9253193},
				new[] {0.48268, 0.27975, 0.04102, 0.19024, 0.00631}),
			new ChemElement("Se", "Selenium", new[] {73.9224764, 75.9192136, 76.9199140, 77.9173091, 79.9165213, 81.9166994},
				new[] {0.0089, 0.0937, 0.0763, 0.2377, 0.4961, 0.0873}),
			new ChemElement("Br", "Bromine", new[] {78.9183371, 80.9162906}, new[] {0.5069, 0.4931}),
			new ChemElement("I", "Iodine", new[] {126.904473}, new[] {1.0})
		};
	}
}

/*
 * Accumulates an element composition delta as two formula strings, one for gained atoms and one
 * for lost atoms, and turns each into a Molecule on demand.
 */
using System.Text;
using MsLib.Mol;

namespace MaxQuant2.Parser {
	public class UnimodComposition {
		private readonly StringBuilder minus = new StringBuilder();
		private readonly StringBuilder plus = new StringBuilder();

		public Molecule DeltaPlus {
			get {
				return new Molecule(this.plus.ToString());
			}
		}

		public Molecule DeltaMinus {
			get {
				return new Molecule(this.minus.ToString());
			}
		}

		/// <summary>
		/// Maps a symbol to its formula code: the heavy isotopes 2H, 13C, 15N and 18O become H, C,
		/// N and O with an x suffix, and any symbol not listed throws.
		/// </summary>
		public void Add(int n, string atom) {
			switch (atom) {
			case "H":
				this.AddSymbol("H", n);
				break;
			case "2H":
				this.AddSymbol("Hx", n);
				break;
			case "C":
				this.AddSymbol("C", n);
				break;
			case "13C":
				this.AddSymbol("Cx", n);
				break;
			case "N":
				this.AddSymbol("N", n);
				break;
			case "15N":
				this.AddSymbol("Nx", n);
				break;
			case "O":
				this.AddSymbol("O", n);
				break;
			case "18O":
				this.AddSymbol("Ox", n);
				break;
			case "S":
				this.AddSymbol("S", n);
				break;
			case "P":
				this.AddSymbol("P", n);
				break;
			case "Na":
				this.AddSymbol("Na", n);
				break;
			case "Cl":
				this.AddSymbol("Cl", n);
				break;
			case "K":
				this.AddSymbol("K", n);
				break;
			case "F":
				this.AddSymbol("F", n);
				break;
			case "I":
				this.AddSymbol("I", n);
				break;
			case "Se":
				this.AddSymbol("Se", n);
				break;
			case "Br":
				this.AddSymbol("Br", n);
				break;
			case "Hg":
				this.AddSymbol("Hg", n);
				break;
			case "Cu":
				this.AddSymbol("Cu", n);
				break;
			case "Fe":
				this.AddSymbol("Fe", n);
				break;
			case "Mo":
				this.AddSymbol("Mo", n);
				break;
			default:
				throw new System.Exception("Unknown atom: " + atom);
			}
		}

		/// <summary>
		/// Positive counts go to plus, negative ones go to minus as their absolute value, and zero
		/// is dropped; e.g. Add(-2, "H") appends H2 to minus and Add(1, "13C") appends Cx1 to plus.
		/// </summary>
		private void AddSymbol(string s, int n) {
			if (n > 0) {
				this.plus.Append(s + n);
				return;
			}
			if (n >= 0) {
				return;
			}
			this.minus.Append(s + -n);
		}
	}
}

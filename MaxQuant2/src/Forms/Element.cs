/*
 * Describes one element for a formula search: its chemical element, an editable isotopic mass, a
 * valence, lower and upper count bounds and a selection flag. Assigning Symbol looks the element
 * up by symbol and copies its monoisotopic mass into IsotopicMass, overwriting any earlier edit.
 */
using System.Linq;
using MsLib.Mol;

namespace MaxQuant2.Forms
{
    public class Element
    {
        private bool check;
        private ChemElement chemElement;
        private double monoIsotopicMass;
        private int valence;
        private int min;
        private int max;


        public bool Check
        {
            get { return check; }
            set { check = value; }
        }

        private ChemElement ChemElement
        {
            get { return chemElement; }
            set { chemElement = value; }
        }
        public double IsotopicMass
        {
            get { return monoIsotopicMass; }
            set { monoIsotopicMass = value; }
        }

        public int Valence
        {
            get { return valence; }
            set { valence = value; }
        }

        public int Min
        {
            get { return min; }
            set { min = value; }
        }
        public int Max
        {
            get { return max; }
            set { max = value; }
        }

        public Element(ChemElement chemElement)
        {
            Check = false;
            ChemElement = chemElement;
            IsotopicMass = chemElement.MonoIsotopicMass;
        }
        /// <summary>
        /// Leaves the chemical element null, so Symbol reads "xXx" until a known symbol is
        /// assigned.
        /// </summary>
        public Element()
        {
            Check = false;
        }

        public string Symbol
        {
            get { return ChemElement == null ? "xXx" : ChemElement.Symbol; }
            set
            {
                // Only the first element with a matching symbol is taken; an unknown symbol
                // matches none and leaves element and mass unchanged.
                foreach (ChemElement el in ChemElement.Elements.Where(e => e.Symbol == value))
                {
                    this.ChemElement = el;
                    this.IsotopicMass = this.ChemElement.MonoIsotopicMass;
                    break;
                }
            }
        }
        public override string ToString()
        {
            return ChemElement.Symbol;
        }
    }
}

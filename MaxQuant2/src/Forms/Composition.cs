/*
 * Stores an elemental formula as counts parallel to a list of elements, plus a mass, a mass
 * difference and an unsaturation value. Equals and GetHashCode rest only on the three numbers and
 * the formula string built by Name, so the count arrays themselves are never compared.
 */
using System;
using System.Collections.Generic;
using Rawfiles;

namespace MaxQuant2.Forms
{
    [System.SerializableAttribute()]

    public class Composition
    {
        #region fields
        /// <summary>
        /// comp[i] is the count of elements[i]; Name reads elements at every index of comp, so
        /// elements needs at least as many entries.
        /// </summary>
        private readonly int[] comp;
        private readonly List<Element> elements;

        private double mass;
        private double diff;
        /// <summary>
        /// The constructor does not set this, so it stays 0 until assigned.
        /// </summary>
        private double unsaturation;
        #endregion

        #region properties

        public Composition(int[] comp, List<Element> elements, double mass, double diff)
        {
            this.comp = comp;
            this.elements = elements;
            this.mass = mass;
            this.diff = diff;

        }
        public string Name
        {
            get
            {
                // Zero counts are skipped, a count of one prints only the symbol, and each part
                // ends with a space: counts {6, 1, 0} for C, O, N give "6C O ".
                string s = "";
                for (int i = 0; i < comp.Length; i++)
                {
                    if (comp[i] == 0)
                        continue;
                    if (comp[i] != 1)
                        s += comp[i];
                    s += elements[i].Symbol;
                    s += " ";
                }
                return s;
            }
        }
        public double Mass
        {
            get { return mass; }
            set { mass = value; }
        }
        public double Diff
        {
            get { return diff; }
            set { diff = value; }
        }
        public double Unsaturation
        {
            get { return unsaturation; }
            set { unsaturation = value; }
        }
        #endregion

        #region methods
        public int GetCountOfElement(String e)
        {
            for (int i = 0; i < elements.Count; i++)
            {
                if (e.Equals(elements[i].Symbol))
                    return comp[i];
            }
            // Int32.MinValue marks a symbol not in the list, apart from a real count of zero.
            return Int32.MinValue;
        }
        #endregion

        public override bool Equals(object obj)
        {
            Composition c = obj as Composition;
            if(c == null) {
                return false;
            }
            
            // check doubles
            if(this.Mass != c.Mass) {
                return false;
            }
            if(this.Diff != c.Diff) {
                return false;
            }
            if(this.Unsaturation != c.Unsaturation) {
                return false;
            }

            if(this.Name != c.Name) {
                return false;
            }

            return true;
            



        }

        public override int GetHashCode()
        {
            int hash = 0;
            // Each double is truncated to int before mixing, so equal instances, having equal
            // numbers and Name, always hash alike.
            hash = hash*31 + (int)this.Mass;
            hash = hash*31 + (int)this.Diff;
            hash = hash*31 + (int)this.Unsaturation;
            hash = hash*31 + this.Name.GetHashCode();
            return hash;
        }
    }
}

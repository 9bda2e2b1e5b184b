/*
 * Collects non-decoy mass differences and only counts decoy ones.
 */
using System.Collections.Generic;
using System.Linq;

namespace MaxQuant2.Dependent
{
    class MassCluster2
    {
        private int decoyCount;
        private readonly List<double> masses = new List<double>();

        /// <summary>
        /// This counts stored non-decoy masses only; decoys appear in DecoyCount instead.
        /// </summary>
        internal int Count
        {
            get
            {
                return this.masses.Count;
            }
        }

        internal int DecoyCount
        {
            get { return decoyCount; }
            private set { decoyCount = value; }
        }

        internal void Add(double dm, bool decoy)
        {
            if (!decoy) this.masses.Add(dm);
            else this.DecoyCount++;
        }

        /// <summary>
        /// ToArray returns a new array, so callers cannot change the stored list through the
        /// result.
        /// </summary>
        internal double[] GetMasses()
        {
            return this.masses.ToArray();
        }
    }    
}

/*
 * Groups integer member indices under one mass difference. Merging two clusters keeps a
 * member-count-weighted average of their mass differences.
 */
using System;
using System.Collections.Generic;

namespace MaxQuant2.Dependent
{
    class MassCluster
    {
        private double massDiff;
        private List<int> members;

        internal double MassDiff
        {
            get { return massDiff; }
            private set { massDiff = value; }
        }

        internal List<int> Members
        {
            get { return members; }
            private set { members = value; }
        }

        internal MassCluster(double massDiff, int member)
        {
            this.Members = new List<int>();
            this.MassDiff = massDiff;
            this.Members.Add(member);
        }

        /// <summary>
        /// The average uses both member counts before AddRange changes them, e.g. a cluster at 1.0
        /// with 2 members merged with one at 4.0 with 1 member gives (2+4)/3 = 2.0. A MassDiff of
        /// double.MaxValue is left as it is, and only the members are appended. The other cluster's
        /// list is not changed.
        /// </summary>
        internal void Merge(MassCluster cluster)
        {
            if (this.MassDiff != double.MaxValue)
            {
                this.MassDiff =
                    (this.MassDiff * this.Members.Count + cluster.MassDiff * cluster.Members.Count)
                    /
                    (this.Members.Count + cluster.Members.Count);
            }
            this.Members.AddRange(cluster.Members);
        }
    }
}

/*
 * Holds a protein's Pfam domain annotations as five parallel arrays indexed by domain: id, name,
 * description, start position and end position.
 */
namespace ViewerImpl.Sequence
{
    public class PfamDomainsTrackInfo
    {
        private string[] pfamIds;
        private string[] pfamNames;
        private string[] pfamDescriptions;
        private int[] pfamStart;
        private int[] pfamEnd;

        public string[] PfamIds
        {
            get { return pfamIds; }
            set { pfamIds = value; }
        }

        public string[] PfamNames
        {
            get { return pfamNames; }
            set { pfamNames = value; }
        }

        public string[] PfamDescriptions
        {
            get { return pfamDescriptions; }
            set { pfamDescriptions = value; }
        }

        public int[] PfamStart
        {
            get { return pfamStart; }
            set { pfamStart = value; }
        }

        public int[] PfamEnd
        {
            get { return pfamEnd; }
            set { pfamEnd = value; }
        }

        /// <summary>
        /// Count is taken from PfamIds, so the other arrays must be at least as long.
        /// DisplayTrackPfamDomains reads the names, starts and ends at every index below Count and
        /// treats start and end as inclusive 1-based positions.
        /// </summary>
        public int Count
        {
            get { return PfamIds.Length; }
        }

        public PfamDomainsTrackInfo(string[] pfamIds, string[] pfamNames, string[] pfamDescriptions, int[] pfamStart, int[] pfamEnd)
        {
            this.PfamIds = pfamIds;
            this.PfamNames = pfamNames;
            this.PfamDescriptions = pfamDescriptions;
            this.PfamStart = pfamStart;
            this.PfamEnd = pfamEnd;
        }
    }
}

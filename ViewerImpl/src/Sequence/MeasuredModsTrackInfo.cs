/*
 * Holds a protein's measured modifications as two parallel arrays, type names and positions, which
 * DisplayTrackMeasuredMods reads by shared index.
 */
namespace ViewerImpl.Sequence
{
    public class MeasuredModsTrackInfo
    {
        private string[] modTypes;
        private int[] modPos;

        public string[] ModTypes
        {
            get { return modTypes; }
            set { modTypes = value; }
        }

        public int[] ModPos
        {
            get { return modPos; }
            set { modPos = value; }
        }

        /// <summary>
        /// Count comes from ModTypes alone, so ModPos must be at least as long.
        /// </summary>
        public int Count
        {
            get { return ModTypes.Length; }
        }

        public MeasuredModsTrackInfo(string[] modTypes, int[] modPos)
        {
            ModTypes = modTypes;
            ModPos = modPos;
        }
    }
}

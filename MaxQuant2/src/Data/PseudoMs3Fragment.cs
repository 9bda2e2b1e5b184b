/*
 * Holds one scored peptide identification for a pseudo-MS3 fragment and round-trips it through a
 * BinaryWriter/BinaryReader stream. Write emits the fields in a fixed order with no tags, and
 * ReadElement consumes them in exactly that order, so adding, removing or moving a field means
 * changing both methods together. Whole arrays carry an Int32 count prefix, handled by ReadArray
 * and the array overload of Write. Integer and string lists each cross the stream as a single
 * string built with a ';' separator, which ReadElement parses back.
 */
using System;
using System.Linq;
using System.IO;
using Utils.Util;

namespace MaxQuant2.Data
{
    public class PseudoMs3Fragment
    {
        int aifIsotopeIndex;
        int fullIsotopeIndex;
        double correlationToParent;
        double massErrorPpm;
        double score;
        double localisationScore;
        double posteriorErrorProbability;
        string sequence;
        string modifiedSequence;
        string modifications;
        int[] modificationIds;
        string linkModifications;
        int[] linkPositionsPeptide;
        int[] linkPositionsProtein;
        int[] proteinGroupIds;
        string[] uniprotIds;
        string[] proteinNames;
        string[] geneNames;
        bool reverse;
        bool contaminant;
        int[] msmsScanNumbers;

        public int AifIsotopeIndex { get { return aifIsotopeIndex; } set { aifIsotopeIndex = value; } }
        public int FullIsotopeIndex { get { return fullIsotopeIndex; } set { fullIsotopeIndex = value; } }
        public double CorrelationToParent { get { return correlationToParent; } set { correlationToParent = value; } }
        public double MassErrorPpm { get { return massErrorPpm; } set { massErrorPpm = value; } }
        public double Score { get { return score; } set { score = value; } }
        public double LocalisationScore { get { return localisationScore; } set { localisationScore = value; } }
        public double PosteriorErrorProbability { get { return posteriorErrorProbability; } set { posteriorErrorProbability = value; } }
        public string Sequence { get { return sequence; } set { sequence = value; } }
        public string ModifiedSequence { get { return modifiedSequence; } set { modifiedSequence = value; } }
        public string Modifications { get { return modifications; } set { modifications = value; } }
        public int[] ModificationIds { get { return modificationIds; } set { modificationIds = value; } }
        public string LinkModifications { get { return linkModifications; } set { linkModifications = value; } }
        public int[] LinkPositionsPeptide { get { return linkPositionsPeptide; } set { linkPositionsPeptide = value; } }
        public int[] LinkPositionsProtein { get { return linkPositionsProtein; } set { linkPositionsProtein = value; } }
        public int[] ProteinGroupIds { get { return proteinGroupIds; } set { proteinGroupIds = value; } }
        public string[] UniprotIds { get { return uniprotIds; } set { uniprotIds = value; } }
        public string[] ProteinNames { get { return proteinNames; } set { proteinNames = value; } }
        public string[] GeneNames { get { return geneNames; } set { geneNames = value; } }
        public bool Reverse { get { return reverse; } set { reverse = value; } }
        public bool Contaminant { get { return contaminant; } set { contaminant = value; } }
        public int[] MsmsScanNumbers { get { return msmsScanNumbers; } set { msmsScanNumbers = value; } }

        /// <summary>
        /// Scores start as NaN rather than 0, so a value that was never set stays distinct from a
        /// real zero. Strings and arrays start empty rather than null, so a fresh instance can be
        /// written: BinaryWriter.Write(string) throws ArgumentNullException on null.
        /// AifIsotopeIndex, FullIsotopeIndex and CorrelationToParent keep their default of 0.
        /// </summary>
        public PseudoMs3Fragment()
        {
            MassErrorPpm = double.NaN;
            Score = double.NaN;
            LocalisationScore = double.NaN;
            PosteriorErrorProbability = double.NaN;
            Sequence = "";
            ModifiedSequence = "";
            Modifications = "";
            ModificationIds = new int[0];
            LinkModifications = "";
            LinkPositionsPeptide = new int[0];
            LinkPositionsProtein = new int[0];
            ProteinGroupIds = new int[0];
            UniprotIds = new string[0];
            ProteinNames = new string[0];
            GeneNames = new string[0];
            Reverse = false;
            Contaminant = false;
            MsmsScanNumbers = new int[0];
        }

        /// <summary>
        /// Reads the Int32 count written by the array overload of Write, then that many elements
        /// back to back. A count of 0 gives an empty array, and a negative count makes the array
        /// allocation throw OverflowException.
        /// </summary>
        public static PseudoMs3Fragment[] ReadArray(BinaryReader reader)
        {
            int num = reader.ReadInt32();
            PseudoMs3Fragment[] array = new PseudoMs3Fragment[num];
            for (int i = 0; i < num; i++)
            {
                array[i] = PseudoMs3Fragment.ReadElement(reader);
            }

            return array;
        }

        /// <summary>
        /// Every default set by the constructor is overwritten here. The stream has no field
        /// markers, so reading any field out of order, or with the wrong type, misaligns every
        /// later read in this element and in all the elements that follow it.
        /// </summary>
        public static PseudoMs3Fragment ReadElement(BinaryReader reader)
        {
            PseudoMs3Fragment element = new PseudoMs3Fragment();
            element.AifIsotopeIndex = reader.ReadInt32();
            element.FullIsotopeIndex = reader.ReadInt32();
            element.CorrelationToParent = reader.ReadDouble();
            element.MassErrorPpm = reader.ReadDouble();
            element.Score = reader.ReadDouble();
            element.LocalisationScore = reader.ReadDouble();
            element.PosteriorErrorProbability = reader.ReadDouble();
            element.Sequence = reader.ReadString();
            element.ModifiedSequence = reader.ReadString();
            element.Modifications = reader.ReadString();
            // Integer lists come back from one string that Write built with Concat and ';', and
            // ParseInts splits it on that same separator.
            element.ModificationIds = StringUtil.ParseInts(reader.ReadString(), ';');
            element.LinkModifications = reader.ReadString();
            element.LinkPositionsPeptide = StringUtil.ParseInts(reader.ReadString(), ';');
            element.LinkPositionsProtein = StringUtil.ParseInts(reader.ReadString(), ';');
            element.ProteinGroupIds = StringUtil.ParseInts(reader.ReadString(), ';');
            // The three name lists use SplitWithBrackets instead of ParseInts, on the same ';'
            // separator that Write passes to Concat.
            element.UniprotIds = StringUtil.SplitWithBrackets(reader.ReadString(), ';');
            element.ProteinNames = StringUtil.SplitWithBrackets(reader.ReadString(), ';');
            element.GeneNames = StringUtil.SplitWithBrackets(reader.ReadString(), ';');
            // The two booleans sit between string fields in the stream, so they must keep this
            // position relative to Write.
            element.Reverse = reader.ReadBoolean();
            element.Contaminant = reader.ReadBoolean();
            element.MsmsScanNumbers = StringUtil.ParseInts(reader.ReadString(), ';');

            return element;
        }

        /// <summary>
        /// Writes Length first so that ReadArray knows how many elements follow. A null array
        /// throws when Length is read.
        /// </summary>
        public static void Write(PseudoMs3Fragment[] fragments, BinaryWriter writer)
        {
            writer.Write(fragments.Length);
            foreach(var fragment in fragments)
            {
                Write(fragment, writer);
            }
        }

        /// <summary>
        /// Each field is a fixed-size int, double or bool, or a length-prefixed string. A null
        /// string property such as Sequence makes BinaryWriter throw, which the constructor's empty
        /// defaults prevent.
        /// </summary>
        public static void Write(PseudoMs3Fragment fragment, BinaryWriter writer)
        {
            writer.Write(fragment.AifIsotopeIndex);
            writer.Write(fragment.FullIsotopeIndex);
            writer.Write(fragment.CorrelationToParent);
            writer.Write(fragment.MassErrorPpm);
            writer.Write(fragment.Score);
            writer.Write(fragment.LocalisationScore);
            writer.Write(fragment.PosteriorErrorProbability);
            writer.Write(fragment.Sequence);
            writer.Write(fragment.ModifiedSequence);
            writer.Write(fragment.Modifications);
            // Each int or string array is flattened into one ';'-joined string, matching the
            // ParseInts and SplitWithBrackets calls in ReadElement.
            writer.Write(BasicLib.Util.StringUtils.Concat(";", fragment.ModificationIds));
            writer.Write(fragment.LinkModifications);
            writer.Write(BasicLib.Util.StringUtils.Concat(";", fragment.LinkPositionsPeptide));
            writer.Write(BasicLib.Util.StringUtils.Concat(";", fragment.LinkPositionsProtein));
            writer.Write(BasicLib.Util.StringUtils.Concat(";", fragment.ProteinGroupIds));
            writer.Write(BasicLib.Util.StringUtils.Concat(";", fragment.UniprotIds));
            writer.Write(BasicLib.Util.StringUtils.Concat(";", fragment.ProteinNames));
            writer.Write(BasicLib.Util.StringUtils.Concat(";", fragment.GeneNames));
            writer.Write(fragment.Reverse);
            writer.Write(fragment.Contaminant);
            // MsmsScanNumbers is the last field of an element, so the next element's
            // AifIsotopeIndex follows it directly in the stream.
            writer.Write(BasicLib.Util.StringUtils.Concat(";", fragment.MsmsScanNumbers));
        }
    }
}

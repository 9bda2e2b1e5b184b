using System.IO;
using System.Text;
using MsLib.Data;
using MsLib.Mol;

namespace MaxQuant2.Data
{
    /// <summary>
    /// Names of the files written for a raw file, and the text form of modified sequences.
    /// </summary>
    public static class MsUtil
    {
        /// <summary>
        /// The base of the paths of the files written for a raw file: the raw file path without
        /// its extension, e.g. "C:\data\run1.raw" gives "C:\data\run1".
        /// </summary>
        public static string CalcBasePath(string rawFilePath)
        {
            int slash = rawFilePath.LastIndexOf('\\');
            int dot = rawFilePath.LastIndexOf('.');
            return dot > slash ? rawFilePath.Substring(0, dot) : rawFilePath;
        }

        /// <summary>The base path of the positive-mode layer of a raw file.</summary>
        public static string CalcBasePathPos(string rawFilePath)
        {
            string folder;
            return PeakList.CalcLayerPath(CalcBasePath(rawFilePath), true, out folder);
        }

        /// <summary>The file that holds the number of precursors found in a raw file.</summary>
        public static string GetNumPrecusorFile(string rawFilePath)
        {
            return CalcBasePath(rawFilePath) + ".numprec";
        }

        /// <summary>The text with every character that a file name can't hold replaced by '_'.</summary>
        public static string ReplaceBadCharacters(string name)
        {
            var sb = new StringBuilder(name);
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                sb.Replace(c, '_');
            }
            return sb.Replace('\\', '_').Replace('/', '_').Replace(':', '_').ToString();
        }

        /// <summary>
        /// The sequence between underscores with the modifications in brackets after the residue
        /// or terminus they sit on, e.g. "_(Acetyl (Protein N-term))PEPM(Oxidation (M))IDE_".
        /// </summary>
        public static string GetModifiedSequence(string sequence, PeptideModificationState mods)
        {
            var sb = new StringBuilder("_");
            if (mods != null)
            {
                AppendModification(sb, mods.NTermModification);
            }
            for (int i = 0; i < sequence.Length; i++)
            {
                sb.Append(sequence[i]);
                if (mods != null)
                {
                    AppendModification(sb, mods.GetModificationAt(i));
                }
            }
            if (mods != null)
            {
                AppendModification(sb, mods.CTermModification);
            }
            return sb.Append('_').ToString();
        }

        private static void AppendModification(StringBuilder sb, ushort mod)
        {
            if (mod != ushort.MaxValue && mod < Tables.ModificationList.Length)
            {
                sb.Append('(').Append(Tables.ModificationList[mod].Name).Append(')');
            }
        }
    }
}

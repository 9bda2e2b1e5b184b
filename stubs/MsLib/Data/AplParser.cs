// Stand-in for MsLib.Data.AplParser (maker's library, not available): writing and sorting peak
// list files (.apl) for the search engine. A block is
//   peaklist start / mz=... / fragmentation=... / charge=... / header=... / "mass<TAB>intensity" lines / peaklist end
// with numbers in invariant culture.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MsLib.Fragment;
using MsLib.Mol;

namespace MsLib.Data
{
    public static class AplParser
    {
        private const string start = "peaklist start";
        private const string end = "peaklist end";

        public static void WriteBlock(TextWriter writer, double mz, FragmentationTypeEnum fragmentation, int charge, string header,
            Spectrum spectrum)
        {
            var s = new StringBuilder();
            s.AppendLine(start);
            s.AppendLine("mz=" + mz.ToString("R", CultureInfo.InvariantCulture));
            s.AppendLine("fragmentation=" + fragmentation);
            s.AppendLine("charge=" + charge);
            s.AppendLine("header=" + header);
            for (int i = 0; i < spectrum.Count; i++)
            {
                s.AppendLine(spectrum.GetMass(i).ToString("R", CultureInfo.InvariantCulture) + "\t" +
                             spectrum.GetIntensity(i).ToString("R", CultureInfo.InvariantCulture));
            }
            s.AppendLine(end);
            s.AppendLine();
            writer.Write(s.ToString());
        }

        /// <summary>
        /// Writes the blocks of the file in ascending order of their precursor mass, (mz - proton) *
        /// charge, into another file.
        /// </summary>
        public static void SortByMass(string inFile, string outFile)
        {
            var blocks = new List<KeyValuePair<double, string>>();
            var block = new StringBuilder();
            double mz = 0;
            int charge = 1;
            foreach (string line in File.ReadLines(inFile))
            {
                if (line.StartsWith("mz=")) mz = double.Parse(line.Substring(3), CultureInfo.InvariantCulture);
                else if (line.StartsWith("charge=")) charge = int.Parse(line.Substring(7), CultureInfo.InvariantCulture);
                if (line.Length == 0 && block.Length == 0) continue;
                block.AppendLine(line);
                if (line == end)
                {
                    block.AppendLine();
                    blocks.Add(new KeyValuePair<double, string>((mz - MolUtil.MassProton) * charge, block.ToString()));
                    block.Clear();
                }
            }
            var order = new List<int>();
            for (int i = 0; i < blocks.Count; i++) order.Add(i);
            order.Sort((a, b) => blocks[a].Key != blocks[b].Key ? blocks[a].Key.CompareTo(blocks[b].Key) : a.CompareTo(b));
            using (var writer = new StreamWriter(outFile))
            {
                foreach (int i in order) writer.Write(blocks[i].Value);
            }
        }
    }
}

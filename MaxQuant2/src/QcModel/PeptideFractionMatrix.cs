/*
 * Builds a square co-occurrence matrix of peptide sequences across group labels, read from a
 * tab-separated peptide table with a header row. Rows may be filtered by a regular expression on
 * the Modifications column, and each raw file is mapped to a label through the parameters. After
 * the labels are sorted, a sequence seen under one label adds to the diagonal, and a sequence seen
 * under several labels adds to both cells of every label pair it shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MaxQuant2.Basic;

namespace MaxQuant2.QcModel
{
    public static class PeptideFractionMatrix
    {
        /// <summary>
        /// labels receives the sorted row and column names; null is returned when no data row
        /// passes the modification filter.
        /// </summary>
        public static double[,] Assemble(MaxQuantParams mqpar, string file, string combineColumn, out List<string> labels, string modification, IEnumerable<string> files)
        {
            if (mqpar.HasTempFolder())
            {
                // The table is copied into the temp folder, overwriting any earlier copy, and the
                // copy is read instead of the original.
                string newfile = Path.Combine(mqpar.tempFolder, Path.GetFileName(file));
                File.Copy(file, newfile, true);
                file = newfile;
            }

            var dict = new Dictionary<string, List<string>>();
            string[] parts;

            using (StreamReader reader = new StreamReader(file))
            {
                string line = reader.ReadLine();
                parts = line.Split('\t');
                int sequenceIndex = Array.IndexOf(parts, "Sequence");
                int rawfileIndex = Array.IndexOf(parts, "Raw file");
                int modificationIndex = Array.IndexOf(parts, "Modifications");
                Regex modificationRegex = null;
                if (modification != null)
                {
                    modificationRegex = new Regex(modification);
                }
                labels = new List<string>();
                while ((line = reader.ReadLine()) != null)
                {
                    parts = line.Split('\t');
                    if (modificationRegex != null)
                    {
                        if (!modificationRegex.IsMatch(parts[modificationIndex]))
                        {
                            continue;
                        }
                    }
                    // The entry is made before the raw-file check, so rows from unlisted raw files
                    // still make the result non-null while adding nothing to the matrix.
                    if (!dict.ContainsKey(parts[sequenceIndex]))
                    {
                        dict.Add(parts[sequenceIndex], new List<string>());
                    }

                    if (!files.Contains(parts[rawfileIndex]))
                    {
                        continue;
                    }
                    // With combineColumn "Experiment" the label is the fraction number in
                    // invariant culture, otherwise it is the experiment name; raw files unknown to
                    // the parameters (index -1) keep their own name as label.
                    int index = mqpar.GetRawFileIndex(parts[rawfileIndex]);
                    var mult = parts[rawfileIndex];
                    if (index != -1)
                    {
                        mult = combineColumn == "Experiment" ? mqpar.Fractions[index].ToString(CultureInfo.InvariantCulture) : mqpar.Experiments[index];
                    }
                    if (!labels.Contains(mult))
                    {
                        labels.Add(mult);
                    }
                    if (!dict[parts[sequenceIndex]].Contains(mult))
                    {
                        dict[parts[sequenceIndex]].Add(mult);
                    }
                }
                reader.Close();
            }
            labels.Sort();
            var crossMatrix = new double[labels.Count, labels.Count];
            if (dict.Keys.Count == 0)
            {
                return null;
            }
            foreach (string key in dict.Keys)
            {
                dict[key].Sort();
                if (dict[key].Count == 1)
                {
                    int i = labels.IndexOf(dict[key][0]);
                    crossMatrix[i, i] += 1;
                    continue;
                }
                // Each pair counts in both directions, keeping the matrix symmetric: labels A, B
                // and C add 1 to (A,B), (A,C) and (B,C) and to their mirrors, never to the
                // diagonal.
                for (int i = 0; i < dict[key].Count; i++)
                {
                    int ind1 = labels.IndexOf(dict[key][i]);
                    for (int j = i + 1; j < dict[key].Count; j++)
                    {
                        int ind2 = labels.IndexOf(dict[key][j]);
                        crossMatrix[ind1, ind2]++;
                        crossMatrix[ind2, ind1]++;
                    }
                }
            }
            return crossMatrix;
        }
    }
}

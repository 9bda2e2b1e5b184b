/*
 * Writes a reduced FASTA file holding only the proteins that appear in some protein group of a
 * combined result folder. It first collects every protein ID from all groups into a set, then
 * streams each configured FASTA file, extracts a name from each header with that file's parse
 * rule, and copies entries whose name is in the set.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using Utils.Parser;
using MsLib.Mol;

namespace MaxQuant2.Search
{
    public static class MultiModificationSearch
    {
        public static void PrepareMultiModificationSearch(string mqparFile, string combinedFolder)
        {
            var maxquantParams = MaxQuantParams.Read(mqparFile);

            var combinedParts = new CombinedData(combinedFolder);
            // A set drops IDs shared by several groups and gives fast lookup inside the parse
            // callback.
            var allProteinIds = new HashSet<string>();
            for (int i = 0; i < combinedParts.ProteinGroupCount; i++)
            {
                var proteinGroup = combinedParts.GetProteinGroupAt(i);
                foreach (var p in proteinGroup.ProteinIds)
                {
                    allProteinIds.Add(p);
                }
            }
            // StreamWriter replaces any existing file at this path.
            var multiFastaFile = combinedFolder + @"\tmpMulti.fasta";
            var writer = new StreamWriter(multiFastaFile);
            // The rules are indexed in step with fastaFiles, one regex per file.
            var parseRules = Tables.GetParseRules(maxquantParams.fastaFiles);
            for (int i = 0; i < maxquantParams.fastaFiles.Length; i++)
            {
                var fastafile = maxquantParams.fastaFiles[i];
                var nameRegex = new Regex(parseRules[i]);
                var parser =
                    new FastaParser(fastafile,
                        (header, sequence) =>
                        {
                            // Capture group 1 of the file's rule is taken as the protein ID.
                            var name = nameRegex.Match(header).Groups[1].ToString();
                            if (allProteinIds.Contains(name))
                            {
                                // The header is written as the bare extracted name, dropping the
                                // rest of the original description.
                                writer.WriteLine(">" + name);
                                writer.WriteLine(sequence);
                            }
                        });
                parser.Parse();
            }
            // Closing flushes the buffered output; the writer is shared by every parser callback,
            // so it must stay open until all files are parsed.
            writer.Close();
        }
    }
}

/*
 * Loads PSIPRED .horiz prediction files into a map from structure name to SecondaryStructure. From
 * each file the "Pred: " lines are joined into one string and stored under the file name with
 * ".horiz" removed, and a directory path loads every file in it whose name contains ".horiz".
 * GetStructureById returns the text of a stored structure, while the static Read works on its own,
 * decoding a binary SecondaryStructure from a file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MaxQuant2.Parser
{
    class PsipredParser
    {
        private StringBuilder predictionBuilder;
        private readonly Dictionary<string, SecondaryStructure> structures;

        public PsipredParser()
        {
            this.structures = new Dictionary<string, SecondaryStructure>();
            // The parameterless constructor uses the fixed path D:/horiz, trying it first as a
            // .horiz file and then as a directory.
            FileInfo file = new FileInfo(@"D:/horiz");
            if (File.Exists(@"D:/horiz") && file.Name.Contains(".horiz"))
                Parse(@"D:/horiz");
            else if(Directory.Exists(@"D:/horiz"))
                ParseDirectory(@"D:/horiz");
        }
        public PsipredParser(string psipredHorizPath)
        {
            if (psipredHorizPath != null)
            {
                this.structures = new Dictionary<string, SecondaryStructure>();
                FileInfo file = new FileInfo(psipredHorizPath);
                if (File.Exists(psipredHorizPath) && file.Name.Contains(".horiz"))
                    Parse(psipredHorizPath);
                else if(Directory.Exists(psipredHorizPath))
                    ParseDirectory(psipredHorizPath);
            }
        }

        private void Parse(string filename)
        {
            TextReader reader = File.OpenText(filename);
            this.predictionBuilder = new StringBuilder();
            string line;

            while ((line = reader.ReadLine()) != null)
            {
                if (line.StartsWith("Pred: "))
                    this.predictionBuilder.Append(line.Replace("Pred:", "").Trim().Trim('\n', '\t'));
            }

            string buffer = this.predictionBuilder.ToString();

            FileInfo fileinfo = new FileInfo(filename);
            string structurename = fileinfo.Name.Replace(".horiz", "");
            // Dictionary.Add throws if two loaded files reduce to the same name.
            this.structures.Add(structurename, new SecondaryStructure(buffer));
            reader.Close();
        }
        private void ParseDirectory(string directory)
        {
            if (Directory.Exists(directory))
            {
                string[] files = Directory.GetFiles(directory);
                foreach (string file in files)
                {
                    FileInfo fileinfo = new FileInfo(file);
                    if (fileinfo.Name.Contains(".horiz"))
                        this.Parse(file);
                }
            }
        }

        public static string Read(string path)
        {
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinaryReader reader = new BinaryReader(stream);
            SecondaryStructure secondaryStructure = SecondaryStructure.Read(reader);

            reader.Close();

            return secondaryStructure.ToString();
        }

        public string GetStructureById(string id)
        {
            // Returns null for an id that was not loaded.
            if (this.structures.ContainsKey(id))
                return this.structures[id].ToString();
            else return null;
        }
    }
}

/*
 * Splits a text file into blocks of lines, each ending with a line that starts with "peaklist
 * end".
 */
using System;
using System.Collections.Generic;
using System.IO;
using MsLib.Mol;

namespace MaxQuant2.Search
{
    public class AplReader
    {
        /// <summary>
        /// The reader stays open across calls, so each block starts where the previous one stopped.
        /// </summary>
        private readonly StreamReader reader;

        public AplReader(String filename)
        {
            reader = new StreamReader(filename);
        }

        /// <summary>
        /// Returns the lines up to and including the terminator. At end of file it returns null,
        /// dropping any unterminated trailing lines.
        /// </summary>
        public string[] GetNextBlock()
        {
            List<string> result = new List<string>();
            while (true)
            {
                string line = reader.ReadLine();
                if (line == null)
                {
                    return null;
                }
                result.Add(line);
                if (line.StartsWith("peaklist end"))
                {
                    return result.ToArray();
                }
            }
        }
    }
}

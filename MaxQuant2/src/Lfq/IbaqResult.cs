/*
 * Holds a global pair of iBAQ values plus one pair per experiment name, stored as {a, b}. In the
 * binary form the two globals come first, then the count, then key, a, b for each experiment. The
 * reader constructor reads fields in the same order that Write writes them.
 */
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Lfq
{
    public class IbaqResult
    {
        private readonly double a;
        private readonly double b;
        private readonly Dictionary<string, double[]> abExp;

        public IbaqResult(BinaryReader reader)
        {
            a = reader.ReadDouble();
            b = reader.ReadDouble();
            var l = reader.ReadInt32();
            abExp = new Dictionary<string, double[]>();
            for (var i = 0; i < l; i++)
            {
                var key = reader.ReadString();
                // These locals hide the fields; Add throws if the stream repeats a key.
                var a = reader.ReadDouble();
                var b = reader.ReadDouble();
                abExp.Add(key, new[] {a, b});
            }
        }

        public IbaqResult(double a, double b,
            Dictionary<string, double[]> abExp)
        {
            // The dictionary is kept by reference, not copied.
            this.abExp = abExp;
            this.a = a;
            this.b = b;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(a);
            writer.Write(b);
            writer.Write(abExp.Count);
            // Key order comes from ArrayUtils.GetKeys; the reader rebuilds a dictionary, so
            // lookups do not depend on it.
            var keys = ArrayUtils.GetKeys(abExp);
            foreach (var key in keys)
            {
                writer.Write(key);
                var ab = abExp[key];
                writer.Write(ab[0]);
                writer.Write(ab[1]);
            }
        }

        public double IbaqA
        {
            get { return a; }
        }

        public double IbaqB
        {
            get { return b; }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown experiment; GetIbaqB reads element 1 of the
        /// same pair.
        /// </summary>
        public double GetIbaqA(string exp)
        {
            return abExp[exp][0];
        }

        public double GetIbaqB(string exp)
        {
            return abExp[exp][1];
        }
    }
}

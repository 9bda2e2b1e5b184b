/*
 * Abstract contract for one search-engine query: implementations collect result lines through Add,
 * return the best peptide or all peptides, carry a query type and raw file name, and free
 * resources in Dispose.
 */
using System;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Search;

namespace MaxQuant2.Search
{
    public abstract class SearchEngineQuery : IDisposable
    {
        public abstract SearchEnginePeptide GetBestPeptide();
        public abstract SearchEnginePeptide[] GetPeptides();
        public abstract void Dispose();

        public abstract void Add(int count, string line, ProteinSet proteinSet, int minLength);

        public abstract int Count { get; }

        public abstract QueryType QueryType { get; set; }

        public abstract string RawFile { get; set; }
    }
}

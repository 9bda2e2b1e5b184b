/*
 * FastaParser calls this once per record, with the trimmed header and the joined sequence.
 */
using System;

namespace Utils.Parser
{
	public delegate void HandleFastaEntry(String header, String sequence);
}

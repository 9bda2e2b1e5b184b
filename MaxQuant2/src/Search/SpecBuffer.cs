using System.Collections.Generic;
using System.IO;
using MsLib.Data;

namespace MaxQuant2.Search
{
	/** @class SpecBuffer
@brief class for spectrum buffering

	Class containing an array of spectra, and a function that writes all
	contained spectra into a file and then resets the array. Increases IO speed for both reading and writing.
*/
	public class SpecBuffer
	{
		/// <summary>
		/// The three lists are parallel: index i in each describes one spectrum. Add, Flush and
		/// Clear keep them the same length.
		/// </summary>
		private readonly List<Spectrum> spectra = new List<Spectrum>();
		private readonly List<string> analyzerNames = new List<string>();
		private readonly List<string> fragTypes = new List<string>();
		/// <summary>
		/// Size of SpecBuffer
		/// </summary>
		public int Count => spectra.Count;

		/// <summary>
		/// Adds the spectrum to buffer
		/// </summary>
		public void Add(Spectrum spectrum, string analyzerName, string fragType)
		{
			spectra.Add(spectrum);
			analyzerNames.Add(analyzerName);
			fragTypes.Add(fragType);
		}

		/// <summary>
		/// Appends the spectrum at given index into the given file and remember file pointer.
		/// </summary>
		public void AppendSpectrumAt(int i, BinaryWriter writer, ICollection<long> filePointers)
		{
			// The position is taken before writing, so each pointer addresses the record's peak
			// count.
			filePointers.Add(writer.BaseStream.Position);
			// Record layout is peak count, then mass and intensity pairs, then analyzer name and
			// fragmentation type as length-prefixed strings.
			writer.Write(spectra[i].Count);
			for (var j = 0; j < spectra[i].Count; ++j)
			{
				writer.Write(spectra[i].GetMass(j));
				writer.Write(spectra[i].GetIntensity(j));
			}
			writer.Write(analyzerNames[i]);
			writer.Write(fragTypes[i]);
		}
	
		/// <summary>
		/// Appends the stored spectra at the given position and remember file pointer.
		/// </summary>
		public void Flush(BinaryWriter writer, ICollection<long> filePointers)
		{
			for (var i = 0; i < spectra.Count; ++i)
			{
				AppendSpectrumAt(i, writer, filePointers);
			}
			// After writing, the buffer is emptied, so a second Flush writes nothing more.
			spectra.Clear();
			analyzerNames.Clear();
			fragTypes.Clear();
		}

		/// <summary>
		/// Clears all spectra, names of analyzers and fragmentation types.
		/// </summary>
		public void Clear()
		{
			spectra.Clear();
			analyzerNames.Clear();
			fragTypes.Clear();
		}
	}
}

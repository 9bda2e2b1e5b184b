/*
 * Holds one intensity per index; the reader constructor and Write both go through FileUtils, so a
 * written result can be read back.
 */
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Lfq
{
	public class AvalonResult
	{

		private readonly double[] intensities;

		public AvalonResult(double[] intensities)
		{
			this.intensities = intensities;
		}

		public AvalonResult(BinaryReader reader)
		{
			intensities = FileUtils.ReadDoubleArray(reader);
		}

		public void Write(BinaryWriter writer)
		{
			FileUtils.Write(intensities, writer);
		}

		public double GetIntensity(int pgindex)
		{
			return intensities[pgindex];
		}
	}
}

// Stand-in for MsLib.Data.Precursor of the maker's library, which can't be had: the precursor ion
// of an MS/MS spectrum.
using MsLib.Fragment;

namespace MsLib.Data
{
	public class Precursor
	{
		public Precursor(double mz, float intensity, int charge, float retentionTime, FragmentationTypeEnum fragmentation)
		{
			Mz = mz;
			Intensity = intensity;
			Charge = charge;
			RetentionTime = retentionTime;
			Fragmentation = fragmentation;
		}

		public double Mz { get; set; }
		public float Intensity { get; set; }
		public int Charge { get; set; }
		public float RetentionTime { get; set; }
		public FragmentationTypeEnum Fragmentation { get; set; }

		/// <summary>
		/// A line that tells where the precursor comes from.
		/// </summary>
		public string Header { get; set; }

		/// <summary>
		/// How the precursor was found: MULTI, ISO or PEAK.
		/// </summary>
		public string PrecursorType { get; set; }
	}
}

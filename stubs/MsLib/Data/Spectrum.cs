// Stand-in for the mass-spectrometry library's MsLib.Data.Spectrum: the peaks of one scan, as
// masses in ascending order with their intensities.
namespace MsLib.Data {
	public class Spectrum {
		public double[] masses;
		public float[] intensities;

		/// <summary>
		/// Either array may be null, which gives an empty spectrum.
		/// </summary>
		public Spectrum(double[] masses, float[] intensities) {
			this.masses = masses;
			this.intensities = intensities;
		}

		public int Count {
			get { return masses == null ? 0 : masses.Length; }
		}

		public double MinMass {
			get { return Count == 0 ? double.NaN : masses[0]; }
		}

		public double MaxMass {
			get { return Count == 0 ? double.NaN : masses[Count - 1]; }
		}

		public double GetMass(int index) {
			return masses[index];
		}

		public float GetIntensity(int index) {
			return intensities[index];
		}

		/// <summary>
		/// The index of the first peak at or above the mass, or -1 where there is none.
		/// </summary>
		public int GetCeilIndex(double mass) {
			int lo = 0, hi = Count;
			while (lo < hi) {
				int mid = (lo + hi) / 2;
				if (masses[mid] < mass) lo = mid + 1;
				else hi = mid;
			}
			return lo < Count ? lo : -1;
		}
	}
}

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

		/// <summary>
		/// An empty spectrum, for a derived class that is read from XML.
		/// </summary>
		protected Spectrum() {
		}

		/// <summary>
		/// Lets go of the peaks; the spectrum is empty afterwards.
		/// </summary>
		public void Dispose() {
			masses = null;
			intensities = null;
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

		public double[] GetMasses() {
			return masses ?? new double[0];
		}

		public float[] GetIntensities() {
			return intensities ?? new float[0];
		}

		/// <summary>
		/// Orders the peaks by ascending mass.
		/// </summary>
		public void SortMasses() {
			if (Count == 0) return;
			System.Array.Sort(masses, intensities);
		}

		/// <summary>
		/// Puts the peaks in ascending order of mass where they are not, so that binary searches work.
		/// </summary>
		public void EnsureMonotony() {
			for (int i = 1; i < Count; i++) {
				if (masses[i] < masses[i - 1]) {
					SortMasses();
					return;
				}
			}
		}

		/// <summary>
		/// The spectrum with only the topx most intense peaks of each window of the given width.
		/// </summary>
		public Spectrum TopX(int topx, double window) {
			var keep = new System.Collections.Generic.List<int>();
			var byWindow = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>>();
			for (int i = 0; i < Count; i++) {
				long w = (long) System.Math.Floor(masses[i] / window);
				if (!byWindow.ContainsKey(w)) byWindow.Add(w, new System.Collections.Generic.List<int>());
				byWindow[w].Add(i);
			}
			foreach (var peaks in byWindow.Values) {
				peaks.Sort((a, b) => intensities[b].CompareTo(intensities[a]));
				for (int r = 0; r < peaks.Count && r < topx; r++) keep.Add(peaks[r]);
			}
			keep.Sort();
			var m = new double[keep.Count];
			var f = new float[keep.Count];
			for (int i = 0; i < keep.Count; i++) {
				m[i] = masses[keep[i]];
				f[i] = intensities[keep[i]];
			}
			return new Spectrum(m, f);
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

		/// <summary>
		/// The index of the peak closest to the mass; with withinRange, -1 where the mass lies
		/// outside the masses of the spectrum. -1 for an empty spectrum.
		/// </summary>
		public int GetClosestIndex(double mass, bool withinRange) {
			if (Count == 0 || (withinRange && (mass < masses[0] || mass > masses[Count - 1]))) return -1;
			int ceil = GetCeilIndex(mass);
			if (ceil == -1) return Count - 1;
			if (ceil == 0) return 0;
			return mass - masses[ceil - 1] <= masses[ceil] - mass ? ceil - 1 : ceil;
		}
	}
}

/*
 * Builds elution profiles for multiplets (groups of isotope clusters) on a shared scan axis, and
 * uses them to pair multiplets of different charge that have nearly equal mass, overlapping
 * retention time ranges and correlated profiles. Each profile method gets one profile per cluster
 * from LabelAssembly.CalcIsotopeClusterProfile. It shifts each profile by that profile's start
 * index onto a common axis that begins at the returned minIndex. It then either averages the
 * shifted profiles with intensity weights or keeps them as separate rows. FindChargePairs sorts
 * the multiplets by mass, looks back over lower-mass neighbours within a ppm window, and compares
 * their profiles with LabelAssembly.Correlate.
 */
using System; 
using System.Collections.Generic; 
using System.Linq; 
using System.Windows.Forms; 
using BasicLib.Util; 
using MaxQuant2.Basic; 
using MaxQuant2.Data; 
using Rawfiles; 

namespace MaxQuant2.Features { 
	public static class ChargePairDetection { 
		/// <summary>
		/// Merges the smoothed profiles of a multiplet's clusters into one intensity-weighted
		/// average on a common axis. For example, cluster A starts at index 5 with length 3 and
		/// cluster B starts at 6 with length 3: minIndex is 5, maxIndex is 9 and the length is 4. A
		/// fills slots 0 to 2, B fills slots 1 to 3, and with weights 100 and 300 each slot holds
		/// (100·A + 300·B) / 400. A single-cluster multiplet returns its own profile without
		/// weighting.
		/// </summary>
		public static float[] CalcMultipletProfile(Multiplet cl, 
				out int minIndex, IsotopeCluster[] isotopeClusters, 
				IPeakListLayer peakList, float[] intensities) { 
			int[] indices = cl.IsotopeClusterIndices; 
			int n = indices.Length; 
			if (n == 1) { 
				return LabelAssembly.CalcIsotopeClusterProfile( 
					isotopeClusters[indices[0]], out minIndex,  
					peakList, true); 
			} 
			float[][] profiles = new float[n][]; 
			int[] minInds = new int[n]; 
			int[] maxInds = new int[n]; 
			float[] totalIntensities = new float[n]; 
			for (int i = 0; i < n; i++) { 
				// An index of -1 marks an absent cluster; it contributes no profile and no weight.
				if (indices[i] == -1) { 
					continue; 
				} 
				IsotopeCluster cluster = isotopeClusters[indices[i]]; 
				profiles[i] = LabelAssembly.CalcIsotopeClusterProfile( 
					cluster, out minInds[i], peakList, true); 
				// The weight of each cluster is its intensity taken from the intensities array,
				// not the area of its profile.
				totalIntensities[i] = 
					LabelAssembly.GetIsotopeClusterIntensity(cluster,  
					intensities, peakList); 
				// The end index is exclusive, so maxIndex - minIndex is exactly the length needed
				// to hold every shifted profile.
				maxInds[i] = minInds[i] + profiles[i].Length; 
				 
			} 
			minIndex = ArrayUtils.Min(minInds); 
			int maxIndex = ArrayUtils.Max(maxInds); 
			int len = maxIndex - minIndex; 
			 
			float[] profile = new float[len]; 
			float totalIntensity = 0; 
			for (int i = 0; i < n; i++) { 
				if (indices[i] == -1) { 
					continue; 
				} 
				totalIntensity += totalIntensities[i]; 
				for (int j = 0; j < profiles[i].Length; j++) { 
					// j + minInds[i] - minIndex moves point j of cluster i from its own axis onto
					// the shared axis that starts at minIndex.
					profile[j + minInds[i] - minIndex] +=  
						profiles[i][j] * totalIntensities[i]; 
				} 
 
			} 
			// Dividing by the summed weights turns the weighted sum into a weighted mean, so the
			// result stays on the scale of a single profile.
			for (int i = 0; i < len; i++) { 
				profile[i] /= totalIntensity; 
			} 
			return profile; 
		} 
 
		/// <summary>
		/// Same merge as CalcMultipletProfile, but the profiles are unsmoothed and each cluster's
		/// weight is the sum of its own profile points rather than a value from an intensities
		/// array.
		/// </summary>
		public static float[] CalcMultipletProfileNoSmooth(Multiplet cl,  
				out int minIndex, IsotopeCluster[] isotopeClusters,  
				IPeakListLayer peakList) { 
			int[] indices = cl.IsotopeClusterIndices; 
			int n = indices.Length; 
			if (n == 1) { 
				return LabelAssembly.CalcIsotopeClusterProfile( 
					isotopeClusters[indices[0]], out minIndex, peakList, 
					false); 
			} 
			float[][] profiles = new float[n][]; 
			int[] minInds = new int[n]; 
			int[] maxInds = new int[n]; 
			float[] totalIntensities = new float[n]; 
			for (int i = 0; i < n; i++) { 
				if (indices[i] == -1) { 
					continue; 
				} 
				IsotopeCluster cluster = isotopeClusters[indices[i]]; 
				profiles[i] = LabelAssembly.CalcIsotopeClusterProfile( 
					cluster, out minInds[i], peakList, false); 
				totalIntensities[i] = (float)ArrayUtils.Sum(profiles[i]); 
				 
				maxInds[i] = minInds[i] + profiles[i].Length; 
			} 
			minIndex = ArrayUtils.Min(minInds); 
			int maxIndex = ArrayUtils.Max(maxInds); 
			int len = maxIndex - minIndex; 
			 
			float[] profile = new float[len]; 
			float totalIntensity = 0; 
			for (int i = 0; i < n; i++) { 
				if (indices[i] == -1) { 
					continue; 
				} 
				totalIntensity += totalIntensities[i]; 
				for (int j = 0; j < profiles[i].Length; j++) { 
					profile[j + minInds[i] - minIndex] += 
						profiles[i][j] * totalIntensities[i]; 
				} 
 
			} 
			for (int i = 0; i < len; i++) { 
				profile[i] /= totalIntensity; 
			} 
			return profile; 
		} 
 
		/// <summary>
		/// Aligns each cluster's profile onto the shared axis but keeps one row per cluster without
		/// weighting, so callers can compare clusters point by point. Rows for clusters marked -1
		/// stay all zeros and have the full common length.
		/// </summary>
		public static float[][] CalcMultipletProfilesSeparate(Multiplet cl,  
				out int minIndex, byte multiplicity, IsotopeCluster[]  
				isotopeClusters, IPeakListLayer peakList, float[] 
				intensities, bool smooth) { 
			int[] indices = cl.IsotopeClusterIndices; 
			int n = indices.Length; 
			if (n == 1) { 
				return new float[][] {LabelAssembly.CalcIsotopeClusterProfile( 
					isotopeClusters[indices[0]], out minIndex,  
					peakList, smooth)}; 
			} 
			float[][] profiles = new float[n][]; 
			int[] minInds = new int[n]; 
			int[] maxInds = new int[n]; 
			for (int i = 0; i < n; i++) { 
				if (indices[i] == -1) { 
					continue; 
				} 
				IsotopeCluster cluster = isotopeClusters[indices[i]]; 
				profiles[i] = LabelAssembly.CalcIsotopeClusterProfile( 
					cluster, out minInds[i], peakList, smooth); 
				maxInds[i] = minInds[i] + profiles[i].Length; 
				 
			} 
			minIndex = ArrayUtils.Min(minInds); 
			int maxIndex = ArrayUtils.Max(maxInds); 
			int len = maxIndex - minIndex; 
			 
			float[][] profile = new float[n][]; 
			for (int i = 0; i < n; i++) { 
				profile[i] = new float[len]; 
			} 
			 
			for (int i = 0; i < n; i++) { 
				if (indices[i] == -1) { 
					continue; 
				} 
				for (int j = 0; j < profiles[i].Length; j++) { 
					profile[i][j + minInds[i] - minIndex] = 
						profiles[i][j]; 
				} 
			} 
			return profile; 
		} 
 
		public static int[][] FindChargePairs(double matchPpm,  
				double timeCorrelation, Multiplet[] multiplets, 
				IsotopeCluster[] isotopeClusters, IPeakListLayer peakList, 
				float[] intensities, double[] centerMz) {   
			// Computes one mass per multiplet so that neighbours can be found by mass after
			// sorting.
			double[] masses = new double[multiplets.Length]; 
			for (int i = 0; i < masses.Length; i++) { 
				Multiplet m = multiplets[i]; 
				masses[i] = MassCalculations.GetUncalibratedSilacMass( 
					m, isotopeClusters, centerMz, intensities); 
			} 
 
			int[] order = ArrayUtils.Order(masses); 
			// order keeps the original multiplet index for each sorted position, so
			// multiplets[order[i]] matches masses[i].
			masses = ArrayUtils.SubArray(masses, order); // now sorted  
			List<int[]> list = new List<int[]>(); 
			for (int i = 0; i < masses.Length; i++) { // find charge pairs 
				Multiplet cluster0 = multiplets[order[i]];  
				int charge0 = isotopeClusters[cluster0.IsotopeClusterIndices[0]].Charge; 
 
				// Find all close neighbors with smaller mass 
				double mass = masses[i]; 
				// The lower bound is mass·(1 - 0.6·matchPpm·1e-6). For example, at mass 2000 with
				// matchPpm 10 the tolerance is 0.012, so the bound is 1999.988. Only earlier
				// sorted entries (j < i) are scanned, so each pair is found once, from its higher-
				// or equal-mass member.
				int firstind = ArrayUtils.CeilIndex(masses, 
					mass - matchPpm * 0.6 * 1e-6 * mass);  
 
				List<int> candidates = new List<int>(); 
				for (int j = firstind; j < i; j++) { 
					Multiplet cluster = multiplets[order[j]]; 
					int charge = 
						isotopeClusters[cluster.IsotopeClusterIndices[0]].Charge; 
					// The charge of the first isotope cluster stands for the whole multiplet. Only
					// multiplets of different charge can form a charge pair.
					if (charge0 == charge) { 
						continue; 
					} 
					// These two checks keep only candidates whose retention time range overlaps
					// that of cluster0.
					if (cluster.RetentionTimeMin > cluster0.RetentionTimeMax) { 
						continue; 
					} 
					if (cluster.RetentionTimeMax < cluster0.RetentionTimeMin) { 
						continue; 
					} 
					candidates.Add(order[j]); 
				} 
 
				if (candidates.Count <= 0) { 
					continue; 
				} 
 
				int minIndex0; 
				// The reference profile is built only once at least one candidate survives, which
				// avoids building profiles for isolated multiplets.
				float[] profile0 = CalcMultipletProfile(cluster0,  
					out minIndex0, isotopeClusters, peakList, intensities); 
 
				foreach (int cn in candidates) { 
					Multiplet cluster = multiplets[cn]; 
					int charge = 
						isotopeClusters[cluster.IsotopeClusterIndices[0]].Charge; 
					if (charge0 == charge) { 
						continue; 
					} 
 
					int minIndex; 
					float[] profile = CalcMultipletProfile(cluster,  
						out minIndex, isotopeClusters, peakList, intensities); 
 
					// The first candidate whose correlation exceeds timeCorrelation is paired and
					// the search stops, so each multiplet i yields at most one pair. Each pair
					// holds the original indices, with the higher-mass side first.
					if (LabelAssembly.Correlate(profile0, minIndex0, 
							profile, minIndex) > timeCorrelation) { 
						list.Add(new[] {order[i], cn}); 
						break; 
					} 
				} 
			} 
			return list.ToArray(); 
		} 
	} 
} 

/*
 * Calibrates iBAQ values against known protein amounts. A reference table of protein ids and
 * amounts is matched to the combined protein groups. Each matched group gets an iBAQ value summed
 * over its label states, once over all files and once per experiment. A linear or log-log fit
 * relating amounts and these values is then stored on the combined data and written out. The
 * peptide count handed to each iBAQ call depends on the enzyme, which is used only when the files
 * involved share exactly one fully specific enzyme set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Data;
using BasicLib.Num;
using BasicLib.Parse;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MsLib.Data;
using MsLib.Mol;

namespace MaxQuant2.Lfq
{
	public static class Ibaq
	{
		public const bool enhanced = false;

		public static void Quantify(string mqparFile, string combinedFolder)
		{
			var mqpar = MaxQuantParams.Read(mqparFile);
			var cdata = new CombinedData(combinedFolder);
			var pset = mqpar.GetProteinSet();
			string[] protIds;
			double[] conc;
			int[] protGroupIds;
			// protIds, conc and protGroupIds come back parallel, sorted by id and limited to ids
			// that matched a protein group, so index i names the same protein in all three.
			GetData(cdata, out protIds, out conc, out protGroupIds);
			// glist holds the all-file value per reference protein; elist holds one such array per
			// experiment, indexed [experiment][protein].
			var glist = new double[protIds.Length];
			var experiments = mqpar.AllExperimentValues;
			var elist = new double[experiments.Length][];
			for (int i = 0; i < elist.Length; i++) {
				elist[i] = new double[protIds.Length];
			}
			for (int i = 0; i < protIds.Length; i++) {
				var pg = cdata.GetProteinGroupAt(protGroupIds[i]);
				var pmap = pg.GetPeptideMap(cdata.GetPeptides());
				var prot = pset.Get(protIds[i]);
				// Decoys get an empty sequence rather than their stored one.
				var seq = prot.Decoy ? "" : prot.Sequence;
				var pepCount = GetIbaqPeptideCount(seq, cdata, mqpar);
				// -1 is passed on when the files do not share exactly one enzyme set, because
				// GetEnzyme then returns null.
				int nmiss = -1;
				var enzyme = GetEnzyme(mqpar);
				if (enzyme != null)
					nmiss = pepCount[enzyme];
				var expPepCount = new Dictionary<string, int>();
				// Each experiment picks its count from the enzymes of its own files only, so one
				// experiment may get a real count while the all-file value is -1.
				foreach (var exp in mqpar.AllExperimentValues) {
					var fileIndices = mqpar.GetFileIndices(exp);
					enzyme = GetEnzyme(mqpar, fileIndices);
					if (enzyme != null)
						expPepCount.Add(exp, pepCount[enzyme]);
					else
						expPepCount.Add(exp, -1);
				}
				// Label states 0 up to MaxMultiplicity-1 are summed, e.g. values 100 and 300 at
				// multiplicity 2 give 400. For any multiplicity other than 1, 2 or 3 no case runs
				// and the entry stays 0.
				switch (cdata.MaxMultiplicity) {
					case 1: {
							var ibaq = pg.GetIbaq(cdata, 0, nmiss, 1, 0, false, mqpar, pmap, false);
							glist[i] = ibaq;
							break;
						}
					case 2: {
							var ibaqL = pg.GetIbaq(cdata, 0, nmiss, 1, 0, false, mqpar, pmap, false);
							var ibaqH = pg.GetIbaq(cdata, 1, nmiss, 1, 0, false, mqpar, pmap, false);
							glist[i] = ibaqL + ibaqH;
							break;
						}
					case 3: {
							var ibaqL = pg.GetIbaq(cdata, 0, nmiss, 1, 0, false, mqpar, pmap, false);
							var ibaqM = pg.GetIbaq(cdata, 1, nmiss, 1, 0, false, mqpar, pmap, false);
							var ibaqH = pg.GetIbaq(cdata, 2, nmiss, 1, 0, false, mqpar, pmap, false);
							glist[i] = ibaqL + ibaqM + ibaqH;
							break;
						}
				}
				// Without experiments the elist rows stay zero and no per-experiment fit is made.
				if (mqpar.HasExperiments) {
					for (int j = 0; j < experiments.Length; j++) {
						var exp = experiments[j];
						switch (cdata.MaxMultiplicity) {
							case 1: {
									var ibaq = pg.GetIbaq(cdata, mqpar.GetFileIndices(exp), 0, expPepCount[exp], 1, 0, false, mqpar, pmap, false);
									elist[j][i] = ibaq;
									break;
								}
							case 2: {
									var ibaqL = pg.GetIbaq(cdata, mqpar.GetFileIndices(exp), 0, expPepCount[exp], 1, 0, false, mqpar, pmap, false);
									var ibaqH = pg.GetIbaq(cdata, mqpar.GetFileIndices(exp), 1, expPepCount[exp], 1, 0, false, mqpar, pmap, false);
									elist[j][i] = ibaqL + ibaqH;
									break;
								}
							case 3: {
									var ibaqL = pg.GetIbaq(cdata, mqpar.GetFileIndices(exp), 0, expPepCount[exp], 1, 0, false, mqpar, pmap, false);
									var ibaqM = pg.GetIbaq(cdata, mqpar.GetFileIndices(exp), 1, expPepCount[exp], 1, 0, false, mqpar, pmap, false);
									var ibaqH = pg.GetIbaq(cdata, mqpar.GetFileIndices(exp), 2, expPepCount[exp], 1, 0, false, mqpar, pmap, false);
									elist[j][i] = ibaqL + ibaqM + ibaqH;
									break;
								}
						}
					}
				}
			}

			double a, b;
			Fit(conc, glist, out a, out b, mqpar.ibaqLogFit);

			// Keyed by experiment name, each entry holds that experiment's pair {a1, b1}; it stays
			// empty when there are no experiments.
			var elFit = new Dictionary<string, double[]>();
			if (mqpar.HasExperiments) {
				for (int i = 0; i < experiments.Length; i++) {
					double a1, b1;
					Fit(conc, elist[i], out a1, out b1, mqpar.ibaqLogFit);
					elFit.Add(experiments[i], new[] { a1, b1 });
				}
			}
			cdata.IbaqResult = new IbaqResult(a, b, elFit);
			cdata.WriteIbaq();
		}

		/// <summary>
		/// Pairs amount and intensity by index and drops any pair where either value is NaN or
		/// infinite. In log mode both values are logged first, so a zero amount (negative infinity)
		/// or a negative intensity (NaN) is dropped too. The intensity list goes to the fit helpers
		/// as their first argument and the amounts as their second.
		/// </summary>
		private static void Fit(IList<double> conc, IList<double> intensities, out double a, out double b, bool logFit)
		{
			if (logFit) {
				var xl = new List<double>();
				var yl = new List<double>();
				for (int i = 0; i < conc.Count; i++) {
					var x1 = Math.Log(conc[i]);
					var y1 = Math.Log(intensities[i]);
					if (!double.IsNaN(x1) && !double.IsNaN(y1) && !double.IsInfinity(x1) && !double.IsInfinity(y1)) {
						xl.Add(x1);
						yl.Add(y1);
					}
				}
				DoLogFit(yl.ToArray(), xl.ToArray(), out a, out b);
			} else {
				var xl = new List<double>();
				var yl = new List<double>();
				for (int i = 0; i < conc.Count; i++) {
					var x1 = conc[i];
					var y1 = intensities[i];
					{
						if (!double.IsNaN(x1) && !double.IsNaN(y1) && !double.IsInfinity(x1) && !double.IsInfinity(y1)) {
							xl.Add(x1);
							yl.Add(y1);
						}
					}
				}
				DoLinFit(yl.ToArray(), xl.ToArray(), out a, out b);
			}
		}

		/// <summary>
		/// Fits one coefficient with basis x and no constant term, so b is always 0. With no points
		/// it returns a = 1.
		/// </summary>
		private static void DoLinFit(double[] x, double[] y, out double a, out double b)
		{
			b = 0;
			if (x.Length < 1)
				a = 1;
			else {
				var a1 = new double[1];
				NumUtils.LinFit2(x, y, a1, (double x1, double[] af) => { af[0] = x1; });
				a = a1[0];
			}
		}
		/// <summary>
		/// Fits a and b with basis values x and 1. Fewer than two points give a = 1 and b = 0,
		/// since one point cannot fix both.
		/// </summary>
		private static void DoLogFit(double[] x, double[] y, out double a, out double b)
		{
			if (x.Length < 2) {
				a = 1;
				b = 0;
			} else {
				var a1 = new double[2];
				NumUtils.LinFit2(x, y, a1, (double x1, double[] af) => {
					af[0] = x1;
					af[1] = 1;
				});
				a = a1[0];
				b = a1[1];
			}
		}

		/// <summary>
		/// Returns the one enzyme set used by the given files, or null when they use none or
		/// several distinct ones. Only files whose enzyme mode is Full count.
		/// </summary>
		public static EquatableArray<string> GetEnzyme(MaxQuantParams mqpar, HashSet<int> fileIndices)
		{
			var all = GetAllEnzymes(mqpar, fileIndices);
			return all.Length == 1 ? all[0] : null;
		}
		public static EquatableArray<string> GetEnzyme(MaxQuantParams mqpar)
		{
			var all = GetAllEnzymes(mqpar);
			return all.Length == 1 ? all[0] : null;
		}

		public static EquatableArray<string>[] GetAllEnzymes(MaxQuantParams mqpar, HashSet<int> fileIndices)
		{
			// EquatableArray compares contents, so files with the same enzyme list collapse into
			// one entry. Two files with list [A] and one with [B] give two sets, and GetEnzyme
			// then returns null.
			var enzymes = new HashSet<EquatableArray<string>>();
			foreach (var gparams in fileIndices.Select(mqpar.GetGroupParamsForFile)) {
				if (gparams.enzymeMode != MsLib.Enums.EnzymeMode.Full) continue;
				enzymes.Add(new EquatableArray<string>(gparams.enzymes));
			}
			return ArrayUtils.ToArray(enzymes);
		}
		/// <summary>
		/// Works like the overload above but scans every file of the run.
		/// </summary>
		public static EquatableArray<string>[] GetAllEnzymes(MaxQuantParams mqpar)
		{
			var enzymes = new HashSet<EquatableArray<string>>();
			for (int i = 0; i < mqpar.FileCount; i++) {
				var gparams = mqpar.GetGroupParamsForFile(i);
				if (gparams.enzymeMode != MsLib.Enums.EnzymeMode.Full) continue;
				enzymes.Add(new EquatableArray<string>(gparams.enzymes));
			}
			return ArrayUtils.ToArray(enzymes);
		}

		/// <summary>
		/// Counts the digestion peptides of the sequence for every enzyme set known to cdata,
		/// applying the fixed modifications and the minimum peptide length. A null sequence counts
		/// 0 for each set.
		/// </summary>
		public static Dictionary<EquatableArray<string>, int> GetIbaqPeptideCount(string sequence, CombinedData cdata, MaxQuantParams mqpar)
		{
			var set = new Dictionary<EquatableArray<string>, int>();

			var all = cdata.AllEnzymes;
			foreach (var enzymeSet in all) {
				int nmiss;
				// The last argument, ibaqMaxPepLen, is passed to CountPeptides alongside the minimum peptide
				// length.
				if (sequence != null)
					nmiss = DigestionUtil.CountPeptides(sequence, Tables.ToEnzymes(enzymeSet.Array),
					   Modification.FromStrings(mqpar.fixedModifications), mqpar.minPepLen, MaxQuantConstants.ibaqMaxPepLen);
				else
					nmiss = 0;
				set.Add(enzymeSet, nmiss);
			}

			return set;
		}

		private static void GetData(CombinedData cdata, out string[] protIds, out double[] conc, out int[] protGroupIds)
		{
			// The reference table is read from the configuration folder, not the combined folder,
			// and must have "Protein ID" and "Amount" columns.
			var path = Path.Combine(FileUtils.GetConfigPath(), "ibaq.txt");
			protIds = TabSep.GetColumn("Protein ID", path);
			conc = TabSep.GetDoubleColumn("Amount", path);

			// Ids are sorted, with the amounts moved along, so that Array.BinarySearch below can
			// find them.
			var ii = protIds.Order();
			protIds = protIds.SubArray(ii);
			conc = conc.SubArray(ii);
			protGroupIds = new int[protIds.Length];
			for (int i = 0; i < protGroupIds.Length; i++) {
				protGroupIds[i] = -1;
			}
			// Each group claims only the first of its protein ids found in the table. If two
			// groups hit the same reference id, the higher group index wins.
			for (int i = 0; i < cdata.ProteinGroupCount; i++) {
				var pg = cdata.GetProteinGroupAt(i);
				var pids = pg.ProteinIds;
				foreach (var pid in pids) {
					var ind = Array.BinarySearch(protIds, pid);
					if (ind >= 0) {
						protGroupIds[ind] = i;
						break;
					}
				}
			}
			// Reference ids that no group claimed keep -1 and are dropped, so five rows with two
			// unmatched leave three entries in each array.
			var list = new List<int>();
			for (int i = 0; i < protIds.Length; i++) {
				if (protGroupIds[i] < 0) continue;
				list.Add(i);
			}
			var indices = list.ToArray();

			protIds = protIds.SubArray(indices);
			conc = conc.SubArray(indices);
			protGroupIds = protGroupIds.SubArray(indices);
		}
	}
}

/*
 * Builds a table with one row per MS/MS scan that has a forward peptide hit, across all raw files.
 * CreateColumns registers the column names, and Fill writes rows under those same names. Files
 * without a region file are skipped. For each remaining file, search results are parsed, reduced
 * to the best-scoring forward hit per scan, and joined with the region read for that scan.
 */
using System.Collections.Generic;
using BasicLib.Forms.Table;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Parser;
using MaxQuant2.Search;
using MsLib.Data;

namespace MaxQuant2.Table
{
	internal class Msms3DTable
	{
		private static readonly string COL_TRACK_ID = "Track id";
		private static readonly string COL_TRACK_MZ = "Track m/z";
		private static readonly string COL_TRACK_CHARGE = "Track charge";
		private static readonly string COL_TRACK_RT_MIN = "Track rt min";
		private static readonly string COL_TRACK_RT_MAX = "Track rt max";
		private static readonly string COL_SEQUENCE = "Sequence";
		private static readonly string COL_MODIFIED_SEQUENCE = "Modified sequence";
		private static readonly string COL_MODIFICATIONS = "Modifications";
		private static readonly string COL_SCORE = "Score";
		private static readonly string COL_PEP = "Pep";
		private static readonly string COL_SEQUENCE_COVERAGE = "Sequence coverage";
		private static readonly string COL_INTENSITY = "Intensity";

		public static void CreateColumns(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar)
		{
			table.AddColumn(COL_TRACK_ID, 120, ColumnType.LNumber, "The track identifier assigned to targeted peptide. This identifier is used by MaxQuant to group all the scans collected to measure the targeted peptide.", Visibility.Visible);
			table.AddColumn(COL_TRACK_MZ, 120, ColumnType.Number, "The track m/z value taken from the inclusion list. This value should in the best case be the precise m/z of the peptide of interest.", Visibility.Visible);
			table.AddColumn(COL_TRACK_CHARGE, 120, ColumnType.LNumber, "The track charge value taken from the inclusion list.", Visibility.Visible);
			table.AddColumn(COL_SEQUENCE, 120, ColumnType.Text, "The identified sequence by tracking the ", Visibility.Visible);
			table.AddColumn(COL_MODIFIED_SEQUENCE, 120, ColumnType.Text, "", Visibility.Visible);
			table.AddColumn(COL_SCORE, 120, ColumnType.Number, "", Visibility.Visible);
			table.AddColumn(COL_PEP, 120, ColumnType.Number, "", Visibility.Visible);
			table.AddColumn(COL_SEQUENCE_COVERAGE, 120, ColumnType.Number, "", Visibility.Visible);
		}

		public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqParams)
		{
			// The protein set is used both when parsing results and when deciding whether a hit is
			// forward.
			var peptides = mqParams.GetProteinSet();
			foreach (var path in mqParams.FilePaths)
			{
				var run = (new Run(path)).GetPosLayer();
				var peakList = new PeakListMsms3D(run.PeakListLayer, run.RawFileLayer);
				if (!System.IO.File.Exists(peakList.GetRegionFile())) continue;
				var regions = PeakListMsms3D.Msms3DRegionInfo.ReadList(BasicLib.Util.FileUtils.GetBinaryReader(peakList.GetRegionFile()));

				var queries = ResParser.ParseRes(peakList.GetResFile(), mqParams.minPepLen, peptides);
				var scanNumberToBestQuery = new Dictionary<int, Search.SearchEngineQueryStandard>();
				// Reverse hits are dropped before comparison. A later query replaces the kept one
				// only when its score is strictly higher, so ties keep the first: scores 40, 55,
				// 55 keep the second query.
				foreach (var query in queries)
				{
					var q = (Search.SearchEngineQueryStandard)query;
					var scannumber = q.ScanNum;
					var pepHit = q.GetBestPeptide();
					if (!pepHit.IsForward(peptides))
					{
						continue;
					}
					if (scanNumberToBestQuery.ContainsKey(scannumber))
					{
						if (scanNumberToBestQuery[scannumber].GetBestPeptide().Score < pepHit.Score)
							scanNumberToBestQuery[scannumber] = q;

					}
					else
					{
						scanNumberToBestQuery[scannumber] = q;
					}
				}
				
				foreach (var scannumber in scanNumberToBestQuery.Keys)
				{
					var q = scanNumberToBestQuery[scannumber];
					// regions is indexed by scan number here, so each kept scan number must be a
					// valid index into it.
					var region = regions[scannumber];
					var pepHit = q.GetBestPeptide();

					DataRow2 row = table.NewRow();
					// Track id, m/z and charge come from the region, and the remaining fields come
					// from the best peptide of the kept query.
					row[COL_TRACK_ID] = region.RegionId;
					row[COL_TRACK_MZ] = region.Mz;
					row[COL_TRACK_CHARGE] = region.Z;

					row[COL_SEQUENCE] = pepHit.Sequence;
					row[COL_MODIFIED_SEQUENCE] = MsUtil.GetModifiedSequence(pepHit.Sequence, pepHit.Modifications);
					row[COL_SCORE] = pepHit.Score;
					row[COL_PEP] = pepHit.Pep;
					table.AddRow(row);
				}
			}
		}
	}
}

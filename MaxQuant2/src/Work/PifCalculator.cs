/*
 * Computes intensity percentages for one raw file as a single dispatched task. Each instance is
 * bound to one parameter file and file index.
 */
using MaxQuant2.Features;
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
	internal class PifCalculator: MaxQuantWorkDispatcher
	{
		private readonly string mqparFile;
		private readonly int fileIndex;


		internal PifCalculator(
				string infoFolder,
				string mqparFile,
				int fileIndex,
				bool runOnCluster)
			: base(1, 1, infoFolder, runOnCluster)
		{
			this.mqparFile = mqparFile;
			this.fileIndex = fileIndex;
		}

		/// <summary>
		/// This constructor sets neither field, so Calculation works from its args alone.
		/// </summary>
		internal PifCalculator() : base() {}

		internal override void Calculation(string[] args)
		{
			// args mirror GetArguments: the parameter file path, then the file index parsed back
			// from text.
			PeakProperties.CalcIntensityPercentage(
					args[0],
					int.Parse(args[1]));
		}

		protected override object[] GetArguments(int taskIndex)
		{
			return new object[] {
				mqparFile,
				fileIndex,
			};
		}

		protected override int Id
		{
			get { return 45; }
		}

		protected override string MessagePrefix
		{
			get { return "Intensity percentage"; }
		}
	}
}

/*
 * Runs the mass error correction as one dispatched task on one thread. The parameter file and a
 * thread count are handed on to the calculation itself.
 */
using MaxQuant2.Features;
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
	internal class ErrorCorrection: MaxQuantWorkDispatcher
	{
		private readonly ExecutionParams epar;

		internal ErrorCorrection(ExecutionParams epar)
			: base(1, 1, epar.InfoFolder, epar.RunOnCluster)
		{
			this.epar = epar;
		}

		internal ErrorCorrection(): base() {}

		internal override void Calculation(string[] args)
		{
			// Arguments arrive as strings in GetArguments order, so the thread count is parsed
			// back to int.
			MassCalculations.CalcErrorCorrection(
					args[0],
					int.Parse(args[1]));
		}

		protected override object[] GetArguments(int taskIndex)
		{
			return new object[] {
				epar.ParameterFile,
				epar.SingleNodeThreads,
			};
		}

		protected override int Id
		{
			get { return 55; }
		}

		protected override string MessagePrefix
		{
			get { return "Correcting errors"; }
		}
	}
}

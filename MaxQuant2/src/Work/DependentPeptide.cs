/*
 * Runs the dependent-peptide search as a dispatched step over MainTasks tasks. Calculation parses
 * the list GetArguments builds, so both must keep the same order and types.
 */
using MaxQuant2.Dependent;
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
	internal class DependentPeptide: MaxQuantWorkDispatcher
	{
		private readonly ExecutionParams epar;

		internal DependentPeptide(ExecutionParams epar)
			: base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
		{
			this.epar = epar;
		}

		internal DependentPeptide() : base() {}

		internal override void Calculation(string[] args)
		{
			DependentSearch.FindDependentPeptidesMain(
					int.Parse(args[0]),
					args[1],
					args[2],
					bool.Parse(args[3]),
					int.Parse(args[4]),
					int.Parse(args[5]));
		}

		protected override object[] GetArguments(int taskIndex)
		{
			// The first value is the task's starting offset, taskIndex times Ncores, so task 3
			// with 4 cores starts at 12.
			return new object[] {
				taskIndex * epar.Ncores,
				epar.ParameterFile,
				epar.InfoFolder,
				epar.RunOnCluster,
				epar.Ncores,
				epar.Nfiles
			};
		}

		protected override int Id
		{
			get { return 21; }
		}

		protected override string MessagePrefix
		{
			get { return "Finding Dependent Peptides"; }
		}
	}
}

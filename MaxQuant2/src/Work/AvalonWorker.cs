/*
 * Runs the Avalon quantification as a single dispatched task. GetArguments packs the parameter
 * file, combined folder and cluster flag, and Calculation parses them back in the same order. The
 * parameterless constructor leaves epar unset, so such an instance can only run Calculation, which
 * takes everything from args.
 */
using MaxQuant2.Evidence;
using MaxQuant2.Basic;
using BasicLib.Util;
using MsLib.Data;
using MsLib.Mol;
using MaxQuant2.Data;
using System.Windows.Forms;
using MaxQuant2.Lfq;

namespace MaxQuant2.Work
{
    class AvalonWorker : MaxQuantWorkDispatcher
    {
        private readonly MaxQuant2.Basic.ExecutionParams epar;

        internal AvalonWorker(MaxQuant2.Basic.ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal AvalonWorker()
        {
        }

        internal override void Calculation(string[] args)
        {
            // args[2] carries the bool from GetArguments and must parse as "True" or "False".
            Avalon.Quantify(args[0], args[1], bool.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, this.runOnCluster };
        }

        protected override int Id
        {
            get { return 47; }
        }

        protected override string MessagePrefix
        {
            get { return "AVALON"; }
        }
    }
}

using System.Linq;
using Utils;

namespace MaxQuant2.Work
{
    /// <summary>
    /// A task of a stage in a process of this program: after the six arguments that ExternalProcess
    /// logs come the stage's Id and the task's arguments (MaxQuantWorkDispatcher.Run).
    /// </summary>
    internal class StageProcess : ExternalProcess
    {
        protected override void Function(string[] args)
        {
            MaxQuantWorkDispatcher.Run(args.Skip(6).ToArray());
        }
    }
}

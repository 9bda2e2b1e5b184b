using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BasicLib.Util;
using Utils;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Base of the analysis run's stages. A task's arguments come from GetArguments and reach
    /// Calculation as text, either in this process or, when calculations run externally, in a
    /// process of this program started with the stage's Id followed by the arguments (see Run and
    /// StageProcess).
    /// </summary>
    public abstract class MaxQuantWorkDispatcher : WorkDispatcher
    {
        protected MaxQuantWorkDispatcher()
        {
        }

        protected MaxQuantWorkDispatcher(int nThreads, int nTasks, string infoFolder, bool runOnCluster)
            : base(nThreads, nTasks, infoFolder, runOnCluster)
        {
        }

        /// <summary>
        /// Identifies the stage to a worker process; unique among the stages.
        /// </summary>
        protected abstract int Id { get; }

        protected abstract string MessagePrefix { get; }

        internal abstract void Calculation(string[] args);

        protected abstract object[] GetArguments(int taskIndex);

        public override string GetMessagePrefix()
        {
            return MessagePrefix + " ";
        }

        protected override void InternalCalculation(int taskIndex)
        {
            Calculation(GetArguments(taskIndex).Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)).ToArray());
        }

        protected override bool ExternalCalculation()
        {
            return BuildType.externalCalculations;
        }

        protected override string GetCommandFilename()
        {
            return "\"" + typeof(MaxQuantWorkDispatcher).Assembly.Location + "\"";
        }

        protected override string GetCommandArguments(int taskIndex)
        {
            return Id + " " + string.Join(" ", GetArguments(taskIndex).Select(a => "\"" + Convert.ToString(a, CultureInfo.InvariantCulture) + "\""));
        }

        /// <summary>
        /// The worker process' side: args[0] is the Id of a stage, the rest its task's arguments.
        /// </summary>
        public static void Run(string[] args)
        {
            int id = int.Parse(args[0]);
            foreach (Type t in typeof(MaxQuantWorkDispatcher).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(MaxQuantWorkDispatcher).IsAssignableFrom(t)))
            {
                ConstructorInfo c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                MaxQuantWorkDispatcher stage = (MaxQuantWorkDispatcher) c?.Invoke(null);
                if (stage != null && stage.Id == id)
                {
                    stage.Calculation(args.Skip(1).ToArray());
                    return;
                }
            }
            throw new ArgumentException("No stage with id " + id);
        }
    }
}

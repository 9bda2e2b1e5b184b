/*
 * A work dispatcher for dependent peptide re-quantification. GetArguments packs six values for
 * each task, and Calculation later parses them back as strings by position and hands them to
 * ReQuantification.ReQuantifyDependentPeptidesMain. The two methods must agree on order and types:
 * parameter file, start index, info folder, cluster flag, core count and file count.
 */
using MaxQuant2.Basic;
using MaxQuant2.Features;

namespace MaxQuant2.Work
{
   internal class
      DependentRequantification :
      MaxQuantWorkDispatcher
   {
      #region Fields

      private readonly ExecutionParams
         epar;

      #endregion

      #region Construction

      internal
         DependentRequantification(
            ExecutionParams
               epar
         ) :
         base(
            epar.Nthreads,
            epar.MainTasks,
            epar.InfoFolder,
            epar.RunOnCluster
         )
         =>
            this.epar =
               epar;

      /// <summary>
      /// This constructor leaves epar null. Such an instance can still run Calculation, which reads
      /// only args, but GetArguments would fail on it.
      /// </summary>
      internal
         DependentRequantification()
         : base()
      { }

      #endregion

      #region Calculation

      /// <summary>
      /// The index-based parsing means args must hold at least six entries in the order
      /// GetArguments writes them. int.Parse or bool.Parse throws on malformed text.
      /// </summary>
      internal
         override
         void
         Calculation(
            string[] args
         )
         =>
            ReQuantification.ReQuantifyDependentPeptidesMain(
               args[ 0 ],
               int.Parse(
                  args[ 1 ]
               ),
               args[ 2 ],
               bool.Parse(
                  args[ 3 ]
               ),
               int.Parse(
                  args[ 4 ]
               ),
               int.Parse(
                  args[ 5 ]
               )
            );

      #endregion

      #region Presentation

      protected override
         object[]
         GetArguments(
            int
               taskIndex
         ) =>
            new
            object[]
               {
                  epar.ParameterFile, 
                  taskIndex *
                  epar.Ncores,
                  infoFolder,
                  epar.RunOnCluster,
                  epar.Ncores,
                  epar.Nfiles
               };

      protected override
         int
         Id
         { get { return 23; } }

      protected override
         string
         MessagePrefix
         => "Dependent peptide re-quantifying";

      #endregion
   }
}

/*
 * A work dispatcher for filtering AIF identifications. GetArguments packs six values for each
 * task, and Calculation parses them back by position and passes them to
 * MaxQuantTasks.FilterIdentificationsAifMain. Both must keep the same order: parameter file, start
 * index (task index times core count), info folder, cluster flag, core count and file count. It
 * differs from the dependent re-quantification dispatcher by overriding IsFallbackPosition to
 * false.
 */
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
   internal class
      IdentificationFilterAif :
      MaxQuantWorkDispatcher
   {
      #region Fields

      private readonly ExecutionParams
         epar;

      #endregion

      #region Construction

      internal
         IdentificationFilterAif(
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
      /// With this constructor epar stays null, so only Calculation, which reads args alone, can
      /// run on such an instance.
      /// </summary>
      internal
         IdentificationFilterAif()
         : base()
      { }

      #endregion

      #region Calculation

      /// <summary>
      /// At least six entries are required. int.Parse and bool.Parse throw on text that
      /// GetArguments would not have produced.
      /// </summary>
      internal
         override
         void
         Calculation(
            string[] args
         )
         =>
            MaxQuantTasks.FilterIdentificationsAifMain(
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
         { get { return 33; } }

      protected override
         string
         MessagePrefix
         => "Filter identifications (AIF)";

      public
         override
         bool
         IsFallbackPosition
         { get { return false; } }

      #endregion
   }
}

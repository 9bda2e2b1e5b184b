/*
 * Opens the positive layer of a run from a raw file and returns its identifications. Dispose
 * releases that layer and clears the field, so a second Dispose does nothing.
 */
using System;
using MaxQuant2.Data;

namespace MaxQuant2.Search
{
   internal class
      IdentificationProviderSp :
      IDisposable
   {
      // Data:

      private RunLayer currentRun;

      // Functionality:

      internal
         IdentificationsSp
         GetIdentifications(
            string rawfile
         )
      {
         currentRun = new Run(rawfile).GetPosLayer();
         return currentRun.GetIdentificationsSp();
      }


      public void Dispose()
      {
         if(currentRun != null)
         {
            currentRun.Dispose();
            currentRun = null;
         }
      }
   }
}

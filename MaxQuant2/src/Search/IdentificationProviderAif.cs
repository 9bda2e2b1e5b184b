/*
 * Opens the positive layer of a raw file's run and returns its AIF identifications. The layer
 * stays open in currentRun until Dispose releases it.
 */
using System;
using MaxQuant2.Data;
using MsLib.Enums;

namespace MaxQuant2.Search
{
   internal class
      IdentificationProviderAif :
      IDisposable
   {
      // Data:

      private RunLayer currentRun;

      // Functionality:

      internal
         IdentificationsAif
         GetIdentifications(
            string rawfile,
            QueryType type
         )
      {
         currentRun = new Run(rawfile).GetPosLayer();
         return currentRun.GetIdentificationsAif(type);
      }


      public void Dispose()
      {
         // The null check makes repeated Dispose calls, or a call before any lookup, do nothing.
         if(currentRun != null)
         {
            currentRun.Dispose();
            currentRun = null;
         }
      }
   }
}

/*
 * Non-generic base of import processors, so ImportManager can hold and select processors for any
 * record type. Subclasses raise ImportFinished through RaiseImportFinishedEvent; the constructor
 * ignores the environment.
 */
using System;
using UBIK;
using UBIK.Injection;
using UBIK.Kernel;
using UBIK.Interface.Data.ImportService;

namespace UBIK.Interface.Data.ImportService
{
   public abstract class ImportProcessorBase
   {
      public abstract Type SupportedImportObjectType { get; }

      public abstract Boolean ValidateData(ImportObject importObject);

      public abstract InterfaceStatus ImportDataToProxy(ImportObject importObject, bool triggerAsyncImport = false);

      public event EventHandler ImportFinished;

      public abstract void ImportProxies();

      public abstract bool PostProcessing();

      public ImportProcessorBase(UBIKEnvironment environment)
      {
      }

      protected void RaiseImportFinishedEvent(object sender, EventArgs args)
      {
         ImportFinished?.Invoke(sender, args);
      }
   }
}

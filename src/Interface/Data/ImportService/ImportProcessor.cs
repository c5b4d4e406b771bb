/*
 * Writes imported records into proxy objects and runs the interface administration on them, either
 * inline or as background batches. ImportDataToProxy finds the proxy by its prefixed primary key,
 * creates it when missing, fills it through WriteToProxy, saves it and may request a background
 * import. triggerImport, startImport and onImportBatchFinished share the queued and running flags
 * under lockobj, so requests that arrive during a batch collapse into one follow-up batch.
 * PostProcess runs when a background batch ends with nothing queued.
 */
using System;
using System.Threading.Tasks;
using UBIK.Kernel;

namespace UBIK.Interface.Data.ImportService
{
   public abstract class ImportProcessor<TImportObject> : ImportProcessorBase
      where TImportObject : ImportObject
   {
      public virtual string ProxyPrefix { get; } = String.Empty;

      public override Type SupportedImportObjectType { get { return typeof(TImportObject); } }

      public abstract Guid ProxyGuid { get; }

      public abstract Guid InterfaceAdminGuid { get; }

      public abstract string PrimaryKeyKey { get; }

      protected abstract string PrimaryKeyValue(TImportObject importObject);

      protected abstract Boolean Validate(TImportObject importObject);

      protected abstract Boolean WriteToProxy(TImportObject importObject, Proxy proxy);

      protected abstract bool PostProcess();

      /// <summary>
      /// Guards IsImportQueued and IsImportRunning between request threads and the batch task.
      /// </summary>
      object lockobj = new object();

      public bool IsImportQueued { get; private set; }

      public bool IsImportRunning { get; private set; }

      protected bool SynchronousImport { get; private set; }

      protected UBIKEnvironment Environment { get; private set; }

      protected MetaProxy MetaProxy { get; private set; }

      protected InterfaceAdministration InterfaceAdministrator { get; private set; }

      /// <summary>
      /// Milliseconds each batch sleeps after Execute before it counts as finished; 0 unless
      /// overridden.
      /// </summary>
      protected virtual int ImportCooldown { get; set; }

      private event EventHandler importBatchFinished;

      public ImportProcessor(UBIKEnvironment environment) : base(environment)
      {
         this.Environment = environment;
         // Both meta classes are resolved from the derived class's GUIDs; a GUID of another class
         // type leaves the property null.
         this.MetaProxy = Environment.UBIKDataFactory().MetaClass(this.ProxyGuid) as MetaProxy;
         this.InterfaceAdministrator = Environment.UBIKDataFactory().MetaClass(this.InterfaceAdminGuid) as InterfaceAdministration;
      }

      public override bool ValidateData(ImportObject importObject)
      {
         return this.Validate((TImportObject) importObject);
      }

      public override InterfaceStatus ImportDataToProxy(ImportObject _importObject, bool triggerAsyncImport = false)
      {
         try
         {
            TImportObject importObject = (TImportObject) _importObject;
            ProxyManager pMan = Environment.GetProxyManager();

            ImportStatus status;
            // The key name is ProxyPrefix plus PrimaryKeyKey, e.g. prefix "X_" and key "ID" give
            // "X_ID"; the value comes from the record.
            ExternalPrimaryKey<String> nameKey = new ExternalPrimaryKey<string>(ProxyPrefix + this.PrimaryKeyKey, PrimaryKeyValue(importObject));
            Proxy proxy;
            if (!pMan.TryLoadProxyExt(MetaProxy, new ExternalPrimaryKey<String>[] {nameKey}, false, out proxy))
            {
               // The new instance gets the key value, so later lookups by this key can find it.
               proxy = MetaProxy.CreateNewInstance() as Proxy;
               proxy.TrySetImportValue(nameKey.Name, nameKey.Value as string);
               status = ImportStatus.Created;
            }
            else
               status = ImportStatus.Updated;

            bool success = WriteToProxy(importObject, proxy);

            // A failed write returns Error before the status is set or anything is saved.
            if (!success)
            {
               return new InterfaceStatus(ImportStatus.Error);
            }

            proxy.ImportStatus = ProxyImportStatus.Valid;

            // Save runs only for unsaved proxies, and its result is folded into success.
            if (!proxy.IsSaved())
               success &= proxy.Save();

            if (!success)
               return new InterfaceStatus(ImportStatus.Error);

            // The background import is requested only after a successful save.
            if (triggerAsyncImport)
            {
               triggerImport();
            }

            return new InterfaceStatus(status, proxy.UID);
         }
         catch (Exception)
         {
            // Any exception, including a record of the wrong type failing the cast, becomes Error
            // with no object id.
            return new InterfaceStatus(ImportStatus.Error);
         }
      }

      public override void ImportProxies()
      {
         // The flag holds for this run only, so later background batches still requeue and run
         // PostProcess; the run leaves no import running.
         SynchronousImport = true;
         import();
         SynchronousImport = false;
         IsImportRunning = false;
      }

      public override bool PostProcessing()
      {
         return PostProcess();
      }

      private void triggerImport()
      {
         lock (lockobj)
         {
            // A request while a batch is already queued adds nothing; during a running batch it
            // only sets the flag, and onImportBatchFinished starts the batch later.
            if (!IsImportQueued)
            {
               IsImportQueued = true;
               if (!IsImportRunning)
               {
                  startImport();
               }
            }
         }
      }

      private void startImport()
      {
         // The handler is attached for each batch and detaches itself, so it runs once per started
         // batch.
         importBatchFinished += onImportBatchFinished;
         System.Threading.Tasks.Task.Factory.StartNew(() => import());
      }

      private void import()
      {
         // Clearing the queued flag first lets requests made during this batch queue a follow-up
         // batch.
         IsImportQueued = false;
         IsImportRunning = true;

         // This handler likewise detaches itself when the run finishes.
         InterfaceAdministrator.InterfaceFinished += onInterfaceAdministratorFinished;
         InterfaceAdministrator.Execute(new InterfaceParameter() { UpdateMode = InterfaceUpdateModes.Update });
         System.Threading.Thread.Sleep(ImportCooldown);

         // The event has a subscriber only while a batch started by startImport is pending.
         if (importBatchFinished != null)
            importBatchFinished(this, EventArgs.Empty);
      }

      void onInterfaceAdministratorFinished(InterfaceAdministration sender, InterfaceExecutionFinishedEventArgs args)
      {
         sender.InterfaceFinished -= onInterfaceAdministratorFinished;
      }

      private void onImportBatchFinished(object sender, EventArgs e)
      {
         importBatchFinished -= onImportBatchFinished;

         bool startQueuedBatch = false;
         lock (lockobj)
         {
            // During a synchronous run, queued requests wait instead of starting a batch here.
            startQueuedBatch = IsImportQueued && !SynchronousImport;
         }
         if (startQueuedBatch)
         {
            startImport();
            return;
         }

         // PostProcess runs once after the last batch of a background chain, never here for a
         // synchronous run.
         if (!SynchronousImport)
            PostProcess();

         lock (lockobj)
         {
            this.IsImportRunning = false;
            // A request that came after the check above found the import running and was only
            // queued, so it starts its batch now.
            if (IsImportQueued && !SynchronousImport)
               startImport();
         }
         // ImportFinished is raised only after the running flag has been cleared.
         RaiseImportFinishedEvent(this, e);
      }
   }
}

/*
 * Drives EquipmentImportProcessor and ApiKeyValidator through the static ImportManager and
 * AuthenticationManager registries. Each test gets a fresh environment and proxy class from the
 * constructor, which clears both registries and initializes import processing again. Synchronous
 * staging, ImportProxies and PostProcessing are checked by proxy status and PostProcessRuns.
 * Background requests are checked through ImportFinished, the interface's InterfaceFinished event,
 * and a subclass that requests more work from inside PostProcess.
 */
using System;
using System.Linq;
using System.Threading;
using Example;
using UBIK.Injection;
using UBIK.Interface.Data.ImportService;
using UBIK.Interface.Data.ImportService.Authentication;
using UBIK.Kernel;
using Xunit;

namespace Tests
{
   /// <summary>
   /// The import service as the host joins it to the example's processor and validator. The
   /// registries are static, so these tests share one collection and do not run in parallel.
   /// </summary>
   [Collection("Registries")]
   public class ImportTests
   {
      /// <summary>
      /// xUnit builds a new instance for each test, so every test has its own environment, data
      /// factory and proxy store.
      /// </summary>
      private readonly UBIKEnvironment environment = new UBIKEnvironment(new InjectionManager(typeof(Program).Assembly));

      private readonly MetaProxy proxyClass;

      private readonly EquipmentImportProcessor processor;

      public ImportTests()
      {
         // Cleared so that registrations left by an earlier test's Initialize do not carry into
         // this one.
         ImportManager.Processors.Clear();
         AuthenticationManager.Validators.Clear();
         this.proxyClass = Program.CreateImportClasses(this.environment);
         ImportManager.Initialize(this.environment);
         this.processor = (EquipmentImportProcessor) ImportManager.GetImportProcessor(typeof(EquipmentRecord).FullName);
      }

      private static EquipmentRecord Record(params String[] keysAndValues)
      {
         return new EquipmentRecord(Program.Parameters(keysAndValues));
      }

      private Proxy[] Proxies()
      {
         // Lists only saved proxies, since Instances holds only objects that have been saved.
         return this.proxyClass.Instances().OfType<Proxy>().ToArray();
      }

      /// <summary>
      /// An import object that is not an EquipmentRecord, used for the Error case.
      /// </summary>
      private class OtherRecord : ImportObject
      {
         public OtherRecord() : base(new DataImportParameters())
         {
         }
      }

      [Fact]
      public void InitializeFindsOneProcessorPerPluginType()
      {
         // The injection manager lists exported types only, so the private nested
         // RequestingDuringPostProcess below is not registered.
         Assert.Single(ImportManager.Processors);
         Assert.NotNull(this.processor);
         Assert.Null(ImportManager.GetImportProcessor("Example.Unknown"));
      }

      [Fact]
      public void StagingCreatesThenUpdatesTheProxyOfTheKey()
      {
         InterfaceStatus created = this.processor.ImportDataToProxy(Record("Tag", "P-1", "Name", "Pump"));
         InterfaceStatus updated = this.processor.ImportDataToProxy(Record("Tag", "P-1", "Name", "Pump 2"));

         Assert.Equal(ImportStatus.Created, created.Status);
         Assert.Equal(ImportStatus.Updated, updated.Status);
         // Same tag, same proxy: both statuses carry its UID, and only one proxy exists.
         Assert.Equal(created.UbikObjectId, updated.UbikObjectId);
         Proxy proxy = Assert.Single(this.Proxies());
         Assert.Equal(created.UbikObjectId, proxy.UID);
         Assert.Equal("P-1", proxy["ERP_Tag"]);
         Assert.Equal("Pump 2", proxy["Name"]);
      }

      [Fact]
      public void StagingAnswersErrorWithoutSaving()
      {
         // Volume is not among the proxy class's columns, so WriteToProxy returns false.
         InterfaceStatus unlisted = this.processor.ImportDataToProxy(Record("Tag", "T-1", "Volume", "40"));
         InterfaceStatus otherType = this.processor.ImportDataToProxy(new OtherRecord());

         Assert.Equal(ImportStatus.Error, unlisted.Status);
         Assert.Equal(Guid.Empty, unlisted.UbikObjectId);
         Assert.Equal(ImportStatus.Error, otherType.Status);
         Assert.Empty(this.Proxies());
      }

      [Fact]
      public void ValidateDataAnswersTheProcessorsValidate()
      {
         Assert.True(this.processor.ValidateData(Record("Tag", "P-1")));
         Assert.False(this.processor.ValidateData(Record("Name", "Pump")));
      }

      [Fact]
      public void ImportProxiesImportsTheStagedProxiesAndPostProcessingRunsPostProcess()
      {
         this.processor.ImportDataToProxy(Record("Tag", "P-1"));
         this.processor.ImportDataToProxy(Record("Tag", "P-2"));

         this.processor.ImportProxies();
         Assert.All(this.Proxies(), p => Assert.Equal(ProxyImportStatus.Imported, p.ImportStatus));
         Assert.Equal(2, this.Proxies().Length);
         // ImportProxies alone does not run PostProcess.
         Assert.Equal(0, this.processor.PostProcessRuns);

         Assert.True(this.processor.PostProcessing());
         Assert.Equal(1, this.processor.PostProcessRuns);
      }

      private void ImportInBackground(params EquipmentRecord[] records)
      {
         using (ManualResetEventSlim finished = new ManualResetEventSlim())
         {
            // Subscribed before the first request so that the finish event cannot fire unobserved.
            this.processor.ImportFinished += (sender, args) => finished.Set();
            foreach (EquipmentRecord record in records)
               this.processor.ImportDataToProxy(record, true);
            // Wait returns false after 10000 ms, which fails the test instead of hanging.
            Assert.True(finished.Wait(10000));
         }
         Assert.False(this.processor.IsImportRunning);
         // Expects one PostProcess run per helper call, however many records or batches that call
         // caused.
         Assert.Equal(1, this.processor.PostProcessRuns);
         Assert.All(this.Proxies(), p => Assert.Equal(ProxyImportStatus.Imported, p.ImportStatus));
      }

      [Fact]
      public void BackgroundImportRunsPostProcessOnceThenRaisesImportFinished()
      {
         this.ImportInBackground(Record("Tag", "P-1"), Record("Tag", "P-2"));
         Assert.Equal(2, this.Proxies().Length);
      }

      [Fact]
      public void BackgroundImportStillRunsAfterASynchronousImport()
      {
         // A synchronous import done first must leave the processor able to start background work
         // afterwards.
         this.processor.ImportProxies();
         this.ImportInBackground(Record("Tag", "P-1"));
      }

      [Fact]
      public void RequestDuringABatchGivesOneMoreBatch()
      {
         InterfaceAdministration administration = (InterfaceAdministration) this.environment.UBIKDataFactory().MetaClass(EquipmentImportProcessor.InterfaceClassUid);
         int batches = 0;
         // Interlocked keeps the count correct if the event arrives on another thread, and only
         // the first batch requests P-2.
         administration.InterfaceFinished += (sender, args) =>
         {
            if (Interlocked.Increment(ref batches) == 1)
               this.processor.ImportDataToProxy(Record("Tag", "P-2"), true);
         };

         this.ImportInBackground(Record("Tag", "P-1"));
         // Two batches, yet the helper still expects one PostProcess run for both.
         Assert.Equal(2, batches);
         Assert.Equal(2, this.Proxies().Length);
      }

      private class RequestingDuringPostProcess : EquipmentImportProcessor
      {
         public RequestingDuringPostProcess(UBIKEnvironment environment) : base(environment)
         {
         }

         protected override bool PostProcess()
         {
            // Requests P-2 only on the first run, so the second run does not request again.
            if (this.PostProcessRuns == 0)
               this.ImportDataToProxy(Record("Tag", "P-2"), true);
            return base.PostProcess();
         }
      }

      [Fact]
      public void RequestDuringPostProcessGivesOneMoreBatch()
      {
         // Built directly on the shared environment rather than through ImportManager, so it
         // stages into the same proxy class.
         RequestingDuringPostProcess processor = new RequestingDuringPostProcess(this.environment);
         // Two ImportFinished events are expected, one per PostProcess run.
         using (CountdownEvent finished = new CountdownEvent(2))
         {
            processor.ImportFinished += (sender, args) => finished.Signal();
            processor.ImportDataToProxy(Record("Tag", "P-1"), true);
            Assert.True(finished.Wait(10000));
         }
         Assert.Equal(2, processor.PostProcessRuns);
         Assert.All(this.Proxies(), p => Assert.Equal(ProxyImportStatus.Imported, p.ImportStatus));
      }

      [Fact]
      public void ValidatorOfTheTypeAcceptsOrRefusesARequest()
      {
         AuthenticationManager.Initialize(this.environment);
         AuthenticationValidator validator = AuthenticationManager.GetValidator(ApiKeyValidator.AuthenticationType);
         System.Net.WebHeaderCollection good = new System.Net.WebHeaderCollection();
         System.Net.WebHeaderCollection response = new System.Net.WebHeaderCollection();
         good[ApiKeyValidator.HeaderName] = ApiKeyValidator.ExpectedKey;

         Assert.IsType<ApiKeyValidator>(validator);
         // No validator supports Basic, so the lookup gives null.
         Assert.Null(AuthenticationManager.GetValidator("Basic"));
         Assert.True(validator.Validate(good, response));
         // An accepted request leaves the response without a challenge header.
         Assert.Null(response["WWW-Authenticate"]);
         Assert.False(validator.Validate(new System.Net.WebHeaderCollection(), response));
         Assert.Equal(ApiKeyValidator.AuthenticationType, response["WWW-Authenticate"]);
      }

      [Fact]
      public void ParametersGiveTheFirstValueOfAKey()
      {
         DataImportParameters parameters = Program.Parameters("Tag", "P-1", "Name", "Pump", "Name", "Valve");

         // The indexer returns the first value of a repeated key and null for an absent one.
         Assert.Equal("Pump", parameters["Name"]);
         Assert.Null(parameters["Location"]);
         EquipmentRecord record = new EquipmentRecord(parameters);
         Assert.Equal("P-1", record.Tag);
         Assert.Equal("Pump", record.Fields["Name"]);
      }
   }
}

/*
 * Drives the example end to end on in-memory platform types, with one environment whose injection
 * manager scans this assembly serving both runs. RunImport checks the API key validator, stages
 * five records through Stage, then imports and post-processes them. It then requests two
 * background imports and waits for ImportFinished. RunLiveValues creates two server objects and
 * three data points, starts DeviceLiveValueServer over a shared dictionary, changes one device
 * value between prints, and reports status before and after Shutdown. The tests also use
 * Parameters and CreateImportClasses.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using UBIK.Content;
using UBIK.Injection;
using UBIK.Interface.Data.ImportService;
using UBIK.Interface.Data.ImportService.Authentication;
using UBIK.Interface.LiveValues;
using UBIK.Kernel;

namespace Example
{
   /// <summary>
   /// Plays the host: builds the stand-in environment whose injection manager loads this assembly,
   /// then runs the import service and a live value server and prints what each step answers.
   /// </summary>
   public class Program
   {
      public static void Main()
      {
         UBIKEnvironment environment = new UBIKEnvironment(new InjectionManager(typeof(Program).Assembly));
         RunImport(environment);
         RunLiveValues(environment);
      }

      /// <summary>
      /// Import parameters from key and value pairs.
      /// </summary>
      public static DataImportParameters Parameters(params String[] keysAndValues)
      {
         DataImportParameters result = new DataImportParameters();
         // Pairs are read two at a time: ("Tag", "P-1", "Name", "Pump") gives two parameters, and
         // an odd count throws IndexOutOfRangeException on the last key.
         for (int i = 0; i < keysAndValues.Length; i += 2)
            result.ImportParameters.Add(new DataImportParameter() { Key = keysAndValues[i], Value = keysAndValues[i + 1] });
         return result;
      }

      /// <summary>
      /// A saved content object of the class with the given names and values.
      /// </summary>
      public static ContentClass Create(MetaClass metaClass, params object[] namesAndValues)
      {
         ContentClass result = metaClass.CreateNewInstance();
         for (int i = 0; i < namesAndValues.Length; i += 2)
            result[(String) namesAndValues[i]] = namesAndValues[i + 1];
         // Save stores the object among its meta class's instances; unsaved objects never appear
         // in Instances or ReferencedByObjects.
         result.Save();
         return result;
      }

      /// <summary>
      /// The proxy class and the interface administration that EquipmentImportProcessor uses.
      /// </summary>
      public static MetaProxy CreateImportClasses(UBIKEnvironment environment)
      {
         // There is no Volume column, so the T-300 record staged in RunImport cannot be written.
         MetaProxy proxyClass = new MetaProxy(environment, EquipmentImportProcessor.ProxyClassUid, "ERP_Tag", "Name", "Location");
         // The constructor registers it in the data factory under InterfaceClassUid, which is how
         // the tests fetch it back.
         new InterfaceAdministration(environment, EquipmentImportProcessor.InterfaceClassUid, proxyClass);
         return proxyClass;
      }

      private static void RunImport(UBIKEnvironment environment)
      {
         AuthenticationManager.Initialize(environment);
         AuthenticationValidator validator = AuthenticationManager.GetValidator(ApiKeyValidator.AuthenticationType);
         System.Net.WebHeaderCollection request = new System.Net.WebHeaderCollection();
         System.Net.WebHeaderCollection response = new System.Net.WebHeaderCollection();
         // Only this request gets the key. The refused call below uses a fresh empty collection
         // but the same response, so the challenge header printed afterwards comes from that
         // refusal.
         request[ApiKeyValidator.HeaderName] = ApiKeyValidator.ExpectedKey;
         Console.WriteLine("Validator for {0}: {1}", ApiKeyValidator.AuthenticationType, validator.GetType().Name);
         Console.WriteLine("Request with the key accepted: {0}", validator.Validate(request, response));
         Console.WriteLine("Request without the key accepted: {0}, WWW-Authenticate: {1}",
            validator.Validate(new System.Net.WebHeaderCollection(), response), response["WWW-Authenticate"]);

         MetaProxy proxyClass = CreateImportClasses(environment);
         ImportManager.Initialize(environment);
         // Processors are looked up by the full type name of the record type they import.
         EquipmentImportProcessor processor = (EquipmentImportProcessor) ImportManager.GetImportProcessor(typeof(EquipmentRecord).FullName);
         Console.WriteLine("Processor for {0}: {1}", typeof(EquipmentRecord).FullName, processor.GetType().Name);

         // The tests expect these outcomes: P-100 Created, V-200 Created, the second P-100 Updated
         // with the same object id, T-300 Error because of Volume, and the null tag refused by
         // ValidateData.
         Stage(processor, "P-100", "Name", "Feed pump");
         Stage(processor, "V-200", "Name", "Inlet valve", "Location", "Hall 1");
         Stage(processor, "P-100", "Name", "Feed pump 2", "Location", "Hall 2");
         Stage(processor, "T-300", "Name", "Tank", "Volume", "40");
         Stage(processor, null, "Name", "Unknown");

         processor.ImportProxies();
         processor.PostProcessing();
         // Only P-100 and V-200 were saved, so the count should be 2, and PostProcess should have
         // run once, from PostProcessing.
         Console.WriteLine("Proxies imported: {0}, PostProcess runs: {1}",
            proxyClass.Instances().OfType<Proxy>().Count(p => p.ImportStatus == ProxyImportStatus.Imported), processor.PostProcessRuns);

         // Taken as a baseline so that the line below prints only the runs caused by the
         // background requests.
         int postProcessRuns = processor.PostProcessRuns;
         using (ManualResetEventSlim finished = new ManualResetEventSlim())
         {
            // Subscribed before the requests so that a fast finish cannot be missed.
            processor.ImportFinished += (sender, args) => finished.Set();
            processor.ImportDataToProxy(new EquipmentRecord(Parameters("Tag", "M-400", "Name", "Mixer")), true);
            processor.ImportDataToProxy(new EquipmentRecord(Parameters("Tag", "M-500", "Name", "Mixer 2")), true);
            // Wait gives up after 10000 ms and then returns false.
            Console.WriteLine("Background import finished: {0}, running: {1}, PostProcess runs: {2}",
               finished.Wait(10000), processor.IsImportRunning, processor.PostProcessRuns - postProcessRuns);
         }
      }

      private static void Stage(ImportProcessorBase processor, String tag, params String[] fields)
      {
         EquipmentRecord record = new EquipmentRecord(Parameters(new[] { "Tag", tag }.Concat(fields).ToArray()));
         // A record is staged only when ValidateData accepts it, so a missing tag prints a refusal
         // instead of a status.
         if (!processor.ValidateData(record))
         {
            Console.WriteLine("Record {0}: refused by ValidateData", tag ?? "without a tag");
            return;
         }
         InterfaceStatus status = processor.ImportDataToProxy(record);
         Console.WriteLine("Record {0}: {1} {2}", tag, status.Status, status.UbikObjectId);
      }

      private static void RunLiveValues(UBIKEnvironment environment)
      {
         ConcurrentDictionary<String, object> device = new ConcurrentDictionary<String, object>();
         // Only 40001 and 40002 exist; the Flow point below uses 49999.
         device["40001"] = 12.5;
         device["40002"] = 3.0;

         MetaClass serverClass = new MetaClass(environment, DeviceLiveValueServer.ServerClassUid);
         MetaClass pointClass = new MetaClass(environment, DeviceLiveValueServer.DataPointClassUid);
         ContentClass line1 = Create(serverClass, "Name", "Line 1", "Active", true, "UpdateInterval", 1);
         ContentClass line2 = Create(serverClass, "Name", "Line 2", "Active", false, "UpdateInterval", 1);
         ContentClass[] points =
         {
            Create(pointClass, "Name", "Pressure", "Server", line1, "Address", "40001"),
            Create(pointClass, "Name", "Flow", "Server", line1, "Address", "49999"),
            Create(pointClass, "Name", "Level", "Server", line2, "Address", "40002")
         };

         IUBIKLiveValueServer server = new DeviceLiveValueServer(device);
         server.InitLiveValueServer(environment);
         server.Startup();
         PrintValues(server, points);
         // The pauses give the server time between reads. The change to 40001 comes after the
         // second print, so only the third print can show 13.
         Thread.Sleep(1500);
         PrintValues(server, points);
         device["40001"] = 13.0;
         Thread.Sleep(1500);
         PrintValues(server, points);
         PrintStatus(server.GetStatus());
         server.Shutdown();
         PrintStatus(server.GetStatus());
      }

      private static void PrintValues(IUBIKLiveValueServer server, ContentClass[] points)
      {
         foreach (ContentClass point in points)
         {
            ILiveValueInformation value;
            // Points are looked up by the UID of their content object.
            if (server.TryGetLiveValue(point.UID, out value))
               Console.WriteLine("{0}: {1} ({2}, read {3:HH:mm:ss.fff})", point["Name"], value.Value, value.Quality, value.ReadTimeStamp);
            else
               Console.WriteLine("{0}: no value", point["Name"]);
         }
      }

      private static void PrintStatus(ILiveValueServerStatus status)
      {
         Console.WriteLine("Running: {0}, Connections: {1}, DataPoints: {2}, Errors: {3}",
            status.Running, status.Connections, status.DataPoints, status.Errors == null ? 0 : status.Errors.Length);
         // Each error's first line is trimmed and printed once, so two errors whose first lines
         // match print as one line.
         foreach (String error in (status.Errors ?? new String[0]).Select(e => e.Split('\n')[0].Trim()).Distinct())
            Console.WriteLine("  {0}", error);
      }
   }
}

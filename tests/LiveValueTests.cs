/*
 * Tests run a live value server against an in-memory device dictionary. Each test creates server
 * and data point content, writes values into the device under each point's address, starts the
 * server, and asks for live values until one appears or five seconds pass. A subclass swaps in
 * data services that count opened and closed connections, so a test can check that shutdown closes
 * what startup opened. xUnit makes a fresh instance per test, and Dispose shuts that instance's
 * server down afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Example;
using UBIK.Content;
using UBIK.Injection;
using UBIK.Interface.LiveValues;
using UBIK.Kernel;
using UBIK.LiveValues;
using UBIK.Service.DTO.V264;
using Xunit;

namespace Tests
{
   /// <summary>
   /// A live value server as the host joins it to the example's server, configurations and
   /// service; every poll runs each second (UpdateInterval 1).
   /// </summary>
   public class LiveValueTests : IDisposable
   {
      /// <summary>
      /// The meta classes and the server all use this environment, so content created in a test is
      /// what the server finds at startup.
      /// </summary>
      private readonly UBIKEnvironment environment = new UBIKEnvironment(new InjectionManager());

      /// <summary>
      /// The test writes this dictionary while polls read it, so it must be safe for concurrent
      /// use.
      /// </summary>
      private readonly ConcurrentDictionary<String, object> device = new ConcurrentDictionary<String, object>();

      private readonly MetaClass serverClass;

      private readonly MetaClass pointClass;

      private readonly CountingServer server;

      public LiveValueTests()
      {
         // The server looks for these class UIDs in the environment; the test with a bare
         // environment shows that Startup does not leave the server running without them.
         this.serverClass = new MetaClass(this.environment, DeviceLiveValueServer.ServerClassUid);
         this.pointClass = new MetaClass(this.environment, DeviceLiveValueServer.DataPointClassUid);
         this.server = new CountingServer(this.device);
         this.server.InitLiveValueServer(this.environment);
      }

      /// <summary>
      /// The example's server whose services count the connections that they opened and did not
      /// close.
      /// </summary>
      private class CountingServer : DeviceLiveValueServer
      {
         private readonly IDictionary<String, object> device;

         /// <summary>
         /// A public field so Interlocked can take it by reference. Each open adds one and each
         /// close takes one away, so zero after shutdown means every opened connection was closed.
         /// </summary>
         public int OpenConnections;

         public CountingServer(IDictionary<String, object> device) : base(device)
         {
            this.device = device;
         }

         /// <summary>
         /// Each service gets the owner so its connection calls can reach the shared counter.
         /// </summary>
         protected override DataService CreateDataService(ILiveValueServerConfiguration server, List<IDataPointConfiguration> dataPoints)
         {
            return new CountingService(this, server, dataPoints);
         }

         private class CountingService : DeviceDataService
         {
            private readonly CountingServer owner;

            /// <summary>
            /// The base service reads from the same dictionary that the test writes into.
            /// </summary>
            public CountingService(CountingServer owner, ILiveValueServerConfiguration config, List<IDataPointConfiguration> dataPoints)
               : base(config, dataPoints, owner.device)
            {
               this.owner = owner;
            }

            public override Boolean OpenConnection()
            {
               // Interlocked keeps the count right if several services open or close at the same
               // time.
               Interlocked.Increment(ref this.owner.OpenConnections);
               return true;
            }

            public override Boolean CloseConnection()
            {
               Interlocked.Decrement(ref this.owner.OpenConnections);
               return true;
            }
         }
      }

      public void Dispose()
      {
         this.server.Shutdown();
      }

      private ContentClass Server(bool active)
      {
         // The content is built from name and value pairs. Only servers with Active set to true
         // get a polled service at startup.
         return Program.Create(this.serverClass, "Name", "Line", "Active", active, "UpdateInterval", 1);
      }

      private ContentClass Point(ContentClass server, String address, object value)
      {
         // The value is stored before the point exists, so the first poll already finds something
         // at its address.
         this.device[address] = value;
         return Program.Create(this.pointClass, "Server", server, "Address", address);
      }

      /// <summary>
      /// Asks for the value until the answer holds, for at most five seconds.
      /// </summary>
      private ILiveValueInformation WaitForValue(ContentClass point, Func<ILiveValueInformation, bool> holds)
      {
         Stopwatch watch = Stopwatch.StartNew();
         ILiveValueInformation value;
         // The loop stops once a value exists and passes the check, or after 5000 ms. On timeout,
         // value may still be null and is passed to holds once more, so every check tests for null
         // first.
         while (!(this.server.TryGetLiveValue(point.UID, out value) && holds(value)) && watch.ElapsedMilliseconds < 5000)
            Thread.Sleep(50);
         Assert.True(holds(value));
         return value;
      }

      [Fact]
      public void StartupGivesEachActiveServerAPolledService()
      {
         ContentClass active = this.Server(true);
         ContentClass activePoint = this.Point(active, "1", 1.0);
         this.Point(active, "2", 2.0);
         ContentClass inactivePoint = this.Point(this.Server(false), "3", 3.0);

         // One active server with two points should give one connection and two data points. The
         // inactive server's point is never polled.
         this.server.Startup();

         ILiveValueServerStatus status = this.server.GetStatus();
         Assert.True(status.Running);
         Assert.Equal(1, status.Connections);
         Assert.Equal(2, status.DataPoints);
         this.WaitForValue(activePoint, v => v != null);
         ILiveValueInformation value;
         Assert.False(this.server.TryGetLiveValue(inactivePoint.UID, out value));
      }

      [Fact]
      public void PointSharedByTwoServersIsPolledByTheFirstOnly()
      {
         ContentClass first = this.Server(true);
         ContentClass point = this.Point(first, "1", 1.0);
         // The Backup server also connects, giving two connections, but the point is counted and
         // polled only once.
         point["Backup"] = this.Server(true);
         point.Save();

         this.server.Startup();

         Assert.Equal(2, this.server.GetStatus().Connections);
         Assert.Equal(1, this.server.GetStatus().DataPoints);
         Assert.Equal(1.0, this.WaitForValue(point, v => v != null).Value);
      }

      [Fact]
      public void LiveValueIsTheLastPollsValue()
      {
         ContentClass point = this.Point(this.Server(true), "1", 1.5);
         this.server.Startup();
         ILiveValueInformation value;

         // Straight after Startup no poll has finished, so even a known point has no value yet. An
         // unknown UID never has one.
         Assert.False(this.server.TryGetLiveValue(point.UID, out value));
         Assert.False(this.server.TryGetLiveValue(Guid.NewGuid(), out value));
         value = this.WaitForValue(point, v => v != null);
         Assert.Equal(1.5, value.Value);
         Assert.Equal(QualityTypes.Good, value.Quality);
         // The single attribute holds the point's address, "1".
         Assert.Equal("1", ((ILiveValueInformationV264) value).Attributes.Single().Value);
      }

      [Fact]
      public void NullReadKeepsTheLastValue()
      {
         ContentClass server = this.Server(true);
         ContentClass emptied = this.Point(server, "1", 1.0);
         ContentClass changed = this.Point(server, "2", 1.0);
         this.server.Startup();
         this.WaitForValue(emptied, v => v != null);
         this.WaitForValue(changed, v => v != null);

         // Point 1 now reads null, while point 2 changes, which marks when a newer poll has run.
         this.device["1"] = null;
         this.device["2"] = 2.0;

         // The points are read in the order they were added, so the emptied one is read first.
         this.WaitForValue(changed, v => v != null && v.Value.Equals(2.0));
         // Once point 2 shows 2.0, a poll has read the null, yet point 1 still reports 1.0.
         Assert.Equal(1.0, this.WaitForValue(emptied, v => v != null).Value);
      }

      [Fact]
      public void ReadThatThrowsIsReportedAsServiceError()
      {
         // "missing" is not a key in the device, so reading it fails.
         ContentClass point = Program.Create(this.pointClass, "Server", this.Server(true), "Address", "missing");
         String reported = null;
         this.server.OnServiceError += (sender, message, exc) => reported = message;
         this.server.Startup();
         ILiveValueInformation value;

         Assert.False(this.server.TryGetLiveValue(point.UID, out value));
         Stopwatch watch = Stopwatch.StartNew();
         // Waits at most five seconds for the failed read to show up in the status errors.
         while (this.server.GetStatus().Errors.Length == 0 && watch.ElapsedMilliseconds < 5000)
            Thread.Sleep(50);

         Assert.StartsWith("Global Read Error", this.server.GetStatus().Errors.First());
         Assert.StartsWith("Global Read Error", reported);
         // Dispose calls Shutdown again after this test, so a second call must not fail.
         this.server.Shutdown();
         Assert.Equal(0, this.server.OpenConnections);
      }

      [Fact]
      public void ServerClassThatTheEnvironmentLacksLeavesTheServerNotRunning()
      {
         // A plain server with a fresh environment that has neither meta class.
         DeviceLiveValueServer server = new DeviceLiveValueServer(this.device);
         server.InitLiveValueServer(new UBIKEnvironment(new InjectionManager()));

         server.Startup();

         Assert.False(server.GetStatus().Running);
      }

      [Fact]
      public void ShutdownStopsEveryService()
      {
         ContentClass point = this.Point(this.Server(true), "1", 1.0);
         this.server.Startup();
         this.WaitForValue(point, v => v != null);

         // After shutdown the status shows no connections and cached values are gone, so lookups
         // fail.
         this.server.Shutdown();

         ILiveValueServerStatus status = this.server.GetStatus();
         Assert.False(status.Running);
         Assert.Equal(0, status.Connections);
         ILiveValueInformation value;
         Assert.False(this.server.TryGetLiveValue(point.UID, out value));
      }

      [Fact]
      public void AttributesRefuseAnEmptyKeyAndKeepTheFirstOfAKey()
      {
         // An empty key is refused, and a repeated key keeps its first value ("bar", not "psi").
         // Removing a key a second time returns false.
         LiveValue264 value = new LiveValue264();

         Assert.False(value.TryAddAttribute(new LiveValueAttribute() { Key = "", Value = 0 }));
         Assert.True(value.TryAddAttribute(new LiveValueAttribute() { Key = "Unit", Value = "bar" }));
         Assert.False(value.TryAddAttribute(new LiveValueAttribute() { Key = "Unit", Value = "psi" }));
         Assert.Equal("bar", value.Attributes.Single().Value);
         Assert.True(value.TryRemoveAttribute("Unit"));
         Assert.False(value.TryRemoveAttribute("Unit"));
         Assert.Empty(value.Attributes);
      }

      [Fact]
      public void ContentWrapperRefusesNullAndContentOfAnotherClass()
      {
         ContentClass server = this.Server(true);

         // A null argument is refused outright. Server content passed to the data point wrapper
         // fails the cast, and a valid wrapper has its content's UID.
         Assert.Throws<ArgumentNullException>(() => new ServerConfiguration(null));
         Assert.Throws<InvalidCastException>(() => new DataPointConfiguration(server));
         Assert.Equal(server.UID, new ServerConfiguration(server).UID);
      }
   }
}

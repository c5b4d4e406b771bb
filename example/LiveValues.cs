/*
 * Serves live values for data points that are configured as content objects, reading each value
 * from a dictionary the caller owns. DeviceLiveValueServer finds its server and data point meta
 * classes by fixed UIDs and wraps their instances in ServerConfiguration and
 * DataPointConfiguration. It hands every DeviceDataService it creates the same dictionary.
 * DeviceDataService reads a point's Address from its configuration and looks it up in that
 * dictionary on every read, so a value the caller changes shows on the next read.
 */
using System;
using System.Collections.Generic;
using UBIK.Content;
using UBIK.Interface.LiveValues;
using UBIK.Kernel;
using UBIK.LiveValues;
using UBIK.Service.DTO.V264;

namespace Example
{
   /// <summary>
   /// Serves the values of a simulated device: a dictionary of addresses to values held by the
   /// caller (the device itself is not rebuilt).
   /// </summary>
   public class DeviceLiveValueServer : LiveValueServer
   {
      public static readonly Guid ServerClassUid = new Guid("6f1c2a4e-0b7d-4c1e-9a53-2d8e1f0a7b03");

      public static readonly Guid DataPointClassUid = new Guid("6f1c2a4e-0b7d-4c1e-9a53-2d8e1f0a7b04");

      /// <summary>
      /// Kept as the caller's own instance, so values written to it later are what ReadValue sees.
      /// </summary>
      private readonly IDictionary<String, object> device;

      public DeviceLiveValueServer(IDictionary<String, object> device)
      {
         this.device = device;
      }

      protected override DataService CreateDataService(ILiveValueServerConfiguration server, List<IDataPointConfiguration> dataPoints)
      {
         return new DeviceDataService(server, dataPoints, this.device);
      }

      protected override ILiveValueServerConfiguration CreateServerConfiguration(ContentClass server)
      {
         return new ServerConfiguration(server);
      }

      protected override MetaClass GetServerMetaClass()
      {
         // Returns null unless a MetaClass with this UID was created on the same environment
         // beforehand, as Program does before InitLiveValueServer.
         return this.Environment.UBIKDataFactory().MetaClass(ServerClassUid);
      }

      protected override MetaClass GetDataPointMetaClass()
      {
         return this.Environment.UBIKDataFactory().MetaClass(DataPointClassUid);
      }

      protected override IDataPointConfiguration CreateDataPointConfigurationInstance(ContentClass item)
      {
         return new DataPointConfiguration(item);
      }
   }

   public class ServerConfiguration : ContentWrapper, ILiveValueServerConfiguration
   {
      public ServerConfiguration(ContentClass content) : base(content)
      {
      }

      protected override Boolean IsValidInstance(ContentClass content)
      {
         return content.MetaClass.UID == DeviceLiveValueServer.ServerClassUid;
      }

      public String Name { get { return this.WrappedContent["Name"] as String; } }

      public String LoginName { get { return this.WrappedContent["LoginName"] as String; } }

      public String Password { get { return this.WrappedContent["Password"] as String; } }

      /// <summary>
      /// Convert turns a missing value (null) into false and 0, so an unset Active, UpdateInterval
      /// or OpcUaMessageSecurity reads as false or 0.
      /// </summary>
      public Boolean Active { get { return Convert.ToBoolean(this.WrappedContent["Active"]); } }

      public Int32 UpdateInterval { get { return Convert.ToInt32(this.WrappedContent["UpdateInterval"]); } }

      public Int32 OpcUaMessageSecurity { get { return Convert.ToInt32(this.WrappedContent["OpcUaMessageSecurity"]); } }
   }

   public class DataPointConfiguration : ContentWrapper, IDataPointConfiguration
   {
      public DataPointConfiguration(ContentClass content) : base(content)
      {
      }

      protected override Boolean IsValidInstance(ContentClass content)
      {
         return content.MetaClass.UID == DeviceLiveValueServer.DataPointClassUid;
      }

      /// <summary>
      /// The UID of the server object that the data point holds.
      /// </summary>
      public Guid Server { get { return ((BaseClass) this.WrappedContent["Server"]).UID; } }

      public String Address { get { return this.WrappedContent["Address"] as String; } }

      public Boolean Subscribe { get { return Convert.ToBoolean(this.WrappedContent["Subscribe"]); } }

      /// <summary>
      /// The stored number is in seconds: 2.5 gives 2.5 seconds, and a missing value gives
      /// TimeSpan.Zero.
      /// </summary>
      public TimeSpan PublishingInterval { get { return TimeSpan.FromSeconds(Convert.ToDouble(this.WrappedContent["PublishingInterval"])); } }

      public Boolean AutoRead { get { return Convert.ToBoolean(this.WrappedContent["AutoRead"]); } }
   }

   public class DeviceDataService : DataService
   {
      private readonly IDictionary<String, object> device;

      public DeviceDataService(ILiveValueServerConfiguration config, List<IDataPointConfiguration> dataPoints, IDictionary<String, object> device)
         : base(config, dataPoints)
      {
         this.device = device;
      }

      /// <summary>
      /// Null while the device holds no value at the address; an address the device lacks throws.
      /// </summary>
      protected override ILiveValueInformation ReadValue(VariableInfo value)
      {
         // The cast expects the configuration that CreateDataPointConfigurationInstance builds;
         // any other type throws InvalidCastException.
         String address = ((DataPointConfiguration) value.DataPoint).Address;
         // Program's Flow point uses address 49999, which its device never holds, so that point
         // reaches the throwing case.
         object read = this.device[address];

         if (read == null)
            return null;

         // A present value is always reported as Good and stamped with local time.
         LiveValue264 result = new LiveValue264() { Value = read, Quality = QualityTypes.Good, ReadTimeStamp = DateTime.Now };
         // Adds the address as an attribute so that the value carries where it was read.
         result.TryAddAttribute(new LiveValueAttribute() { Key = "Address", Value = address });
         return result;
      }

      public override Boolean OpenConnection()
      {
         // There is no connection to open or close, because the dictionary is in memory; both
         // methods report success.
         return true;
      }

      public override Boolean CloseConnection()
      {
         return true;
      }

      public override void Shutdown()
      {
         // Only clears Active; the dictionary is not touched.
         this.Active = false;
      }
   }
}

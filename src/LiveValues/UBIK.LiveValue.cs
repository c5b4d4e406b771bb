using System;
using System.Collections.Generic;
using UBIK.Injection;
using UBIK.Kernel;
using System.Linq;
using UBIK.Content;
using System.Threading;
using UBIK.Interface.LiveValues;
using UBIK.Service.DTO.V264;



namespace UBIK.LiveValues
{
   public delegate void ServiceEventHandler(object sender, string message, Exception exc);

   /// <summary>
   /// Settings for one polled data point; Server holds the UID of the server configuration it
   /// belongs to, which is the key used to find its DataService.
   /// </summary>
   public interface IDataPointConfiguration
   {
      Guid UID { get; }
      Guid Server { get; }
      Boolean Subscribe { get; }
      TimeSpan PublishingInterval { get; }
      Boolean AutoRead { get; }
   }

   public interface ILiveValueServerConfiguration
   {
      Guid UID { get; }
      String Name { get; }
      String LoginName { get; }
      String Password { get; }
      Boolean Active { get; }
      Int32 UpdateInterval { get; }
      Int32 OpcUaMessageSecurity { get; }
   }

   /// <summary>
   /// Base for typed views over a ContentClass; the constructor rejects null and any instance the
   /// subclass does not accept, so WrappedContent is set from construction on.
   /// </summary>
   public abstract class ContentWrapper
   {
      public ContentWrapper(ContentClass content)
      {
         if (content == null)
            throw new ArgumentNullException("the Content instannce must not be null");
         if (!IsValidInstance(content))
            throw new InvalidCastException("the given content Class is not a valid instance");

         this.WrappedContent = content;
      }

      protected abstract Boolean IsValidInstance(ContentClass content);

      protected ContentClass WrappedContent { get; set; }

      public Guid UID
      {
         // Guid.Empty is returned only if a subclass sets WrappedContent back to null.
         get { return this.WrappedContent == null ? Guid.Empty : this.WrappedContent.UID; }
      }
   }

   /// <summary>
   /// Base class for LiveValue Service
   /// </summary>
   public abstract class LiveValueServer : IUBIKLiveValueServer
   {
      /// <summary>
      /// Gets the status.
      /// </summary>
      /// <returns></returns>
      public ILiveValueServerStatus GetStatus()
      {
         // Status is built from the current collections on each call; before Startup or after
         // Shutdown the collections are null and the result reports zero connections and no
         // errors.
         LiveValueServerStatusInformation result = new LiveValueServerStatusInformation();

         if (mServices != null)
         {
            result.Connections = mServices.Count;

            foreach (KeyValuePair<Guid, DataService> kvp in mServices)
               result.DataPoints += kvp.Value.NumberOfDataPoints();
         }

         lock (this.dataPointLock)
         {
            if (mErrorTexts != null)
               result.Errors = mErrorTexts.ToArray();
         }

         // Running means at least one service was started and stayed active; a configured but
         // inactive server does not count.
         result.Running = result.Connections > 0;

         return result;
      }

      #region Assembly dep.

      private List<System.String> mErrorTexts;

      #endregion Assembly dep.

      /// <summary>
      /// Creates the data service.
      /// </summary>
      /// <param name="server">The server.</param>
      /// <param name="dataPoints">The data points.</param>
      /// <returns></returns>
      protected abstract DataService CreateDataService(ILiveValueServerConfiguration server, List<IDataPointConfiguration> dataPoints);

      /// <summary>
      /// Creates the server configuration.
      /// </summary>
      /// <param name="server">The server.</param>
      /// <returns></returns>
      protected abstract ILiveValueServerConfiguration CreateServerConfiguration(ContentClass server);

      /// <summary>
      /// Gets the server meta class.
      /// </summary>
      /// <returns></returns>
      protected abstract MetaClass GetServerMetaClass();


      /// <summary>
      /// Gets the data point meta class.
      /// </summary>
      /// <returns></returns>
      protected abstract MetaClass GetDataPointMetaClass();


      /// <summary>
      /// Creates the data point configuration instance.
      /// </summary>
      /// <param name="item">The item.</param>
      /// <returns></returns>
      protected abstract IDataPointConfiguration CreateDataPointConfigurationInstance(ContentClass item);

      #region Properties
      /// <summary>
      /// Gets or sets the environment.
      /// </summary>
      /// <value>
      /// The environment.
      /// </value>
      protected UBIKEnvironment Environment { get; set; }

      #endregion Properties

      #region Events

      /// <summary>
      /// Occurs when [on service error].
      /// </summary>
      public event ServiceEventHandler OnServiceError;

      /// <summary>
      /// Raises the On Service Error Event.
      /// </summary>
      /// <param name="message">The message.</param>
      /// <param name="exc">The exc.</param>
      protected void InternalOnServiceError(String message, Exception exc)
      {
         if (OnServiceError != null)
         {
            OnServiceError(this, message, exc);
         }
      }

      #endregion Events

      #region Constructor

      /// <summary>
      /// Initializes a new instance of the <see cref="LiveValueServer" /> class.
      /// </summary>
      protected LiveValueServer()
         : base()
      {

      }

      #endregion Constructor

      #region Public methods

      /// <summary>
      /// Inits the live value server.
      /// </summary>
      /// <param name="environment">The environment.</param>
      /// <exception cref="System.ArgumentNullException">Environment must not be null</exception>
      public void InitLiveValueServer(UBIKEnvironment environment)
      {

         if (environment == null)
            throw new ArgumentNullException("Environment must not be null");

         this.Environment = environment;
      }


      /// <summary>
      /// Startups this instance.
      /// </summary>
      public virtual void Startup()
      {
         // ensure that the sertvice is shut down
         if (mServices != null && mServices.Count > 0)
         {
            this.Shutdown();
         }

         // Collections are replaced under the data point lock because AddDataPointConfigurations
         // fills mDataPointConfigs and the poll threads fill mErrorTexts under the same lock.
         lock (this.dataPointLock)
         {
            // recreate all collections

            mServices = new Dictionary<Guid, DataService>();

            mDataPointConfigs = new Dictionary<Guid, IDataPointConfiguration>();

            mThreads = new List<Thread>();

            mErrorTexts = new List<string>();
         }
         // Search for UaServer configurations
         List<ContentClass> serverConfigs = this.ScanForServer();

         // A null result means the server meta class is unavailable; the server then stays empty
         // and GetStatus reports not running.
         if (serverConfigs == null)
            return;

         foreach (ContentClass serverConfig in serverConfigs)
         {
            List<IDataPointConfiguration> dataPoints = this.ScanForDataPoints(serverConfig);

            if (dataPoints != null)
            {

               // Only data points whose UID is not yet registered reach the service, so a point
               // shared by two servers is polled by the first one scanned.
               List<IDataPointConfiguration> verifiedDataPoints = this.AddDataPointConfigurations(dataPoints);

               ILiveValueServerConfiguration config = this.CreateServerConfiguration(serverConfig);

               if (config != null)
               {
                  if (config.Active)
                  {
                     // create the opc service
                     DataService newService = this.CreateDataService(config, verifiedDataPoints);

                     if (newService != null)
                     {
                        // Startup performs one full read, so values are cached before the poll
                        // thread starts.
                        newService.Startup();
                        // A service that does not report Active after Startup is dropped and gets
                        // no thread or error handler.
                        if (newService.Active)
                        {
                           newService.OnServiceError += newService_OnServiceError;

                           mServices.Add(config.UID, newService);

                           this.AddServiceThread(newService);
                        }
                     }
                  }
               }
            }
         }
      }
      object dataPointLock = new object();

      /// <summary>
      /// Registers data point configurations by UID and returns only the new ones; duplicates,
      /// including duplicates within the same list, are skipped.
      /// </summary>
      private List<IDataPointConfiguration> AddDataPointConfigurations(List<IDataPointConfiguration> dataPoints)
      {
         List<IDataPointConfiguration> result = new List<IDataPointConfiguration>();

         if (dataPoints != null)
         {
            lock (this.dataPointLock)
            {
               foreach (IDataPointConfiguration config in dataPoints)
               {
                  if (!mDataPointConfigs.ContainsKey(config.UID))
                  {
                     mDataPointConfigs.Add(config.UID, config);
                     result.Add(config);
                  }
               }
            }
         }

         return result;
      }

      /// <summary>
      /// Ends this instance.
      /// </summary>
      public virtual void Shutdown()
      {
         if (mThreads != null)
         {
            foreach (Thread t in mThreads)
            {
               if (t.IsAlive)
               {
                  // Each live poll thread is aborted and joined, so this call blocks until every
                  // thread has ended.
                  t.Abort();
                  t.Join();
               }
            }
            mThreads = null;
         }
         if (mServices != null)
         {
            foreach (DataService service in mServices.Values)
            {
               // Errors from one service's shutdown are swallowed so the remaining services are
               // still shut down.
               try
               {
                  // unbind the service error handler
                  service.OnServiceError -= newService_OnServiceError;
                  // and shutdown
                  service.Shutdown();
               }
               catch (Exception)
               {
               }
            }
            mServices = null;
         }
         mDataPointConfigs = null;
         mErrorTexts = null;
      }

      #endregion Public methods

      #region Specific operations

      /// <summary>
      /// Covers the unhandled exception.
      /// </summary>
      /// <param name="sender">The sender.</param>
      /// <param name="message">The message.</param>
      /// <param name="exc">The exc.</param>
      private void newService_OnServiceError(object sender, string message, Exception exc)
      {
         // Messages are kept only while the server is started; after Shutdown they are only
         // forwarded through the event.
         lock (this.dataPointLock)
         {
            if (mErrorTexts != null)
               mErrorTexts.Add(message);
         }

         this.InternalOnServiceError(message, exc);
      }

      #region assembly dependent

      private Dictionary<Guid, DataService> mServices;

      /// <summary>
      /// Infrastructure to shut down threads
      /// </summary>
      private List<Thread> mThreads;

      #endregion assembly dependent

      #region Thread handling

      /// <summary>
      /// One background thread per service runs its ReadValues loop until the service turns
      /// inactive or the thread is aborted.
      /// </summary>
      private void AddServiceThread(DataService service)
      {
         if (service != null)
         {
            Thread thread = new Thread(new ThreadStart(service.ReadValues));

            thread.Name = "UBIK OPC/UA Live Value Service";

            mThreads.Add(thread);

            thread.Start();
         }
      }

      #endregion Thread handling

      protected List<ContentClass> ScanForServer()
      {
         MetaClass meta = this.GetServerMetaClass();

         if (meta != null)
         {

            var serverConfigs = new List<ContentClass>();

            foreach (var rel in meta.Instances())
               if (rel is ContentClass)
                  serverConfigs.Add(rel as ContentClass);

            return serverConfigs;
         }

         return null;
      }

      /// <summary>
      /// Data points are the ContentClass objects of the data point meta class that reference the
      /// given server object.
      /// </summary>
      protected List<IDataPointConfiguration> ScanForDataPoints(ContentClass opcServer)
      {
         if (opcServer != null)
         {
            MetaClass meta = this.GetDataPointMetaClass();

            if (meta != null)
            {
               var dataPoints = new List<IDataPointConfiguration>();

               foreach (BaseClass rel in opcServer.ReferencedByObjects(meta))
               {
                  if (rel is ContentClass)
                  {
                     IDataPointConfiguration dataPointConfig = this.CreateDataPointConfigurationInstance(rel as ContentClass);

                     if (dataPointConfig != null)
                        dataPoints.Add(dataPointConfig);
                  }
               }
               return dataPoints;
            }
         }
         return null;
      }

      protected Dictionary<Guid, IDataPointConfiguration> mDataPointConfigs;

      /// <summary>
      /// Tries the get live value.
      /// </summary>
      /// <param name="dataPointID">The data point ID.</param>
      /// <param name="value">The live value.</param>
      /// <returns></returns>
      public Boolean TryGetLiveValue(Guid dataPointID, out ILiveValueInformation value)
      {
         value = null;

         // A lookup goes from the data point UID to its configuration, then through the
         // configuration's Server UID to the service that polls it.
         if (mServices != null && mDataPointConfigs != null)
         {
            IDataPointConfiguration point = null;

            DataService service;

            if (mDataPointConfigs.TryGetValue(dataPointID, out point)
               && mServices.TryGetValue(point.Server, out service))
            {
               // The service sees the request, which marks the point for reading on the next poll
               // cycles.
               return service.TryGetValue(point, out value);
            }
         }
         return false;
      }

      #endregion Specific operations
   }

   /// <summary>
   /// Base class for Live Value services
   /// </summary>
   public abstract class DataService
   {
      /// <summary>
      /// Temporary class to avoid multiple read access to OPC server
      /// </summary>
      protected class VariableInfo
      {
         const int MAX_READ_COUNT = 20;

         private Int32 readCount = 0;

         private Int32 age = 0;

         /// <summary>
         /// Gets or sets the data point.
         /// </summary>
         /// <value>
         /// The data point.
         /// </value>
         public IDataPointConfiguration DataPoint { get; set; }

         /// <summary>
         /// Gets or sets the value.
         /// </summary>
         /// <value>
         /// The value.
         /// </value>
         public ILiveValueInformation Value { get; set; }

         /// <summary>
         /// Gets or sets the age.
         /// </summary>
         /// <value>
         /// The age.
         /// </value>
         public Int32 Age
         {
            get { return age; }
            set
            {
               // Clamps to 0..MAX_AGE while keeping NEVERREAD_AGE as a marker; for example 1500
               // becomes 1000, 2000 stays 2000 and -3 becomes 0.
               int age = value;

               // ensure that value is between 0 and MAX_AGE or NEVERREAD_AGE
               if (age >= DataService.MAX_AGE)
               {
                  if (age != DataService.NEVERREAD_AGE)
                     age = DataService.MAX_AGE;
               }
               else if (age < 0)
               {
                  age = 0;
               }


               this.age = age;
            }
         }

         object readLock = new object();

         public Boolean SyncFromServer()
         {
            return readCount > 0;
         }

         /// <summary>
         /// A request resets the countdown to MAX_READ_COUNT, so a point asked for once is read in
         /// the next 20 cycles and then dropped from reads until asked again.
         /// </summary>
         public void SyncFromServer(Boolean value)
         {
            if (value)
            {
               lock (readLock)
               {
                  readCount = MAX_READ_COUNT;
               }
            }
         }
         public void Synced()
         {
            // read is done
            lock (readLock)
            {
               // Each completed read uses one cycle of the countdown and resets Age, even if the
               // read returned no value.
               if (readCount > 0)
                  readCount--;
            }
            // ack the read operation
            Age = 0;
         }
      }

      /// <summary>
      /// Reads a single variable value from the OPC server
      /// </summary>
      /// <param name="value">The value.</param>
      /// <returns></returns>
      protected abstract ILiveValueInformation ReadValue(VariableInfo value);

      #region Trace and error management

      /// <summary>
      /// Occurs when [on service error].
      /// </summary>
      public event ServiceEventHandler OnServiceError;

      /// <summary>
      /// Raises the On Service Error Event.
      /// </summary>
      /// <param name="message">The message.</param>
      /// <param name="exc">The exc.</param>
      protected void InternalOnServiceError(String message, Exception exc)
      {
         if (OnServiceError != null)
         {
            OnServiceError(this, message, exc);
         }
      }
      #endregion Trace and error management

      #region Constructor
      /// <summary>
      /// Initializes a new instance of the <see cref="DataService"/> class.
      /// </summary>
      /// <param name="config">The configuration.</param>
      /// <param name="dataPoints">The data points.</param>
      /// <exception cref="System.ArgumentNullException"></exception>
      public DataService(ILiveValueServerConfiguration config, List<IDataPointConfiguration> dataPoints)
         : base()
      {
         if (config == null)
            throw new ArgumentNullException("Config must not be null");

         if (dataPoints == null)
            throw new ArgumentNullException("dataPoints must not be null");

         Config = config;

         // Sleep between poll cycles is UpdateInterval times MAX_AGE; for example an
         // UpdateInterval of 5 gives 5000 ms.
         this.ThreadingInterval = config.UpdateInterval * MAX_AGE;

         m_values = new Dictionary<String, VariableInfo>();

         foreach (var dp in dataPoints)
         {
            // Every point starts at NEVERREAD_AGE with no read requested, so nothing is read until
            // TryGetValue asks for it; duplicate keys keep the first entry.
            this.TryAddVariableInfo(this.GetKey(dp), new VariableInfo() { DataPoint = dp, Age = DataService.NEVERREAD_AGE });
         }
      }

      #endregion Constructor

      /// <summary>
      /// Gets the key.
      /// </summary>
      /// <param name="config">The configuration.</param>
      /// <returns></returns>
      /// <exception cref="System.ArgumentNullException"></exception>
      protected virtual String GetKey(IDataPointConfiguration config)
      {
         if (config == null)
            throw new ArgumentNullException("IDataPointConfiguration must not be null");

         return config.UID.ToString();
      }

      #region Connection

      /// <summary>
      /// Opens the connection to the OPC server.
      /// </summary>
      /// <returns></returns>
      public abstract Boolean OpenConnection();

      /// <summary>
      /// Closes the connection to the OPC server.
      /// </summary>
      /// <returns></returns>
      public abstract Boolean CloseConnection();

      #endregion Connection

      #region Properties

      /// <summary>
      /// Gets or sets the configuration.
      /// </summary>
      /// <value>
      /// The configuration.
      /// </value>
      protected ILiveValueServerConfiguration Config { get; set; }

      #endregion Properties

      #region Startup and Shutdown

      /// <summary>
      /// Startups this instance.
      /// </summary>
      public virtual void Startup()
      {
         this.Active = true;
         this.InternalReadAllValues();
      }

      /// <summary>
      /// Shutdowns this instance.
      /// Gets called from the control thread
      /// </summary>
      public abstract void Shutdown();

      #endregion Startup and Shutdown

      #region Thread method

      /// <summary>
      /// Reads this instance.
      /// </summary>
      /// <returns></returns>
      public void ReadValues()
      {
         while (this.Active)
         {
            InternalReadAllValues();

            System.Threading.Thread.Sleep(this.ThreadingInterval);
         }
      }

      /// <summary>
      /// Internals the read all values.
      /// Gets called from the OPC Thread
      /// </summary>
      protected void InternalReadAllValues()
      {
         try
         {
            try
            {
               if (this.OpenConnection())
               {
                  // The dictionary is walked without valueLock; entries are only added in the
                  // constructor.
                  foreach (var thisVar in this.m_values.Values)
                  {
                     // check if variable is to sync with server
                     if (thisVar.SyncFromServer())
                     {
                        ILiveValueInformation info = this.ReadValue(thisVar);

                        // A null read keeps the previous value, so a failed read leaves the last
                        // good value in place.
                        if (info != null)
                        {
                           thisVar.Value = info;
                        }
                        thisVar.Synced();
                     }
                     else
                     {
                        // increase age counter; a point never read keeps its marker
                        if (thisVar.Age != NEVERREAD_AGE)
                           thisVar.Age++;
                     }
                  }
               }
            }
            finally
            {
               // The connection is closed after every cycle, also when opening it failed or a
               // read threw.
               this.CloseConnection();
            }
         }
         catch (Exception exc)
         {
            // Any exception ends the cycle and is reported; the loop continues with the next
            // cycle.
            this.InternalOnServiceError("Global Read Error: " + exc.ToString() + Environment.NewLine, exc);
         }

      }


      #endregion Thread method

      /// <summary>
      /// Tries the get value.
      /// </summary>
      /// <param name="dataPoint">The data point.</param>
      /// <param name="value">The value.</param>
      /// <returns></returns>
      public virtual Boolean TryGetValue(IDataPointConfiguration dataPoint, out ILiveValueInformation value)
      {
         value = null;

         String key = this.GetKey(dataPoint);

         VariableInfo thisVar;
         
         if (this.TryGetVariable(key, out thisVar))
         {
            thisVar.SyncFromServer(true);
            value = thisVar.Value;
         }
         return value != null;
      }


      #region Helper methods and independant objects

      /// <summary>
      /// Gets the values.
      /// </summary>
      /// <value>
      /// The values.
      /// </value>
      Dictionary<String, VariableInfo> m_values;

      /// <summary>
      /// Tries the add variable information.
      /// </summary>
      /// <param name="key">The key.</param>
      /// <param name="variable">The variable.</param>
      /// <returns></returns>
      protected Boolean TryAddVariableInfo(String key, VariableInfo variable)
      {
         Boolean result = false;

         lock (valueLock)
         {
            if (!m_values.ContainsKey(key))
            {
               m_values.Add(key, variable);
               result = true;
            }
         }

         return result;

      }

      /// <summary>
      /// Tries the get variable.
      /// </summary>
      /// <param name="key">The key.</param>
      /// <param name="variable">The variable.</param>
      /// <returns></returns>
      protected Boolean TryGetVariable(String key, out VariableInfo variable)
      {
         lock (valueLock)
         {
            return m_values.TryGetValue(key, out variable);
         }
      }

      /// <summary>
      /// Gets all variable infos.
      /// </summary>
      /// <returns></returns>
      protected List<VariableInfo> GetAllVariableInfos()
      {
         List<VariableInfo> result = new List<VariableInfo>();

         result.AddRange(m_values.Values);

         return result;
      }

      /// <summary>
      /// Gets a value indicating whether this <see cref="DataService"/> is active.
      /// </summary>
      /// <value>
      ///   <c>true</c> if active; otherwise, <c>false</c>.
      /// </value>
      public Boolean Active { get; protected set; }

      /// <summary>
      /// Numbers the of data points.
      /// </summary>
      /// <returns></returns>
      public Int32 NumberOfDataPoints()
      {
         lock (valueLock)
         {
            if (m_values != null)
               return m_values.Count;
         }

         return 0;

      }

      object valueLock = new object();

      /// <summary>
      /// Ages are counted in poll cycles; MAX_AGE is the cap for points that have been read at
      /// least once, NEVERREAD_AGE marks points never read.
      /// </summary>
      protected const Int32 MAX_AGE = 1000;

      protected const Int32 NEVERREAD_AGE = 2000;

      protected const int PERFECT_AGE = 0;

      protected int ThreadingInterval { get; set; }

      #endregion Helper methods and independant objects
   }

   public class LiveValueServerStatusInformation : ILiveValueServerStatus
   {
      public Boolean Running { get; set; }
      public Int32 Connections { get; set; }
      public Int32 DataPoints { get; set; }
      public Int32 ActiveDataPoints { get; set; }
      public String[] Errors { get; set; }
   }

   public class LiveValue : ILiveValueInformation
   {
      public object Value { get; set; }
      public QualityTypes Quality { get; set; }
      public String QualityDescription { get; set; }
      public DateTime? ReadTimeStamp { get; set; }
      public Int32? Age { get; set; }
   }

   public class LiveValue264 : LiveValue, ILiveValueInformationV264
   {
      public virtual Boolean TryAddAttribute(LiveValueAttribute attribute)
      {
         // Attributes with null or empty keys are rejected, and an existing key is never replaced;
         // the first added attribute wins.
         if (attribute != null && !String.IsNullOrEmpty(attribute.Key))
         {
            lock (attributeLock)
            {
               if (m_attributes == null)
                  m_attributes = new Dictionary<string, LiveValueAttribute>();

               if (!m_attributes.ContainsKey(attribute.Key))
               {
                  m_attributes.Add(attribute.Key, attribute);
                  return true;
               }
            }
         }

         return false;
      }
      object attributeLock = new object();

      public virtual Boolean TryRemoveAttribute(String key)
      {
         if (!String.IsNullOrEmpty(key))
         {
            lock (attributeLock)
            {
               if (m_attributes == null)
                  m_attributes = new Dictionary<string, LiveValueAttribute>();

               if (m_attributes.ContainsKey(key))
               {
                  m_attributes.Remove(key);
                  return true;
               }
            }
         }

         return false;
      }

      private Dictionary<String, LiveValueAttribute> m_attributes;

      public virtual LiveValueAttribute[] Attributes
      {
         // Null until the first attribute is added or a removal is tried; afterwards a copy of the
         // values.
         get { return m_attributes == null ? null : m_attributes.Values.ToArray(); }
      }
   }
}

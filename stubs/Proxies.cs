// Stand-in for the host platform's import proxies and interface administration: it is not
// rebuilt here. A proxy is a content object with the import columns of its class; running the
// interface marks the valid saved proxies as imported.
using System;
using System.Linq;
using UBIK.Content;
using UBIK.Interface;

namespace UBIK.Kernel
{
   public enum ProxyImportStatus
   {
      Valid,
      Imported
   }

   public class MetaProxy : MetaClass
   {
      public MetaProxy(UBIKEnvironment environment, Guid uid, params string[] columns)
         : base(environment, uid)
      {
         this.Columns = columns;
      }

      public string[] Columns { get; private set; }

      public override ContentClass CreateNewInstance()
      {
         return new Proxy(this);
      }
   }

   public class Proxy : ContentClass
   {
      private ProxyImportStatus importStatus;

      public Proxy(MetaProxy metaProxy) : base(metaProxy)
      {
      }

      public ProxyImportStatus ImportStatus
      {
         get { return this.importStatus; }
         set
         {
            this.importStatus = value;
            this.Changed();
         }
      }

      /// <summary>
      /// Sets the value of an import column; false for a column its class does not list.
      /// </summary>
      public bool TrySetImportValue(string name, object value)
      {
         if (!((MetaProxy) this.MetaClass).Columns.Contains(name))
            return false;

         this[name] = value;
         return true;
      }
   }

   public class ExternalPrimaryKey<T>
   {
      public ExternalPrimaryKey(string name, T value)
      {
         this.Name = name;
         this.Value = value;
      }

      public string Name { get; private set; }

      public T Value { get; private set; }
   }

   public class ProxyManager
   {
      /// <summary>
      /// The saved proxy of the class whose import values match every key; the stand-in ignores
      /// the flag.
      /// </summary>
      public bool TryLoadProxyExt(MetaProxy metaProxy, ExternalPrimaryKey<string>[] keys, bool flag, out Proxy proxy)
      {
         proxy = metaProxy.Instances().OfType<Proxy>()
            .FirstOrDefault(p => keys.All(k => Equals(p[k.Name], k.Value)));
         return proxy != null;
      }
   }

   public class InterfaceExecutionFinishedEventArgs : EventArgs
   {
   }

   public delegate void InterfaceFinishedEventHandler(InterfaceAdministration sender, InterfaceExecutionFinishedEventArgs args);

   public class InterfaceAdministration : MetaClass
   {
      private readonly MetaProxy metaProxy;

      public InterfaceAdministration(UBIKEnvironment environment, Guid uid, MetaProxy metaProxy)
         : base(environment, uid)
      {
         this.metaProxy = metaProxy;
      }

      public event InterfaceFinishedEventHandler InterfaceFinished;

      /// <summary>
      /// Imports every saved valid proxy of its class, then raises InterfaceFinished.
      /// </summary>
      public void Execute(IInterfaceExecutionParameter parameter)
      {
         foreach (Proxy proxy in this.metaProxy.Instances().OfType<Proxy>())
         {
            if (proxy.ImportStatus == ProxyImportStatus.Valid)
            {
               proxy.ImportStatus = ProxyImportStatus.Imported;
               proxy.Save();
            }
         }

         this.InterfaceFinished?.Invoke(this, new InterfaceExecutionFinishedEventArgs());
      }
   }
}

namespace UBIK.Interface
{
   public enum InterfaceUpdateModes
   {
      Update
   }

   public interface IInterfaceExecutionParameter
   {
      InterfaceUpdateModes UpdateMode { get; set; }
   }
}

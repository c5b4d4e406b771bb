// Stand-in for the host platform's kernel and content store: it is not rebuilt here. Everything
// lives in memory; a saved object is one that its meta class lists among its instances.
using System;
using System.Collections.Generic;
using UBIK.Content;
using UBIK.Injection;

namespace UBIK.Kernel
{
   public class UBIKEnvironment
   {
      private readonly InjectionManager injectionManager;

      private readonly DataFactory dataFactory = new DataFactory();

      private readonly ProxyManager proxyManager = new ProxyManager();

      public UBIKEnvironment(InjectionManager injectionManager)
      {
         this.injectionManager = injectionManager;
      }

      public InjectionManager GetInjectionManager()
      {
         return this.injectionManager;
      }

      public DataFactory UBIKDataFactory()
      {
         return this.dataFactory;
      }

      public ProxyManager GetProxyManager()
      {
         return this.proxyManager;
      }
   }

   public class DataFactory
   {
      private readonly Dictionary<Guid, MetaClass> metaClasses = new Dictionary<Guid, MetaClass>();

      internal void Add(MetaClass metaClass)
      {
         lock (this.metaClasses)
            this.metaClasses[metaClass.UID] = metaClass;
      }

      /// <summary>
      /// The meta class with the UID, null for none.
      /// </summary>
      public MetaClass MetaClass(Guid uid)
      {
         lock (this.metaClasses)
         {
            MetaClass result;
            return this.metaClasses.TryGetValue(uid, out result) ? result : null;
         }
      }
   }

   public class BaseClass
   {
      public BaseClass(Guid uid)
      {
         this.UID = uid;
      }

      public Guid UID { get; private set; }
   }

   public class MetaClass : BaseClass
   {
      private readonly List<ContentClass> instances = new List<ContentClass>();

      public MetaClass(UBIKEnvironment environment, Guid uid) : base(uid)
      {
         environment.UBIKDataFactory().Add(this);
      }

      /// <summary>
      /// A new unsaved instance of this class.
      /// </summary>
      public virtual ContentClass CreateNewInstance()
      {
         return new ContentClass(this);
      }

      /// <summary>
      /// The saved instances, in the order they were first saved.
      /// </summary>
      public IEnumerable<BaseClass> Instances()
      {
         lock (this.instances)
            return this.instances.ToArray();
      }

      internal void Store(ContentClass instance)
      {
         lock (this.instances)
         {
            if (!this.instances.Contains(instance))
               this.instances.Add(instance);
         }
      }
   }
}

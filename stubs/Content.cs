// Stand-in for the host platform's content objects: it is not rebuilt here. An object keeps its
// values by name in memory and counts as saved once Save has run after its last change.
using System;
using System.Collections.Generic;
using System.Linq;
using UBIK.Kernel;

namespace UBIK.Content
{
   public class ContentClass : BaseClass
   {
      private readonly Dictionary<string, object> values = new Dictionary<string, object>();

      private bool saved;

      public ContentClass(MetaClass metaClass) : base(Guid.NewGuid())
      {
         this.MetaClass = metaClass;
      }

      public MetaClass MetaClass { get; private set; }

      /// <summary>
      /// The value of the name, null when it holds none.
      /// </summary>
      public object this[string name]
      {
         get
         {
            lock (this.values)
            {
               object value;
               return this.values.TryGetValue(name, out value) ? value : null;
            }
         }
         set
         {
            lock (this.values)
               this.values[name] = value;
            this.Changed();
         }
      }

      public bool IsSaved()
      {
         return this.saved;
      }

      protected void Changed()
      {
         this.saved = false;
      }

      public bool Save()
      {
         this.MetaClass.Store(this);
         this.saved = true;
         return true;
      }

      /// <summary>
      /// The saved instances of the class that hold this object among their values.
      /// </summary>
      public IEnumerable<BaseClass> ReferencedByObjects(MetaClass metaClass)
      {
         return metaClass.Instances().OfType<ContentClass>().Where(c => c.HoldsValue(this));
      }

      private bool HoldsValue(object value)
      {
         lock (this.values)
            return this.values.ContainsValue(value);
      }
   }
}

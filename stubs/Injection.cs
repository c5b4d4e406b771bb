// Stand-in for the host platform's plug-in injection: it is not rebuilt here. It only lists the
// plug-in types of the assemblies it is built with.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UBIK.Injection
{
   public class InjectionManager
   {
      private readonly Assembly[] assemblies;

      public InjectionManager(params Assembly[] assemblies)
      {
         this.assemblies = assemblies;
      }

      /// <summary>
      /// The public non-abstract classes of the plug-in assemblies that derive from T.
      /// </summary>
      public IEnumerable<Type> PluginTypes<T>()
      {
         return this.assemblies.SelectMany(a => a.GetExportedTypes())
            .Where(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t));
      }
   }
}

/*
 * Builds one import processor per plugin type, passing the environment, and keeps them in a static
 * list. GetImportProcessor compares the given string with Type.ToString() of each processor's
 * SupportedImportObjectType, which is the namespace-qualified type name; the first match wins, or
 * null if none matches.
 */
using System;
using System.Collections.Generic;
using UBIK;
using UBIK.Injection;
using UBIK.Kernel;

namespace UBIK.Interface.Data.ImportService
{
	using UBIK.Interface.Data.Kernel;

	public class ImportManager
	{
		public static List<ImportProcessorBase> Processors { get; } = new List<ImportProcessorBase>();

		public static void Initialize(UBIKEnvironment environment)
		{
			foreach (Type type in environment.GetInjectionManager().PluginTypes<ImportProcessorBase>())
			{
				ImportProcessorBase processor = Activator.CreateInstance(type, environment) as ImportProcessorBase;

				if (processor != null)
					Processors.Add(processor);
			}
		}

		public static ImportProcessorBase GetImportProcessor(string supportedType)
		{
			return Processors.Find(x => x.SupportedImportObjectType.ToString() == supportedType);
		}
	}
}

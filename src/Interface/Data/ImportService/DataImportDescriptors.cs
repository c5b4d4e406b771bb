/*
 * Holds the data contracts of the import service and a registry of header-based authentication
 * validators. AuthenticationManager.Initialize builds one validator per plugin type found by the
 * injection manager, passing the environment to its constructor, and keeps them in a static list.
 * GetValidator then picks one by a type string. DataImportParameters carries key/value pairs for a
 * request, and InterfaceStatus reports the outcome of one import as an ImportStatus plus the
 * affected object's id.
 */
namespace UBIK.Interface.Data.ImportService
{
	using System;
	using System.Runtime.Serialization;
	using System.Linq;
	using System.Collections.Generic;
	using UBIK.Injection;
	using UBIK.Kernel;

	namespace Authentication
	{
		public class AuthenticationManager
		{
			public static List<AuthenticationValidator> Validators { get; } = new List<AuthenticationValidator>();

			/// <summary>
			/// The list is never cleared, so a second call appends a further instance for each
			/// plugin type.
			/// </summary>
			public static void Initialize(UBIKEnvironment environment)
			{
				foreach (Type validatorType in environment.GetInjectionManager().PluginTypes<AuthenticationValidator>())
				{
					// A type without a constructor taking the environment makes CreateInstance
					// throw; a result that is not a validator becomes null and is skipped.
					AuthenticationValidator validator = Activator.CreateInstance(validatorType, environment) as AuthenticationValidator;

					if (validator != null)
						Validators.Add(validator);
				}
			}

			public static AuthenticationValidator GetValidator(string supportedType)
			{
				// Registration order decides when several validators list the same type; null when
				// none does.
				return Validators.FirstOrDefault(v => v.SupportedTypes.Contains(supportedType));
			}
		}

		public abstract class AuthenticationValidator
		{
			protected UBIKEnvironment Environment
			{
				get; private set;
			}

			public AuthenticationValidator(UBIKEnvironment environment)
			{
				Environment = environment;
			}

			public abstract String[] SupportedTypes { get; }

			public abstract bool Validate(System.Net.WebHeaderCollection inHeaders, System.Net.WebHeaderCollection outHeaders);
		}
	}

	[Serializable]
	[DataContract]
	public class DataImportParameters
	{
		[DataMember]
		public List<DataImportParameter> ImportParameters { get; set; } = new List<DataImportParameter>();

		[IgnoreDataMember]
		public object this[string key]
		{
			// Returns the value of the first entry whose key matches, or null when none matches;
			// later duplicates are ignored.
			get { return ImportParameters.FirstOrDefault(x => x.Key == key)?.Value; }
		}
	}

	[Serializable]
	[DataContract]
	public class DataImportParameter
	{
		[DataMember]
		public string Key { get; set; }

		[DataMember]
		public object Value { get; set; }
	}

	[DataContract]
	public class InterfaceStatus
	{
		/// <summary>
		/// ubikObj defaults to Guid.Empty, as in error results that name no object.
		/// </summary>
		public InterfaceStatus(ImportStatus status, Guid ubikObj = default(Guid))
		{
			Status = status;
			UbikObjectId = ubikObj;
		}

		[DataMember]
		public ImportStatus Status { get; private set; }

		[DataMember]
		public Guid UbikObjectId { get; private set; }
	}

	[DataContract]
	public enum ImportStatus : byte
	{
		[EnumMember]
		Created,
		[EnumMember]
		Updated,
		[EnumMember]
		Error
	}
}

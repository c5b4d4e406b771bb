/*
 * Execution parameters passed to InterfaceAdministration.Execute: an update mode and an attribute
 * dictionary that stays null unless set.
 */
namespace UBIK.Interface.Data.ImportService
{
	using System.Collections.Generic;

	public class InterfaceParameter : IInterfaceExecutionParameter
	{
		public InterfaceUpdateModes UpdateMode { get; set; }

		public Dictionary<string, object> Attributes { get; set; }

		public InterfaceParameter()
		{
		}
	}
}

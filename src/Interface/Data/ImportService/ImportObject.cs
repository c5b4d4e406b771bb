/*
 * Abstract base of imported records; its constructor accepts the parameters but ignores them.
 */
namespace UBIK.Interface.Data.ImportService
{
	public abstract class ImportObject
	{
		public ImportObject(DataImportParameters data)
		{
		}
	}
}

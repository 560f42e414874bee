/*
 * Database-wide switches for which object kinds to create, reached through
 * ProcessingFilter.DatabaseLevelFilter; each defaults to false.
 */
namespace TblCopy.Filter
{
	public class TypeFilter
	{
		public bool CreateFullTextCatalog { get; set; }
		public bool CreateFullTextStopList { get; set; }
		public bool CreateSchema { get; set; }
		public bool CreateUDTs { get; set; }
		public bool CreateUDF { get; set; }
		public bool CreateUser { get; set; }
		public bool CreateProcedure { get; set; }
		public bool CreateViews { get; set; }
	}
}

/*
 * Pairs a data reader with a record count, both set only inside this assembly.
 */
using System.Data;

namespace TblCopy.Providers
{
	public class TableDataSource
	{
		public IDataReader Reader{get; internal set;}

		public long RecordCount { get; internal set; }
	}
}

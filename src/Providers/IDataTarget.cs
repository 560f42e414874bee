using System;
using System.Data;

namespace TblCopy.Providers
{
	/// <summary>
	/// Writes rows into one table at a time.
	/// </summary>
	public interface IDataTarget
	{
		event EventHandler<TransferProgressEventArgs> TransferProgressEvent;

		int BatchCount { get; set; }

		bool ProvideActualRecordCount { get; set; }

		/// <summary>
		/// Returns the rows now in the target table when ProvideActualRecordCount is set, and
		/// recordCount otherwise.
		/// </summary>
		long PutData(string schemaName, string tableName, IDataReader reader, long recordCount, bool sourceIsVersion70OrLower, bool keepIdentity, bool keepNulls);

		void TruncateTable(string schemaName, string tableName);

		void DropNonClusteredIndexes(string schemaName, string tableName);
	}
}

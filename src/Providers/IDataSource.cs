namespace TblCopy.Providers
{
	/// <summary>
	/// Reads the rows of one table at a time.
	/// </summary>
	public interface IDataSource
	{
		/// <summary>
		/// Server major version times 10 (SQL Server 2019 gives 150), known once GetData has run.
		/// </summary>
		int Version { get; }

		int CommandTimeout { get; set; }

		bool ProvideActualRecordCount { get; set; }

		/// <summary>
		/// The reader owns its connection. RecordCount is counted on the server when
		/// ProvideActualRecordCount is set, and is totalRecords otherwise.
		/// </summary>
		TableDataSource GetData(string schemaName, string tableName, string select, string filterCriteria, string orderBy, long totalRecords);
	}
}

/*
 * Serves SQL Server as both ends of a table copy, opening a new connection for each step. GetData
 * may count the rows first, then returns a reader that closes its connection when it is closed.
 * PutData bulk-loads a reader under a table lock, forwards progress as TransferProgressEvent, and
 * may recount the target afterwards. Counts, truncation and index drops all go through
 * ExecuteScalar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace TblCopy.Providers
{
	/// <summary>
	/// SQL Server as a source (SqlDataReader) and as a target (SqlBulkCopy).
	/// </summary>
	public class SqlServerProvider : IDataSource, IDataTarget
	{
		private readonly string connectionString;

		public SqlServerProvider(string connectionString)
		{
			this.connectionString = connectionString;
		}

		public event EventHandler<TransferProgressEventArgs> TransferProgressEvent;

		public int Version { get; private set; }

		public int CommandTimeout { get; set; }

		public int BatchCount { get; set; }

		public bool ProvideActualRecordCount { get; set; }

		public TableDataSource GetData(string schemaName, string tableName, string select, string filterCriteria, string orderBy, long totalRecords)
		{
			// NOLOCK reads without taking shared locks. The count and the read are separate
			// statements on separate connections, so rows changed between them can leave
			// RecordCount different from the rows actually read.
			string from = " FROM " + StringHelper.GetFullFormattedName(schemaName, tableName) + " WITH (NOLOCK)"
				+ (string.IsNullOrEmpty(filterCriteria) ? "" : " WHERE " + filterCriteria);
			if (ProvideActualRecordCount)
			{
				totalRecords = Convert.ToInt64(ExecuteScalar("SELECT COUNT_BIG(*)" + from), CultureInfo.InvariantCulture);
			}

			var conn = new SqlConnection(connectionString);
			conn.Open();
			// Only the part before the first dot counts: "15.00.2000" gives 150. Version is set
			// only when the read's connection opens, after any count.
			Version = int.Parse(conn.ServerVersion.Split('.')[0], CultureInfo.InvariantCulture) * 10;
			var command = conn.CreateCommand();
			command.CommandTimeout = CommandTimeout;
			command.CommandText = "SELECT " + (string.IsNullOrEmpty(select) ? "*" : select) + from
				+ (string.IsNullOrEmpty(orderBy) ? "" : " ORDER BY " + orderBy);
			return new TableDataSource
			{
				Reader = command.ExecuteReader(CommandBehavior.CloseConnection),
				RecordCount = totalRecords
			};
		}

		public long PutData(string schemaName, string tableName, IDataReader reader, long recordCount, bool sourceIsVersion70OrLower, bool keepIdentity, bool keepNulls)
		{
			string fullName = StringHelper.GetFullFormattedName(schemaName, tableName);
			// TableLock keeps a WITH list on the bulk command, which the ORDER hint is added to.
			var options = SqlBulkCopyOptions.TableLock
				| (keepIdentity ? SqlBulkCopyOptions.KeepIdentity : SqlBulkCopyOptions.Default)
				| (keepNulls ? SqlBulkCopyOptions.KeepNulls : SqlBulkCopyOptions.Default);
			using (var bulkCopy = new SqlBulkCopy(connectionString, options))
			{
				bulkCopy.DestinationTableName = fullName;
				// A BulkCopyTimeout of zero means no time limit. A BatchSize of zero sends all
				// rows as one batch, and progress is then raised every 1000 rows; a BatchCount of
				// 5000 raises it at 5000, 10000 and so on.
				bulkCopy.BulkCopyTimeout = 0;
				bulkCopy.BatchSize = BatchCount;
				bulkCopy.NotifyAfter = BatchCount > 0 ? BatchCount : 1000;
				// RowsCopied counts from the start of WriteToServer, so RecordsTransferred is a
				// running total, not the size of the last batch.
				bulkCopy.SqlRowsCopied += (sender, e) =>
					TransferProgressEvent?.Invoke(this, new TransferProgressEventArgs { RecordsTransferred = e.RowsCopied });
				// Columns are matched by name, so a Select list may name fewer columns than the table.
				for (int i = 0; i < reader.FieldCount; i++)
				{
					bulkCopy.ColumnMappings.Add(reader.GetName(i), reader.GetName(i));
				}
				bulkCopy.WriteToServer(reader);
			}

			if (ProvideActualRecordCount)
			{
				// Counts the whole target table, so any rows it held before the load are included.
				return Convert.ToInt64(ExecuteScalar("SELECT COUNT_BIG(*) FROM " + fullName), CultureInfo.InvariantCulture);
			}
			return recordCount;
		}

		public void TruncateTable(string schemaName, string tableName)
		{
			ExecuteScalar("TRUNCATE TABLE " + StringHelper.GetFullFormattedName(schemaName, tableName));
		}

		/// <summary>
		/// Drops the plain non-clustered indexes, leaving primary keys and unique constraints, so
		/// the load does not maintain them; they are recreated after the copy.
		/// </summary>
		public void DropNonClusteredIndexes(string schemaName, string tableName)
		{
			string fullName = StringHelper.GetFullFormattedName(schemaName, tableName);
			var indexes = new List<string>();
			using (var conn = new SqlConnection(connectionString))
			{
				conn.Open();
				using (var command = conn.CreateCommand())
				{
					// Type 2 selects non-clustered indexes. All names are read and the connection
					// is closed before any DROP runs, and each DROP then runs through
					// ExecuteScalar on its own connection.
					command.CommandText = "SELECT name FROM sys.indexes WHERE object_id = OBJECT_ID(@table) AND type = 2 AND is_primary_key = 0 AND is_unique_constraint = 0";
					command.Parameters.AddWithValue("@table", fullName);
					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							indexes.Add(reader.GetString(0));
						}
					}
				}
			}

			foreach (var index in indexes)
			{
				ExecuteScalar("DROP INDEX " + StringHelper.GetFullFormattedName(index) + " ON " + fullName);
			}
		}

		private object ExecuteScalar(string sql)
		{
			using (var conn = new SqlConnection(connectionString))
			{
				conn.Open();
				using (var command = conn.CreateCommand())
				{
					// Zero here means no time limit; the same CommandTimeout serves the counts,
					// the truncation and the index drops.
					command.CommandTimeout = CommandTimeout;
					command.CommandText = sql;
					return command.ExecuteScalar();
				}
			}
		}
	}
}

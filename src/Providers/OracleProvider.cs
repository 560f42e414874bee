/*
 * Runs one Oracle read per call on its own connection: an optional count, then a query whose
 * reader closes that connection when it is closed. SQL Server style brackets in the table name and
 * in the select and order lists become Oracle double quotes.
 */
using System;
using System.Data;
using System.Globalization;
using Oracle.ManagedDataAccess.Client;

namespace TblCopy.Providers
{
	/// <summary>
	/// Oracle as a source. The metadata reports every table under "dbo", so tables are read from
	/// the owner in Schema instead, and the bracketed names the copier builds are turned into
	/// Oracle's quoted names.
	/// </summary>
	public class OracleProvider : IDataSource
	{
		private readonly string connectionString;

		public OracleProvider(string connectionString)
		{
			this.connectionString = connectionString;
		}

		public string Schema { get; set; }

		public int Version { get; private set; }

		public int CommandTimeout { get; set; }

		public bool ProvideActualRecordCount { get; set; }

		public TableDataSource GetData(string schemaName, string tableName, string select, string filterCriteria, string orderBy, long totalRecords)
		{
			// The owner comes from Schema, not from schemaName, and filterCriteria is appended
			// without going through Quote.
			string from = " FROM " + Quote(StringHelper.GetFullFormattedName(Schema, tableName))
				+ (string.IsNullOrEmpty(filterCriteria) ? "" : " WHERE " + filterCriteria);

			var conn = new OracleConnection(connectionString);
			conn.Open();
			Version = int.Parse(conn.ServerVersion.Split('.')[0], CultureInfo.InvariantCulture) * 10;
			if (ProvideActualRecordCount)
			{
				using (var count = conn.CreateCommand())
				{
					count.CommandTimeout = CommandTimeout;
					count.CommandText = "SELECT COUNT(*)" + from;
					// Runs on the read's own connection with the same filter, and replaces the
					// totalRecords passed in.
					totalRecords = Convert.ToInt64(count.ExecuteScalar(), CultureInfo.InvariantCulture);
				}
			}

			var command = conn.CreateCommand();
			command.CommandTimeout = CommandTimeout;
			command.CommandText = "SELECT " + (string.IsNullOrEmpty(select) ? "*" : Quote(select)) + from
				+ (string.IsNullOrEmpty(orderBy) ? "" : " ORDER BY " + Quote(orderBy));
			return new TableDataSource
			{
				Reader = command.ExecuteReader(CommandBehavior.CloseConnection),
				RecordCount = totalRecords
			};
		}

		private static string Quote(string sqlServerText)
		{
			// Every bracket becomes a double quote, so [HR].[EMP] turns into "HR"."EMP".
			return sqlServerText.Replace("[", "\"").Replace("]", "\"");
		}
	}
}

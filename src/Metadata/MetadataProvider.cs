/*
 * Reads table, column, constraint, index and foreign key metadata from a database and keeps each
 * kind in its own cache, keyed by connection string. LoadTableMetadata chooses a SQL Server or
 * Oracle reader from the parsed provider. The constraint, index and foreign key loaders always
 * query SQL Server system tables. Each loader tries its cache first, then streams a query ordered
 * by an owner id or name and folds consecutive rows into one group per owner. It then stores the
 * finished dictionary, or cancels the pending load and rethrows on failure. LoadForeignKeyMetadata
 * calls LoadTableMetadata first to turn table ids into bracketed names, and RunInParallel lets
 * callers start several loads on separate threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace TblCopy.Metadata
{
	/// <summary>
	/// Every member is static, so the four caches and CommandTimeout are shared by all callers in
	/// the process.
	/// </summary>
	public class MetadataProvider
	{
		/// <summary>
		/// Applied to every command this class creates. It stays 0 until set, and in ADO.NET a
		/// command timeout of 0 means waiting without limit.
		/// </summary>
		public static int CommandTimeout { get; set; }

		#region ReLoadTableMetadata

		/// <summary>
		/// Forces a fresh read of tables and columns only; the constraint, index and foreign key
		/// caches keep their entries for the same connection string.
		/// </summary>
		public static Dictionary<string, TableMetadata> ReLoadTableMetadata(string connectionString)
		{
			// Dropping the entry first makes the following LoadTableMetadata call miss the cache
			// and query the server.
			internalTableCache.Remove(connectionString);
			return LoadTableMetadata(connectionString);
		}
		#endregion

		/// <summary>
		/// Table metadata per connection string; the inner dictionary is keyed by the unbracketed
		/// "schema.name". It is filled by LoadTableMetadata and cleared by ReLoadTableMetadata.
		/// </summary>
		private static readonly ConnectionCacheStorage<Dictionary<string, TableMetadata>>  internalTableCache
				= new ConnectionCacheStorage<Dictionary<string, TableMetadata>>();

		/// <summary>
		/// The constraint, index and foreign key caches hold dictionaries keyed by an integer
		/// object id. Constraints and indexes are grouped by their table's id, foreign keys by the
		/// id of the referenced table.
		/// </summary>
		private static readonly ConnectionCacheStorage<Dictionary<int, List<ConstraintMetadata>>> internalConstraintsCache
				= new ConnectionCacheStorage<Dictionary<int, List<ConstraintMetadata>>>();

		private static readonly ConnectionCacheStorage<Dictionary<int, List<IndexMetadata>>> internalIndexCache
				= new ConnectionCacheStorage<Dictionary<int, List<IndexMetadata>>>();

		private static readonly ConnectionCacheStorage<Dictionary<int, List<ForeignKeyMetadata>>> internalForeignKeyCache
				= new ConnectionCacheStorage<Dictionary<int, List<ForeignKeyMetadata>>>();

		#region LoadTableMetadata

		/// <summary>
		/// Returns the cached tables for this connection string or loads them. The string is first
		/// parsed by ConnStringParser, and only the provider-specific connection string it yields
		/// reaches the driver.
		/// </summary>
		public static Dictionary<string, TableMetadata> LoadTableMetadata(string connectionString)
		{
			// On a hit the method returns at once without opening a connection.
			if (internalTableCache.TryGetValue(connectionString, "Tables and Columns", out var result))
			{
				return result;
			}

			try
			{
				// Parsing happens inside the try, so a malformed connection string also cancels
				// the pending load before the exception propagates.
				var connInfo = ConnStringParser.GetConnectionInfo(connectionString);

				// Prefix for every log line of this load, padded to at least 40 characters; a
				// longer prefix is kept whole, since PadRight never truncates.
				string id = ("-- [" + connInfo.DataSource + "].[" + connInfo.InitialCatalog + "] ").PadRight(40);
				Logger.WriteLine(id + "Connecting...");

				// Only the exact string "SqlServer" picks the SQL Server reader; any other
				// provider value goes to the Oracle reader.
				if (connInfo.Provider == "SqlServer")
				{
					result = GetMetadataFromSqlServer(connInfo.ProviderConnectionString, id);
				}
				else
				{
					// InitialCatalog is passed as the owner filter of the Oracle query, so it
					// selects which schema's tables are read.
					result = GetMetadataFromOracle(connInfo.ProviderConnectionString, id, connInfo.InitialCatalog);
				}
			}
			catch
			{
				// Lets the threads waiting for this load, and the next caller, load again.
				internalTableCache.CancelLoading(connectionString);
				throw;
			}

			// Reached only when the load succeeded. The result, which is empty when the query
			// returned no rows, is stored for later calls.
			internalTableCache.AddValue(connectionString, result);
			return result;
		}


		/// <summary>
		/// Streams one row per column, ordered by schema, table and column position, and builds one
		/// TableMetadata per table by cutting the stream wherever schema.name changes. The reader
		/// indexes used below follow the SELECT column order in GetSchemaSelectQuery, so the two
		/// must change together.
		/// </summary>
		private static Dictionary<string, TableMetadata> GetMetadataFromSqlServer(string connectionString, string id)
		{
			var result = new Dictionary<string, TableMetadata>();

			using (var conn = new SqlConnection(connectionString))
			{
				conn.Open();
				using (var command = conn.CreateCommand())
				{
					command.CommandType = CommandType.Text;
					command.CommandTimeout = CommandTimeout;
					// The query text depends on the server's major version, read from the open
					// connection, so Open must run before this call.
					command.CommandText = GetSchemaSelectQuery(conn);
					//READ ALL COLUMNS
					int cnt = 0;
					Logger.WriteLine(id + "Querying server for tables");
					// prevFullTableName stays null until the first row. tableMetadata collects the
					// current table's columns and is added to result when the next table starts,
					// or after the loop.
					string prevFullTableName = null;
					var tableMetadata = new TableMetadata();
					int columnOrder = 0;
					using (var reader = command.ExecuteReader())
					{
						Logger.WriteLine(id + "Downloading table metadata...");
						while (reader.Read())
						{
							cnt++;
							// columnOrder counts rows within the current table, so Order is the
							// position among the returned rows, not the server ordinal in column
							// 4.
							columnOrder++;

							var tableSchema = reader.GetString(1);
							var tableName = reader.GetString(2);
							// Nulls are read differently per field: a null replication, computed
							// or persisted flag reads as false, a null UsesAnsiTrim reads as true,
							// null text columns become empty strings, and null numeric columns
							// stay null.
							var columnMd = new ColumnMetadata
							{
								Name = reader.GetString(3),
								Order = columnOrder,
								IsNullable = reader.GetString(5) == "YES",
								DataType = reader.GetString(6).ToLowerInvariant().Trim(),
								MaxLength = reader.IsDBNull(7) ? (int?) null : reader.GetInt32(7),
								NumericPrecision = reader.IsDBNull(8) ? (int?) null : reader.GetByte(8),
								NumericPrecisionRadix = reader.IsDBNull(9) ? (int?) null : reader.GetInt16(9),
								NumericScale = reader.IsDBNull(10) ? (int?) null : reader.GetInt32(10),
								DateTimePrecision = reader.IsDBNull(11) ? (int?) null : reader.GetInt16(11),
								CollationName = reader.IsDBNull(12) ? string.Empty : reader.GetString(12).Trim(),
								IsReplicated = !reader.IsDBNull(13) && Convert.ToInt32(reader[13], CultureInfo.InvariantCulture) != 0,
								IdentitySeed = reader.IsDBNull(15) ? (decimal?) null : reader.GetDecimal(15),
								IdentityIncrement = reader.IsDBNull(16) ? (decimal?) null : reader.GetDecimal(16),
								DefaultValue = reader.IsDBNull(17) ? string.Empty : reader.GetString(17),

								UsesAnsiTrim = reader.IsDBNull(22) || Convert.ToInt32(reader[22], CultureInfo.InvariantCulture) != 0,

								IsComputed = !reader.IsDBNull(23) && Convert.ToInt32(reader[23], CultureInfo.InvariantCulture) != 0,
								IsPersisted = !reader.IsDBNull(24) && Convert.ToInt32(reader[24], CultureInfo.InvariantCulture) != 0,
								ComputedDefinition = reader.IsDBNull(25) ? string.Empty : reader.GetString(25).Trim(),
							};

							// Tables are told apart by the unbracketed "schema.name", which is
							// also the key in result. Because result.Add throws on a repeated key,
							// the query's ordering must keep each table's rows together.
							var fullTableName = tableSchema + "." + tableName;
							// Example: for rows s.T1.c1, s.T1.c2 and s.T2.c1 the counter gives 1
							// and 2, then 3 on T2's first row, which the reset below turns back
							// into 1.
							if (prevFullTableName != fullTableName)
							{
								// Skipped on the very first row, where there is no previous table
								// to store.
								if (prevFullTableName != null)
								{
									result.Add(prevFullTableName, tableMetadata);
									tableMetadata = new TableMetadata();
								}

								// This row's column is the new table's first, so numbering
								// restarts at 1 with it.
								columnMd.Order = columnOrder = 1;
								prevFullTableName = fullTableName;
							}

							tableMetadata.Columns.Add(columnMd);

							// Name is null only on a table's first row, so all table-level values
							// come from that row and later rows of the same table are not compared
							// against it.
							if (tableMetadata.Name == null)
							{
								tableMetadata.Database = reader.GetString(0);
								tableMetadata.Schema = tableSchema;
								tableMetadata.Name = tableName;

								// Id is the server's object id; LoadForeignKeyMetadata uses it to
								// look up table names.
								tableMetadata.Id = Convert.ToInt32(reader[14], CultureInfo.InvariantCulture);
								// Null or 1 means the setting is on; any other value means off.
								tableMetadata.AnsiNullsStatus = reader.IsDBNull(20) || reader.GetInt32(20) == 1;
								tableMetadata.QuotedIdentifierStatus = reader.IsDBNull(21) || reader.GetInt32(21) == 1;

								// as int works only on small tables, when above 2GB exception
								tableMetadata.RowCount = Convert.ToInt64(reader.GetValue(18),CultureInfo.InvariantCulture);
								// because its 8k (at least on SQL Server 2008), so Converting to bytes
								tableMetadata.DataSpaceUsed = Convert.ToInt64(reader.GetValue(19),CultureInfo.InvariantCulture) * 8192;
							}

							// Writes a progress line every 10,000 columns, for example after rows
							// 10,000 and 20,000.
							if (cnt % 10000 == 0)
							{
								Logger.WriteLine(id + "Processing {0:n0} columns...", cnt);
							}
						}
					}

					// The loop stores a table only when the next one starts, so the last table is
					// added here. With no rows at all, result stays empty.
					if (prevFullTableName != null)
					{
						result.Add(prevFullTableName, tableMetadata);
					}

					Logger.WriteLine(id + "Processed {0:n0} columns", cnt);
				}
			}

			return result;
		}
		/// <summary>
		/// Uses the same row folding as the SQL Server reader, with the owner passed as a bound
		/// parameter. The query returns the constant 'dbo' as its schema column, so every key in
		/// result has the form "dbo.TABLE_NAME".
		/// </summary>
		private static Dictionary<string, TableMetadata> GetMetadataFromOracle(string connectionString, string id, string schemaFilter)
		{
			var result = new Dictionary<string, TableMetadata>();

			using (var conn = new Oracle.ManagedDataAccess.Client.OracleConnection(connectionString))
			{
				conn.Open();
				using (var command = conn.CreateCommand())
				{
					command.CommandType = CommandType.Text;
					command.CommandTimeout = CommandTimeout;
					command.CommandText = GetSchemaSelectQuery(conn);
					// A null filter is sent as DBNull. Since "OWNER = NULL" is never true in SQL,
					// that case returns no rows and an empty result.
					command.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("schemaFilter", (object)schemaFilter ?? DBNull.Value));
					//READ ALL COLUMNS
					int cnt = 0;
					Logger.WriteLine(id + "Querying server for tables");
					string prevFullTableName = null;
					var tableMetadata = new TableMetadata();
					int columnOrder = 0;
					using (var reader = command.ExecuteReader())
					{
						Logger.WriteLine(id + "Downloading table metadata...");
						while (reader.Read())
						{
							cnt++;
							columnOrder++;

							string tableSchema = reader.GetString(1);
							string tableName = reader.GetString(2);
							// The Oracle query sends Id, Seed and Incr as the constant 0, so
							// IdentitySeed and IdentityIncrement come out as 0 rather than null,
							// and every table's Id is 0. Oracle treats the '' literals as NULL, so
							// the collation, default and computed definition fall back to
							// string.Empty here.
							var columnMd = new ColumnMetadata
							{
								Name = reader.GetString(3),
								Order = columnOrder,
								IsNullable = reader.GetString(5) == "YES",
								DataType = reader.GetString(6).ToLowerInvariant().Trim(),
								MaxLength = reader.IsDBNull(7) ? (int?)null : reader.GetInt32(7),
								NumericPrecision = reader.IsDBNull(8) ? (int?)null : reader.GetByte(8),
								NumericPrecisionRadix = reader.IsDBNull(9) ? (int?)null : reader.GetInt16(9),
								NumericScale = reader.IsDBNull(10) ? (int?)null : reader.GetInt32(10),
								DateTimePrecision = reader.IsDBNull(11) ? (int?)null : reader.GetInt16(11),
								CollationName = reader.IsDBNull(12) ? string.Empty : reader.GetString(12).Trim(),
								IsReplicated = !reader.IsDBNull(13) && Convert.ToInt32(reader[13], CultureInfo.InvariantCulture) != 0,
								IdentitySeed = reader.IsDBNull(15) ? (decimal?)null : reader.GetDecimal(15),
								IdentityIncrement = reader.IsDBNull(16) ? (decimal?)null : reader.GetDecimal(16),
								DefaultValue = reader.IsDBNull(17) ? string.Empty : reader.GetString(17),

								UsesAnsiTrim = reader.IsDBNull(22) || Convert.ToInt32(reader[22], CultureInfo.InvariantCulture) != 0,

								IsComputed = !reader.IsDBNull(23) && Convert.ToInt32(reader[23], CultureInfo.InvariantCulture) != 0,
								IsPersisted = !reader.IsDBNull(24) && Convert.ToInt32(reader[24], CultureInfo.InvariantCulture) != 0,
								ComputedDefinition = reader.IsDBNull(25) ? string.Empty : reader.GetString(25).Trim(),
							};

							var fullTableName = tableSchema + "." + tableName;
							if (prevFullTableName != fullTableName)
							{
								if (prevFullTableName != null)
								{
									result.Add(prevFullTableName, tableMetadata);
									tableMetadata = new TableMetadata();
								}

								columnMd.Order = columnOrder = 1;
								prevFullTableName = fullTableName;
							}

							tableMetadata.Columns.Add(columnMd);

							if (tableMetadata.Name == null)
							{
								tableMetadata.Database = reader.GetString(0);
								tableMetadata.Schema = tableSchema;
								tableMetadata.Name = tableName;

								tableMetadata.Id = Convert.ToInt32(reader[14], CultureInfo.InvariantCulture);
								tableMetadata.AnsiNullsStatus = reader.IsDBNull(20) || reader.GetInt32(20) == 1;
								tableMetadata.QuotedIdentifierStatus = reader.IsDBNull(21) || reader.GetInt32(21) == 1;

								// as int works only on small tables, when above 2GB exception
								tableMetadata.RowCount = Convert.ToInt64(reader.GetValue(18), CultureInfo.InvariantCulture);
								// Oracle blocks are 8k by default, so Converting to bytes
								tableMetadata.DataSpaceUsed = Convert.ToInt64(reader.GetValue(19), CultureInfo.InvariantCulture) * 8192;
							}

							if (cnt % 10000 == 0)
							{
								Logger.WriteLine(id + "Processing {0:n0} columns...", cnt);
							}
						}
					}

					// As in the SQL Server reader, the last table is added after the loop.
					if (prevFullTableName != null)
					{
						result.Add(prevFullTableName, tableMetadata);
					}

					Logger.WriteLine(id + "Processed {0:n0} columns", cnt);
				}
			}

			return result;
		}


		/// <summary>
		/// Strips a leading '[' together with the last character, whatever that is: "[Orders]"
		/// gives "Orders", and "Orders" is returned unchanged. Only the first character is tested,
		/// so "[a].[b]" gives "a].[b". A null or empty name throws when objName[0] is read.
		/// </summary>
		public static string RemoveQuote(string objName)
		{
			if (objName[0] == '[')
			{
				return objName.Substring(1, objName.Length - 2);
			}
			else
			{
				return objName;
			}
		}

		#endregion

		#region LoadConstraintMetadata

		/// <summary>
		/// Returns default ('D') and check ('C') constraints with their text. ColumnName is null
		/// when no column names the object as its default, and ParentId then falls back to the
		/// object's parent. Rows are ordered by that same ParentId, so the reader can group them in
		/// one pass.
		/// </summary>
		const string sqlConstraints = @"  
SELECT 
	isnull(c.id, o.parent_obj) as ParentId,
	c.name AS ColumnName,
	o.name AS ConstraintName,
	o.xtype,
	d.text
FROM sysobjects o WITH (NOLOCK)
LEFT JOIN syscolumns c WITH (NOLOCK) ON c.cdefault = o.id
INNER JOIN syscomments d WITH (NOLOCK) on d.id = o.id 
WHERE o.xtype in ('D','C')
ORDER BY isnull(c.id, o.parent_obj), o.name, c.name";
		/// <summary>
		/// Loads constraints grouped by their table's id and caches them per connection string.
		/// Unlike LoadTableMetadata, the connection string is handed to SqlConnection and
		/// SqlConnectionStringBuilder unparsed.
		/// </summary>
		public static Dictionary<int, List<ConstraintMetadata>> LoadConstraintMetadata(string connectionString)
		{
			if (internalConstraintsCache.TryGetValue(connectionString, "Constraints", out var result))
			{
				return result;
			}

			try
			{
				result = new Dictionary<int, List<ConstraintMetadata>>();

				using (var conn = new SqlConnection(connectionString))
				{
					conn.Open();
					using (var command = conn.CreateCommand())
					{
						command.CommandType = CommandType.Text;
						command.CommandTimeout = CommandTimeout;
						command.CommandText = sqlConstraints;
						int cnt = 0;
						// A second parse of the connection string, used only to build the log
						// prefix.
						var connSb = new SqlConnectionStringBuilder(connectionString);
						string id = ("-- [" + connSb.DataSource + "].[" + connSb.InitialCatalog + "] ").PadRight(40);
						Logger.WriteLine(id + "Querying server for constraints");
						// -1 means no group has started yet. Each change of ParentId closes the
						// previous list into result.
						var parentId = -1;
						List<ConstraintMetadata> children = new List<ConstraintMetadata>();
						using (var reader = command.ExecuteReader())
						{
							Logger.WriteLine(id + "Downloading constraints ...");
							while (reader.Read())
							{
								cnt++;
								var constraintMetadata = new ConstraintMetadata
								{
									ParentId = reader.GetInt32(0),
									ColumnName = reader.IsDBNull(1) ? null : reader.GetString(1),
									ConstraintName = reader.GetString(2),
									ConstraintType = reader.GetString(3),
									Definition = reader.GetString(4)
								};

								if (parentId != constraintMetadata.ParentId)
								{
									if (parentId != -1)
									{
										result.Add(parentId, children);
										children = new List<ConstraintMetadata>();
									}
									parentId = constraintMetadata.ParentId;
								}
								children.Add(constraintMetadata);

								if (cnt % 10000 == 0)
								{
									Logger.WriteLine(id + "Processing {0:n0} constraints...", cnt);
								}
							}
						}
						// Stores the group still open when the reader ends; with no rows, result
						// stays empty.
						if (parentId != -1)
						{
							result.Add(parentId, children);
						}
						Logger.WriteLine(id + "Processed {0:n0} constraints", cnt);
					}
				}
			}
			catch
			{
				// Lets the threads waiting for this load, and the next caller, load again.
				internalConstraintsCache.CancelLoading(connectionString);
				throw;
			}

			internalConstraintsCache.AddValue(connectionString, result);
			return result;
		}
		#endregion

		#region LoadIndexMetadata

		/// <summary>
		/// Lists each key column of indexes on user tables, with its sort direction and clustered
		/// and unique flags. oi.xtype comes from an object on the same table that has the index's
		/// name, and is null when there is none. Rows are ordered by table id, index id and key
		/// position, so one table's rows arrive together.
		/// </summary>
		const string sqlIndexes = @"SELECT 
o.id, i.name IndexName, i.indid,  k.keyno, c.name ColumnName, 
INDEXKEY_PROPERTY(k.id, k.indid, k.keyno,'IsDescending') isDescending, 
INDEXPROPERTY(o.id, i.name, 'IsClustered') IsClustered,
INDEXPROPERTY(o.id, i.name, 'IsUnique') IsUnique
,oi.xtype
FROM sysindexes i
INNER JOIN dbo.sysobjects o on o.id = i.id
LEFT JOIN dbo.sysobjects oi on o.id = oi.parent_obj and i.name = oi.name
INNER JOIN dbo.sysindexkeys k on  k.id = i.id and i.indid = k.indid
INNER JOIN dbo.syscolumns c on c.id = i.id and c.colid = k.colid
WHERE 
o.name <> 'dtproperties' 
and o.name <> 'sysdiagrams'
and objectproperty( o.id, N'IsMSShipped' ) = 0
and o.type = 'U'
and i.status & 32 <> 32 --hypothetical
and i.status & 64 <> 64 --statistics
ORDER BY o.id, i.indid, k.keyno, c.name";

		/// <summary>
		/// Has the same result shape as sqlIndexes but with isDescending fixed at 0. It is chosen
		/// when the server's major version times ten is at most 70.
		/// </summary>
		const string sqlIndexes70 = @"SELECT 
o.id, i.name IndexName, i.indid,  k.keyno, c.name ColumnName, 
0 isDescending, 
INDEXPROPERTY(o.id, i.name, 'IsClustered') IsClustered,
INDEXPROPERTY(o.id, i.name, 'IsUnique') IsUnique
,oi.xtype
FROM sysindexes i
INNER JOIN dbo.sysobjects o on o.id = i.id
LEFT JOIN dbo.sysobjects oi on o.id = oi.parent_obj and i.name = oi.name
INNER JOIN dbo.sysindexkeys k on  k.id = i.id and i.indid = k.indid
INNER JOIN dbo.syscolumns c on c.id = i.id and c.colid = k.colid
WHERE 
o.name <> 'dtproperties' 
and o.name <> 'sysdiagrams'
and objectproperty( o.id, N'IsMSShipped' ) = 0
and o.type = 'U'
and i.status & 32 <> 32 --hypothetical
and i.status & 64 <> 64 --statistics
ORDER BY o.id, i.indid, k.keyno, c.name";
		/// <summary>
		/// Returns filtered-index predicates, one row per index that has one; read by GetFilters.
		/// </summary>
		const string sqlIndexesFilter = @"
Select  object_id, index_id, filter_definition
From sys.indexes
Where filter_definition is not null";


		/// <summary>
		/// Loads index key columns grouped by table id and attaches any filter predicate to each
		/// row. Filters are read first, then the main query streams rows and folds them like the
		/// other loaders.
		/// </summary>
		public static Dictionary<int, List<IndexMetadata>> LoadIndexMetadata(string connectionString)
		{
			if (internalIndexCache.TryGetValue(connectionString, "Indexes", out var result))
			{
				return result;
			}

			try
			{
				var connInfo = ConnStringParser.GetConnectionInfo(connectionString);
				string id = ("-- [" + connInfo.DataSource + "].[" + connInfo.InitialCatalog + "] ").PadRight(40);
				Logger.WriteLine(id + "Querying server for indexes");
				// GetFilters opens and closes its own connection before the main connection below
				// is opened.
				var filters = GetFilters(connectionString);
				result = new Dictionary<int, List<IndexMetadata>>();
				var parentId = -1;
				List<IndexMetadata> children = new List<IndexMetadata>();
				using (var conn = new SqlConnection(connectionString))
				{
					conn.Open();
					using (var command = conn.CreateCommand())
					{
						command.CommandType = CommandType.Text;
						command.CommandTimeout = CommandTimeout;
						// The first dot-separated part of ServerVersion is the major version,
						// multiplied by ten. A ServerVersion starting "7." gives 70 and takes
						// sqlIndexes70; one starting "8." gives 80 and takes sqlIndexes.
						if (int.Parse(conn.ServerVersion.Split('.')[0], CultureInfo.InvariantCulture) * 10 <= 70)
						{
							command.CommandText = sqlIndexes70;
						} else
						{
							command.CommandText = sqlIndexes;
						}

						int cnt = 0;
						using (var reader = command.ExecuteReader())
						{
							Logger.WriteLine(id + "Downloading index metadata...");
							while (reader.Read())
							{
								cnt++;

								// A null isDescending reads as false. IsClustered and IsUnique are
								// read with GetInt32, which throws on a null value. Type is empty
								// when no matching object was joined.
								var indexMetadata = new IndexMetadata
								{
									Id = reader.GetInt32(0),
									IndexName = reader.GetString(1),
									IndId = reader.GetInt16(2),
									ColumnOrder = reader.GetInt16(3),
									ColumnName = reader.GetString(4),
									IsDescending = !reader.IsDBNull(5) && reader.GetInt32(5) == 1,
									IsClustered = reader.GetInt32(6) == 1,
									IsUnique = reader.GetInt32(7) == 1,
									Type = reader.IsDBNull(8) ? string.Empty : reader.GetString(8)
								};
								// Filters are keyed by objectId * 100000 + indexId, the same
								// formula GetFilters uses. For example, table 1977058079 with
								// index 3 gives 197705807900003.
								if(filters.TryGetValue(indexMetadata.Id * 100_000L + indexMetadata.IndId, out var filterstr))
								{
									indexMetadata.Filter = filterstr;
								}

								// Groups rows by table id. ORDER BY o.id in the query keeps each
								// table's rows together, so each id is added once.
								if (parentId != indexMetadata.Id)
								{
									if (parentId != -1)
									{
										result.Add(parentId, children);
										children = new List<IndexMetadata>();
									}
									parentId = indexMetadata.Id;
								}

								children.Add(indexMetadata);

								if (cnt % 10000 == 0)
								{
									Logger.WriteLine(id + "Processing {0:n0} index columns...", cnt);
								}
							}
						}
						// Stores the table group still open when the reader ends.
						if (parentId != -1)
						{
							result.Add(parentId, children);
						}
						Logger.WriteLine(id + "Processed {0:n0} index columns", cnt);
					}
				}
			}
			catch
			{
				// Lets the threads waiting for this load, and the next caller, load again.
				internalIndexCache.CancelLoading(connectionString);
				throw;
			}

			internalIndexCache.AddValue(connectionString, result);
			return result;
		}

		/// <summary>
		/// Returns filter predicates keyed by objectId * 100000 + indexId. When the server's major
		/// version times ten is 90 or less, it returns an empty dictionary without sending a query.
		/// </summary>
		private static Dictionary<long, string> GetFilters(string connectionString)
		{
			var result = new Dictionary<long, string>();
			using (var conn = new SqlConnection(connectionString))
			{
				conn.Open();
				if (int.Parse(conn.ServerVersion.Split('.')[0], CultureInfo.InvariantCulture) * 10 <= 90)
				{
					return result;
				}
				using (var command = conn.CreateCommand())
				{
					command.CommandText = sqlIndexesFilter;
					command.CommandTimeout = CommandTimeout;
					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							// The long literal makes the multiplication run in 64 bits; an object
							// id near int.MaxValue times 100000 is far outside the int range.
							result.Add(reader.GetInt32(0) * 100_000L + reader.GetInt32(1), reader.GetString(2));
						}
					}
				}
			}
			return result;
		}

		#endregion

		#region LoadForeignKeyMetadata

		/// <summary>
		/// Returns one row per foreign key column pair, with the cascade and replication flags
		/// turned into 0 when null. Rows are ordered by referenced table id, key name and key
		/// position, so the rows of one key, and the keys of one referenced table, arrive together.
		/// </summary>
		const string sqlForeignKeys = @" 
SELECT
  so.name		fkName,
  sf.fkeyid		tableId,
  sf.rkeyid		refTableId,
  isnull(objectproperty(sf.constid, 'CnstIsDeleteCascade'),0) OnDelete,
  isnull(objectproperty(sf.constid, 'CnstIsUpdateCascade'),0) OnUpdate,
  isnull(objectproperty(sf.constid, 'CnstIsNotRepl'),0) NotForReplicacion,
  sc1.name		colName,  
  sc2.name		refColName
FROM sysobjects so WITH (NOLOCK)
INNER JOIN sysforeignkeys sf WITH (NOLOCK) ON so.id = sf.constid
INNER JOIN syscolumns sc1 WITH (NOLOCK) ON sf.fkeyid = sc1.id AND sf.fkey = sc1.colid
INNER JOIN syscolumns sc2 WITH (NOLOCK) ON sf.rkeyid = sc2.id AND sf.rkey = sc2.colid
ORDER BY sf.rkeyid, so.name, sf.keyno";


		/// <summary>
		/// Loads foreign keys grouped by the id of the referenced table, not the referencing one.
		/// Each ForeignKeyMetadata carries both tables as "[schema].[name]" and its column pairs in
		/// key order.
		/// </summary>
		public static Dictionary<int, List<ForeignKeyMetadata>> LoadForeignKeyMetadata(string connectionString)
		{
			if (internalForeignKeyCache.TryGetValue(connectionString, "Foreign Keys", out var result))
			{
				return result;
			}

			try
			{
				// Builds a map from table id to bracketed name, loading the table cache first if
				// needed. ToDictionary throws on a repeated id, and the lookups below throw
				// KeyNotFoundException for an id missing from the table metadata. Either failure
				// reaches the catch and cancels this load.
				var tableCache = LoadTableMetadata(connectionString).Values.Select(t => new { t.Id, TableFullName = "[" + t.Schema + "].[" + t.Name + "]" }).ToDictionary(t => t.Id);


				result = new Dictionary<int, List<ForeignKeyMetadata>>();
				using (var conn = new SqlConnection(connectionString))
				{
					conn.Open();
					using (var command = conn.CreateCommand())
					{
						command.CommandType = CommandType.Text;
						command.CommandTimeout = CommandTimeout;
						command.CommandText = sqlForeignKeys;
						int cnt = 0;
						var connSb = new SqlConnectionStringBuilder(connectionString);
						string id = ("-- [" + connSb.DataSource + "].[" + connSb.InitialCatalog + "] ").PadRight(40);
						Logger.WriteLine(id + "Querying server for foreign Keys");
						// parentId tracks the referenced-table group, while prevfkName and fkm
						// track the key whose column pairs are being collected. They are tracked
						// separately because one group holds several keys and one key spans
						// several rows.
						var parentId = -1;
						string prevfkName = null;
						List<ForeignKeyMetadata> children = new List<ForeignKeyMetadata>();
						ForeignKeyMetadata fkm = null;
						using (var reader = command.ExecuteReader())
						{
							Logger.WriteLine(id + "Downloading foreign Keys...");
							while (reader.Read())
							{
								cnt++;

								var fkName = reader.GetString(0);
								var tableId = reader.GetInt32(1);
								var refTable = reader.GetInt32(2);

								// A new referenced table closes the previous group's list. For
								// example, keys FK_A with two columns and FK_B with one column on
								// the same referenced table give one list of two entries, from
								// three rows.
								if (parentId != refTable)
								{
									if (parentId != -1)
									{
										result.Add(parentId, children);
										children = new List<ForeignKeyMetadata>();
									}
									parentId = refTable;
								}

								// A new key name starts a new ForeignKeyMetadata, whose flags and
								// table names come from that key's first row only.
								if (prevfkName != fkName)
								{
									fkm = new ForeignKeyMetadata
									{
										FKName = fkName,
										TableAndSchemaName = tableCache[tableId].TableFullName,
										RefTableName = tableCache[refTable].TableFullName,
										OnDelete = reader.GetInt32(3) == 1,
										OnUpdate = reader.GetInt32(4) == 1,
										NotForReplication = reader.GetInt32(5) == 1
									};
									children.Add(fkm);
									prevfkName = fkName;
								}

								// Each row adds one column pair to the current key, in the keyno
								// order set by the query.
								fkm.Columns.Add(new ForeignKeyMetadata.ColumnPair
								{
									ColName = reader.GetString(6),
									RefColName = reader.GetString(7)
								});

								if (cnt % 10000 == 0)
								{
									Logger.WriteLine(id + "Processing {0:n0} foreign Keys...", cnt);
								}
							}
						}
						// Stores the referenced-table group still open when the reader ends.
						if (parentId != -1)
						{
							result.Add(parentId, children);
						}
						Logger.WriteLine(id + "Processed {0:n0} foreign Keys", cnt);
					}
				}
			}
			catch
			{
				// Lets the threads waiting for this load, and the next caller, load again.
				internalForeignKeyCache.CancelLoading(connectionString);
				throw;
			}
			internalForeignKeyCache.AddValue(connectionString, result);
			return result;
		}

		#endregion

		#region RunInParallel
		/// <summary>
		/// Parameterless work item run by RunInParallel.
		/// </summary>
		public delegate void TaskDelegate();

		/// <summary>
		/// Runs each delegate on a new thread of its own. It starts all of them first, then joins
		/// each in turn, so it returns only after every thread has finished; an empty array returns
		/// at once. The catch sees only errors raised here, such as a null array or a failed thread
		/// start. An exception thrown by a task stays on that task's thread and does not reach this
		/// catch.
		/// </summary>
		public static void RunInParallel(params TaskDelegate[] tasks)
		{
			try
			{
				var threads = new Thread[tasks.Length];
				int i = 0;
				foreach (var task in tasks)
				{
					threads[i] = new Thread(task.Invoke);
					threads[i].Start();
					i++;
				}
				i = 0;
				foreach (var task in tasks)
				{
					threads[i].Join();
					i++;
				}
			} catch (Exception exn)
			{
				// The exception text, including its stack trace, is logged before the exception is
				// rethrown unchanged.
				Logger.LogError(exn.ToString());
				throw;
			}
		}

		#endregion
		/// <summary>
		/// Returns one of three column queries, chosen by server major version. Each lists the
		/// columns of user tables in the same 28-column order, ending with the file group name and
		/// type. Each is ordered by schema, table and column position, which the grouping in
		/// GetMetadataFromSqlServer relies on.
		/// </summary>
		private static string GetSchemaSelectQuery(SqlConnection connection)
		{
			// A ServerVersion whose first part is "9" gives 90, which passes both checks below and
			// takes the catalog-view query.
			var sversion = int.Parse(connection.ServerVersion.Split('.')[0], CultureInfo.InvariantCulture) * 10;

			// The oldest variant has no collation (an empty string), takes row and page counts
			// from sysindexes rows and dpages, and fixes IsPersisted at 0.
			if (sversion <= 70)
			{
				return @"SELECT  
                                DB_NAME()       AS TABLE_CATALOG,  
                                u.name          AS TABLE_SCHEMA,  
                                o.name          AS TABLE_NAME,  
                                c.name          AS COLUMN_NAME,  
                                convert(int, c.colorder)      AS ORDINAL_POSITION,  
                                --convert(nvarchar(4000), (SELECT top 1 x.name FROM sysobjects x where x.id = c.cdefault)) AS COLUMN_DEFAULT,  
                                convert(varchar(3), CASE c.isnullable WHEN 1 THEN 'YES' ELSE 'NO' END)   AS IS_NULLABLE,
                                t.name  AS DATA_TYPE,                                 
                                convert(int, CASE -- int/decimal/numeric/real/float/money/bit/datetime/smalldatetime
                                  WHEN c.xusertype NOT IN (34, 35, 36, 48, 52, 56, 58, 60, 61, 62, 98, 99, 104, 106, 108, 122, 127, 189) 
                                  AND c.xusertype <= 256 THEN c.[length]  
                                  END)          AS CHARACTER_MAXIMUM_LENGTH,
                                convert(tinyint, CASE -- int/decimal/numeric/real/float/money  
                                  WHEN c.xusertype IN (48, 52, 56, 59, 60, 62, 106, 108, 122, 127) THEN c.prec  
                                  END)          AS NUMERIC_PRECISION,  
                                convert(smallint, CASE -- int/money/decimal/numeric  
                                  WHEN c.xusertype IN (48, 52, 56, 60, 106, 108, 122, 127) THEN 10  
                                  WHEN c.xusertype IN (59, 62) THEN 2 END) AS NUMERIC_PRECISION_RADIX, -- real/float  
                                convert(int, CASE -- datetime/smalldatetime  
                                  WHEN c.xusertype IN (40, 41, 42, 43, 58, 61) THEN NULL  
                                  WHEN c.xusertype > 256 THEN NULL
                                  ELSE odbcscale(c.xtype, c.scale) END) AS NUMERIC_SCALE,  
                                convert(smallint, CASE -- datetime/smalldatetime  
                                  WHEN c.xusertype IN (58, 61) THEN odbcscale(c.xtype, c.scale) END) AS DATETIME_PRECISION,  
                                '' AS COLLATION_NAME,
                                o.replinfo AS ISREPLICATED,
                                o.id AS Id,
                                CASE WHEN (c.status & 128) = 128 THEN IDENT_SEED( u.name+'.'+o.name) ELSE NULL END AS Seed,
                                CASE WHEN (c.status & 128) = 128 THEN IDENT_INCR( u.name+'.'+o.name) ELSE NULL END AS Incr,
                                d.text defaultDefinition,
                                i.rows as [rowcnt],
                                i.dpages,
                                OBJECTPROPERTY(o.id, 'IsAnsiNullsOn') IsAnsiNullsOn,
                                OBJECTPROPERTY(o.id, 'IsQuotedIdentOn') IsQuotedIdentOn,
                                COLUMNPROPERTY(o.id, c.name, 'UsesAnsiTrim') UsesAnsiTrim,
                                c.iscomputed,
                                0 IsPersisted,
                                cc.text ComputedColumnDefinition,
                                f.groupname,
                                'FG' grouptype
                            FROM  
                                sysobjects o with (NOLOCK)
                                INNER JOIN sysusers u with (NOLOCK) ON o.uid = u.uid
                                INNER JOIN syscolumns c with (NOLOCK) ON c.id = o.id  
                                INNER JOIN sysindexes i with (NOLOCK) ON i.id = o.id  and i.indid in (0,1)
                                INNER JOIN sysfilegroups f with (NOLOCK) ON i.groupid = f.groupid  
                                LEFT JOIN systypes t with (NOLOCK) ON c.xusertype = t.xusertype  
                                LEFT JOIN syscomments d with (NOLOCK) on c.cdefault = d.id 
                                LEFT JOIN syscomments cc WITH (NOLOCK) on c.id = cc.id and c.colid = cc.number                                
                            WHERE  
                                o.type IN ('U') 
                                AND OBJECTPROPERTY(o.id, 'IsMSShipped') <> 1
                                AND o.name not like '#%'
                            order by
                            u.name, 
                            o.name, 
                            c.colorder";
			}

			// Adds column collation. It counts used pages of the heap or clustered index plus
			// those of the entry aliased lob (indid 255), which counts as 0 when that entry is
			// absent.
			if (sversion <= 80)
			{
				return @"SELECT  
                                DB_NAME()       AS TABLE_CATALOG,  
                                u.name          AS TABLE_SCHEMA,  
                                o.name          AS TABLE_NAME,  
                                c.name          AS COLUMN_NAME,  
                                convert(int, c.colorder)      AS ORDINAL_POSITION,  
                                --convert(nvarchar(4000), (SELECT top 1 x.name FROM sysobjects x where x.id = c.cdefault)) AS COLUMN_DEFAULT,  
                                convert(varchar(3), CASE c.isnullable WHEN 1 THEN 'YES' ELSE 'NO' END)   AS IS_NULLABLE,
                                t.name  AS DATA_TYPE,                                 
                                convert(int, CASE -- int/decimal/numeric/real/float/money/bit/datetime/smalldatetime
                                  WHEN c.xusertype NOT IN (34, 35, 36, 48, 52, 56, 58, 60, 61, 62, 98, 99, 104, 106, 108, 122, 127, 189) 
                                  AND c.xusertype <= 256 THEN c.[length]  
                                  END)          AS CHARACTER_MAXIMUM_LENGTH,
                                convert(tinyint, CASE -- int/decimal/numeric/real/float/money  
                                  WHEN c.xusertype IN (48, 52, 56, 59, 60, 62, 106, 108, 122, 127) THEN c.prec  
                                  END)          AS NUMERIC_PRECISION,  
                                convert(smallint, CASE -- int/money/decimal/numeric  
                                  WHEN c.xusertype IN (48, 52, 56, 60, 106, 108, 122, 127) THEN 10  
                                  WHEN c.xusertype IN (59, 62) THEN 2 END) AS NUMERIC_PRECISION_RADIX, -- real/float  
                                convert(int, CASE -- datetime/smalldatetime  
                                  WHEN c.xusertype IN (40, 41, 42, 43, 58, 61) THEN NULL  
                                  WHEN c.xusertype > 256 THEN NULL
                                  ELSE odbcscale(c.xtype, c.scale) END) AS NUMERIC_SCALE,  
                                convert(smallint, CASE -- datetime/smalldatetime  
                                  WHEN c.xusertype IN (58, 61) THEN odbcscale(c.xtype, c.scale) END) AS DATETIME_PRECISION,  
                                c.collation     AS COLLATION_NAME,
                                o.replinfo AS ISREPLICATED,
                                o.id AS Id,
                                CASE WHEN (C.status & 128) = 128 THEN IDENT_SEED( u.name+'.'+o.name) ELSE NULL END  AS Seed,
                                CASE WHEN (C.status & 128) = 128 THEN IDENT_INCR( u.name+'.'+o.name) ELSE NULL END AS Incr,
                                d.text defaultDefinition,
                                i.rowcnt,
                                (i.used+isnull(lob.used,0)) dpages,
                                OBJECTPROPERTY(o.id, 'IsAnsiNullsOn') IsAnsiNullsOn,
                                OBJECTPROPERTY(o.id, 'IsQuotedIdentOn') IsQuotedIdentOn,
                                COLUMNPROPERTY(o.id, c.name, 'UsesAnsiTrim') UsesAnsiTrim,
                                c.iscomputed,
                                0 IsPersisted,
                                cc.text ComputedColumnDefinition,
                                f.groupname,
                                'FG' grouptype
                            FROM  
                                sysobjects o with (NOLOCK)
                                INNER JOIN sysusers u with (NOLOCK) ON o.uid = u.uid
                                INNER JOIN syscolumns c with (NOLOCK) ON c.id = o.id  
                                INNER JOIN sysindexes i with (NOLOCK) ON i.id = o.id  and i.indid in (0,1)
                                INNER JOIN sysfilegroups f with (NOLOCK) ON i.groupid = f.groupid  
                                LEFT JOIN sysindexes lob with (NOLOCK) ON lob.id = o.id  and lob.indid = 255
                                LEFT JOIN systypes t with (NOLOCK) ON c.xusertype = t.xusertype  
                                LEFT JOIN syscomments d with (NOLOCK) on c.cdefault = d.id 
                                LEFT JOIN syscomments cc WITH (NOLOCK) on c.id = cc.id and c.colid = cc.number                                
                            WHERE  
                                o.type IN ('U') 
                                AND OBJECTPROPERTY(o.id, 'IsMSShipped') <> 1
                                AND o.name not like '#%'
                            order by
                            u.name, 
                            o.name, 
                            c.colorder";
			}
			// Catalog-view variant: row and page counts are summed over all partitions of the heap
			// or clustered index, and ISREPLICATED is always 0. IsPersisted comes from
			// sys.computed_columns and is null for ordinary columns, which the reader turns into
			// false.
			return @"SELECT  
                            DB_NAME()       AS TABLE_CATALOG,  
                            s.name          AS TABLE_SCHEMA,  
                            o.name          AS TABLE_NAME,  
                            c.name          AS COLUMN_NAME,  
                            convert(int, c.column_id)      AS ORDINAL_POSITION,  
                            --convert(nvarchar(4000), (SELECT top 1 x.name FROM sysobjects x where x.id = c.cdefault)) AS COLUMN_DEFAULT,  
                            convert(varchar(3), CASE c.is_nullable WHEN 1 THEN 'YES' ELSE 'NO' END)   AS IS_NULLABLE,
                            t.name  AS DATA_TYPE,
                            convert(int, CASE -- int/decimal/numeric/real/float/money/bit/datetime/smalldatetime
                                WHEN c.user_type_id NOT IN (34, 35, 36, 48, 52, 56, 58, 60, 61, 62, 98, 99, 104, 106, 108, 122, 127, 189) 
                                AND c.user_type_id <= 256 THEN c.max_length  
                                END)          AS CHARACTER_MAXIMUM_LENGTH,
                            convert(tinyint, CASE -- int/decimal/numeric/real/float/money  
                                WHEN c.user_type_id IN (48, 52, 56, 59, 60, 62, 106, 108, 122, 127) THEN c.precision  
                                END)          AS NUMERIC_PRECISION,  
                            convert(smallint, CASE -- int/money/decimal/numeric  
                                WHEN c.user_type_id IN (48, 52, 56, 60, 106, 108, 122, 127) THEN 10  
                                WHEN c.user_type_id IN (59, 62) THEN 2 END) AS NUMERIC_PRECISION_RADIX, -- real/float  
                            convert(int, CASE -- datetime/smalldatetime  
                                WHEN c.user_type_id IN (40, 41, 42, 43, 58, 61) THEN NULL
                                WHEN c.user_type_id > 256 THEN NULL  
                                ELSE odbcscale(c.system_type_id, c.scale) END) AS NUMERIC_SCALE,  
                            convert(smallint, CASE -- datetime/smalldatetime  
                                WHEN c.user_type_id IN (58, 61) THEN odbcscale(c.system_type_id, c.scale) END) AS DATETIME_PRECISION,  
                            c.collation_name     AS COLLATION_NAME,
                            0 AS ISREPLICATED,
                            o.object_id AS Id,
                            CASE WHEN c.is_identity = 1 THEN IDENT_SEED( s.name+'.'+o.name) ELSE NULL END  AS Seed,
                            CASE WHEN c.is_identity = 1 THEN IDENT_INCR( s.name+'.'+o.name) ELSE NULL END AS Incr,
                            d.text defaultDefinition,
                            si.rowcnt,
                            si.dpages,
                            OBJECTPROPERTY(o.object_id, 'IsAnsiNullsOn') IsAnsiNullsOn,
                            OBJECTPROPERTY(o.object_id, 'IsQuotedIdentOn') IsQuotedIdentOn,
                            COLUMNPROPERTY(o.object_id, c.name, 'UsesAnsiTrim') UsesAnsiTrim,
                            c.is_computed iscomputed,
                            cc.is_persisted IsPersisted,
                            cc.definition ComputedColumnDefinition,
                            f.name groupname,
                            f.type grouptype
                        FROM  
                            sys.objects o (NOLOCK)
                            INNER JOIN sys.schemas s (NOLOCK) ON o.schema_id = s.schema_id
                            INNER JOIN sys.columns c (NOLOCK) ON c.object_id = o.object_id
                            INNER JOIN sys.indexes i (NOLOCK) ON i.object_id = o.object_id  and i.index_id in (0,1)
                            INNER JOIN (
									select object_id id, sum(in_row_used_page_count+ lob_used_page_count+ row_overflow_used_page_count) dpages, sum(row_count) rowcnt
									from sys.dm_db_partition_stats (NOLOCK) 
									where index_id in (0,1)
									group by object_id
							) si ON si.id = o.object_id
                            INNER JOIN sys.data_spaces f (NOLOCK) ON i.data_space_id = f.data_space_id
                            LEFT JOIN sys.types t (NOLOCK) ON c.user_type_id = t.user_type_id  
                            LEFT JOIN syscomments d (NOLOCK) on c.default_object_id = d.id 
                            LEFT JOIN sys.computed_columns cc (NOLOCK) on c.object_id = cc.object_id and c.column_id = cc.column_id                                
                        WHERE  
                            o.type IN ('U') 
                            AND o.is_ms_shipped <> 1
                            AND o.name not like '#%'
                        order by
                        s.name, 
                        o.name, 
                        c.column_id";
		}

		/// <summary>
		/// Oracle gets one fixed query that reads the owner's columns joined to all_tables, using
		/// the bound :schemaFilter as the owner. OWNER fills TABLE_CATALOG, the schema is the
		/// constant 'dbo', and fields with no Oracle source are constants. Row and block counts
		/// default to 0 when the table's statistics are null.
		/// </summary>
		private static string GetSchemaSelectQuery(Oracle.ManagedDataAccess.Client.OracleConnection connection)
		{
			return @"SELECT
col.OWNER          AS TABLE_CATALOG, 
'dbo'              AS TABLE_SCHEMA, 
col.TABLE_NAME     AS TABLE_NAME,  
COLUMN_NAME        AS COLUMN_NAME, 
COLUMN_ID          AS ORDINAL_POSITION,  
CASE WHEN NULLABLE = 'Y' THEN 'YES' ELSE 'NO' END   AS IS_NULLABLE,
DATA_TYPE          AS DATA_TYPE, 
CHAR_LENGTH        AS CHARACTER_MAXIMUM_LENGTH,
--DATA_LENGTH, 
DATA_PRECISION     AS NUMERIC_PRECISION, 
0				   AS NUMERIC_PRECISION_RADIX,  --?
DATA_SCALE         AS NUMERIC_SCALE,
0	 			   AS DATETIME_PRECISION,  --?
''                 AS COLLATION_NAME,
0                  AS ISREPLICATED,
0                  AS Id,
0                  AS Seed,
0                  AS Incr,
''				   AS defaultDefinition,
NVL(NUM_ROWS,0)    AS rowcnt,
NVL(BLOCKS,0)      AS dpages,
1		     	   AS IsAnsiNullsOn,
1                  AS IsQuotedIdentOn,
1                  AS UsesAnsiTrim,
0                  AS iscomputed,
0                  AS IsPersisted,
''                 AS ComputedColumnDefinition,
''                 AS groupname,
'FG'               AS grouptype
FROM all_tab_columns col
inner join all_tables tab
           on col.OWNER = tab.OWNER
          and col.TABLE_NAME = tab.TABLE_NAME
where col.OWNER = :schemaFilter
ORDER BY col.OWNER, col.TABLE_NAME, col.COLUMN_ID
";

		}

	}

}

/*
 * Copies a database into a SQL Server target: database-level objects are scripted with SMO and run
 * on the target, and table rows are moved in parallel, read through a SQL Server or Oracle data
 * source chosen from the connection string. CopyDatabase fixes the object order: users, schemas,
 * full-text catalogs and stop lists, types, table-independent functions, tables, table-dependent
 * functions, procedures, then views. CreateAndCopyTable feeds a largest-first queue to
 * ProcessTableAsync workers, which create each table, copy its rows and add its indexes and
 * checks; once every worker is done, it adds foreign keys, triggers and full-text indexes. Every
 * script goes through ExecuteSql, which splits it on GO separators and can echo each batch to the
 * LogTargetCalls file. A static script cache and a Harmony postfix on SqlBulkCopy are shared by
 * all instances, so setting SourceConnectionString on any instance changes what the bulk-command
 * patch sees.
 */
using HarmonyLib;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TblCopy.Data.Transfer;
using TblCopy.Filter;
using TblCopy.Metadata;
using TblCopy.Providers;
using Index = Microsoft.SqlServer.Management.Smo.Index;

namespace TblCopy.DataTransfer
{
	public partial class DatabaseCopier
	{
		/// <summary>
		/// Batch separator used both to join scripts and to split them in ExecuteSql; a script is
		/// cut wherever this exact text, including its CRLF, occurs.
		/// </summary>
		private const string GoSeparator = "GO\r\n";

		public string SourceConnectionString
		{
			// Setting the source re-points the static scriptCache, which every instance and the
			// static bulk-copy postfix read, so the most recent assignment on any instance wins.
			get => sourceConnectionString; set
			{
				sourceConnectionString = value;
				scriptCache = PreloadedScripts.GetInstance(sourceConnectionString);
			}
		}

		public string TargetConnectionString { get; set; }

		/// <summary>
		/// Zero means the default: CreateAndCopyTable replaces 0 with 5 workers before the queue
		/// starts. WaitHandle.WaitAll in ProcessQueue accepts at most 64 handles, which bounds the
		/// usable value.
		/// </summary>
		public int NumberOfThreads { get; set; }

		public int? SourceCommandTimeout { get; set; }

		public int? TargetCommandTimeout { get; set; }

		/// <summary>
		/// Rows per batch sent to the target. BLOBBatchCount replaces it for tables that
		/// TableContainsLargeBLOBData flags, so with the defaults a table with an nvarchar(max)
		/// column loads 1000 rows at a time instead of 100000.
		/// </summary>
		public int RegularBatchCount { get; set; }

		public int BLOBBatchCount { get; set; }

		/// <summary>
		/// Passed to GetSortedDependencyList for procedures, views and functions; the parameterless
		/// constructor sets it to true.
		/// </summary>
		public bool AllowAlter { get; set; }

		/// <summary>
		/// Handed to both the data source and the data target factories in TransferDataToTarget.
		/// </summary>
		public bool ProvideRecordCount { get; set; }

		/// <summary>
		/// Chains to DatabaseCopier(true) first, so defaults and the schema mapping are loaded
		/// before the patch is considered. Instances built through the bool constructor install no
		/// patch, so bulk commands get the ORDER hint only after some parameterless construction
		/// has run in the process.
		/// </summary>
		public DatabaseCopier() : this(true)
		{
			// The patch is installed by the first parameterless construction only. A second
			// DatabaseCopier finds it in place, so the postfix runs once per bulk command.
			var harmony = new Harmony("com.example.tblcopy.orderby");

			var original = typeof(SqlBulkCopy).GetMethod("AnalyzeTargetAndCreateUpdateBulkCommand", BindingFlags.Instance | BindingFlags.NonPublic);
			// Found with GetMethod's default binding, which sees only public members, so the
			// postfix has to stay public and static.
			var postfix = typeof(DatabaseCopier).GetMethod("AnalyzeTargetAndCreateUpdateBulkCommandPost");

			if (!Harmony.HasAnyPatches(harmony.Id))
				harmony.Patch(original, null, new HarmonyMethod(postfix));
		}

		/// <summary>
		/// Harmony postfix: __result is the bulk insert command text SqlBulkCopy built, passed by
		/// ref so assigning it changes the command that is sent. It adds an ORDER hint from the
		/// table's clustered index, the same ordering ProcessTableAsync stores in tbl.OrderBy, and
		/// leaves the command alone when the clustered key has a computed column or no ordering is
		/// returned.
		/// </summary>
		public static void AnalyzeTargetAndCreateUpdateBulkCommandPost(SqlBulkCopy __instance, ref string __result)
		{
			int index = __result.IndexOf('(');
			// The table name is the text from a fixed offset of 12 up to the character before the
			// first '(', and is used as the lookup key into the script cache, so the command must
			// keep that shape.
			var tableName = __result.Substring(12, index - 13);
			string orderByClause = scriptCache.ScriptOrderByUsingClusteredIndex(tableName, out bool clusteredColumnIsComputed);
			if (!clusteredColumnIsComputed && orderByClause.Length > 0)
			{
				// Drops the command's final ')' and closes it again after the hint: a command
				// ending "(A)" becomes "(A, ORDER(c))".
				__result = __result.Substring(0, __result.Length - 1) + ", ORDER(" + orderByClause + "))";
			}

			if (LogTargetCalls != null)
			{
				// Locks on the shared path string, the same lock ExecuteSql takes, so writes from
				// parallel workers do not interleave.
				lock (LogTargetCalls)
				{
					File.AppendAllText(LogTargetCalls, __result + Environment.NewLine + GoSeparator + Environment.NewLine);
				}
			}
		}

		/// <summary>
		/// Sets the defaults of 100000 rows per regular batch, 1000 per BLOB batch and record
		/// counts on, then reads SchemaMapping.xml if it is present.
		/// </summary>
		public DatabaseCopier(bool allowAlter)
		{
			AllowAlter = allowAlter;
			// Setting up the default settings
			this.RegularBatchCount = 100 * 1000;
			this.BLOBBatchCount = 1000;
			this.ProvideRecordCount = true;
			this.LoadSchemaMapping();
		}

		/// <summary>
		/// The full copy runs only when every database-level create flag is set. If any flag is
		/// cleared, only tables are processed and sourceDb is not loaded here, so the trigger and
		/// full-text steps in CreateAndCopyTable are skipped as well.
		/// </summary>
		public void CopyDatabase(IFilter filterClause)
		{
			if (!filterClause.DatabaseLevelFilter.CreateFullTextCatalog || !filterClause.DatabaseLevelFilter.CreateFullTextStopList ||
				!filterClause.DatabaseLevelFilter.CreateProcedure || !filterClause.DatabaseLevelFilter.CreateSchema || !filterClause.DatabaseLevelFilter.CreateUDF ||
				!filterClause.DatabaseLevelFilter.CreateUDTs || !filterClause.DatabaseLevelFilter.CreateUser || !filterClause.DatabaseLevelFilter.CreateViews)
			{
				this.CreateAndCopyTable(filterClause);
				return;
			}

			// Null when the connection string's database is not among the server's databases.
			this.sourceDb = DatabaseCopier.GetDatabaseInstance(this.SourceConnectionString);

			List<UserDefinedFunction> independent = null;
			List<UserDefinedFunction> dependent = null;

			// Users come before schemas because, below compatibility level 90, schemas are created
			// from the user list.
			this.CreateUserObjects(filterClause);
			if (this.sourceDb.CompatibilityLevel >= CompatibilityLevel.Version90)
			{
				this.CreateSchemaObjects(filterClause);
			}
			else
			{
				this.CreateSchemaObjectsFromUserObject(filterClause);
			}

			this.CreateFullTextCatalog(filterClause);
			this.CreateFullTextStopList(filterClause);
			this.CreateUserDefinedDataType(filterClause);

			// Functions whose dependency walk reaches a table are created after the tables, and
			// the rest before them. When CreateUDF is off both lists are null;
			// CreateUserDefinedFunctions returns before reading them in that case.
			this.GetUserDefinedFunctionSeperateList(filterClause, out independent, out dependent, this.AllowAlter);
			this.CreateUserDefinedFunctions(filterClause, independent);

			this.CreateAndCopyTable(filterClause);
			this.CreateUserDefinedFunctions(filterClause, dependent);

			// Procedures and views come last, after the tables and functions have been created.
			this.CreateStoredProcedures(filterClause, this.AllowAlter);
			this.CreateUserDefinedViews(filterClause, this.AllowAlter);
		}

		/// <summary>
		/// Builds an SMO Server over a new connection and returns the database whose name matches
		/// the connection's database, compared case-insensitively, or null if none matches.
		/// SetDefaultInitFields(true) makes SMO load every property when it fetches objects.
		/// </summary>
		private static Database GetDatabaseInstance(string connStrServerDB)
		{
			var connection = new Microsoft.Data.SqlClient.SqlConnection(connStrServerDB);
			string databaseName = connection.Database;
			var serverConnection = new Microsoft.SqlServer.Management.Common.ServerConnection(connection);
			var server = new Server(serverConnection);
			server.SetDefaultInitFields(true);

			Database database = null;
			foreach (Database db in server.Databases)
			{
				if (string.Compare(db.Name, databaseName, StringComparison.OrdinalIgnoreCase) == 0)
				{
					database = db;
					break;
				}
			}
			return database;
		}

		/// <summary>
		/// Reads SchemaMapping.xml from the current directory and keeps only its first table, whose
		/// Original and New columns map source schema names to target names. A missing file, or a
		/// file with no table, leaves schemaMapping null, which disables every mapping step.
		/// </summary>
		private void LoadSchemaMapping()
		{
			if (File.Exists("SchemaMapping.xml"))
			{
				var objDataset = new DataSet();
				objDataset.ReadXml("SchemaMapping.xml");
				if (objDataset.Tables.Count > 0)
				{
					this.schemaMapping = objDataset.Tables[0];
				}
			}
		}

		private static bool IsObjectSchemaValid(Database db, string schemaName)
		{
			if (db.CompatibilityLevel >= CompatibilityLevel.Version90)
			{
				return db.Schemas.Contains(schemaName);
			}

			// In lower compatiblity database user replaces the schema
			return db.Users.Contains(schemaName);
		}

		private void CreateFullTextCatalog(IFilter filterClause)
		{
			if (!filterClause.DatabaseLevelFilter.CreateFullTextCatalog)
			{
				return;
			}

			// Catalogs are created only when full-text is enabled on the source; Execute drops
			// each catalog if present and recreates it.
			if (this.sourceDb.IsFullTextEnabled)
			{
				foreach (FullTextCatalog ftCatalog in this.sourceDb.FullTextCatalogs)
				{
					this.Execute(ftCatalog, filterClause);
					DatabaseCopier.DisplayProgressUpdate(ftCatalog, "Full text Catalog", "Created");
				}
			}
		}

		private void CreateFullTextStopList(IFilter filterClause)
		{
			if (!filterClause.DatabaseLevelFilter.CreateFullTextStopList)
			{
				return;
			}

			// Stop lists exist only from compatibility level 100, so older sources skip this step.
			if (this.sourceDb.CompatibilityLevel >= CompatibilityLevel.Version100)
			{
				foreach (FullTextStopList ftStopList in this.sourceDb.FullTextStopLists)
				{
					this.Execute(ftStopList, filterClause);
					DatabaseCopier.DisplayProgressUpdate(ftStopList, "Full text Stop List", "Created");
				}
			}
		}

		/// <summary>
		/// Creates schemas for sources at compatibility level 90 and above. System schemas and any
		/// schema listed as Original in the mapping are not created under their source name. A
		/// failure on one schema is logged and the loop moves on.
		/// </summary>
		private void CreateSchemaObjects(IFilter filterClause)
		{
			if (!filterClause.DatabaseLevelFilter.CreateSchema)
			{
				return;
			}

			Logger.WriteLines("Source Server Compatibility Version is " + this.sourceDb.CompatibilityLevel.ToString(),
				"Source Server Version is " + this.sourceDb.Version.ToString(CultureInfo.InvariantCulture), "");

			// Built-in principals and schemas present in every database, which must not be
			// scripted.
			string[] knownSchemas = new string[] {"db_accessadmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_ddladmin", "db_denydatareader", "db_denydatawriter", "db_owner", "db_securityadmin", "dbo", "guest", "INFORMATION_SCHEMA", "sys"};

			if (this.sourceDb.CompatibilityLevel >= CompatibilityLevel.Version90)
			{
				foreach (Schema schema in this.sourceDb.Schemas)
				{
					try
					{
						// Do not create system schemas
						if (knownSchemas.Contains(schema.Name))
						{
							continue;
						}

						if (this.schemaMapping != null)
						{
							var sourceSchemaName = schema.Name;
							var schemaMapRow = this.schemaMapping.Select("Original = '" + sourceSchemaName + "'");
							// A match means this schema's objects are rewritten to the mapping's
							// New schema, so the source schema itself is not created.
							if (schemaMapRow.Length > 0)
							{
								continue;
							}
						}

						this.Execute(schema, filterClause);
						DatabaseCopier.DisplayProgressUpdate(schema, "Schema", "Created");
					}
					catch (Exception ex)
					{
						this.LogError(ex, schema);
					}
				}
			}
		}

		/// <summary>
		/// Below compatibility level 90, users stand in for schemas, so a dbo-owned schema is
		/// created for each non-system user that is not in the mapping.
		/// </summary>
		private void CreateSchemaObjectsFromUserObject(IFilter filterClause)
		{
			if (!filterClause.DatabaseLevelFilter.CreateSchema)
			{
				return;
			}

			Logger.WriteLines("Source Server Compatibility Version is " + this.sourceDb.CompatibilityLevel.ToString(),
				"Source Server Version is " + this.sourceDb.Version.ToString(CultureInfo.InvariantCulture), "");

			if (this.sourceDb.CompatibilityLevel < CompatibilityLevel.Version90)
			{
				var sbSch = new StringBuilder();
				// Placeholders: {0} is the name as a string literal with quotes doubled, {1} is
				// the owner, and {2} is the name as an identifier with ']' doubled, then quotes
				// doubled because it sits inside the N'...' text given to sp_executesql. For a
				// user named a]b'c, {0} is a]b''c and {2} is a]]b''c.
				sbSch.AppendLine("IF NOT EXISTS (SELECT * FROM sys.schemas WHERE name = N'{0}')");
				sbSch.AppendLine("EXEC sys.sp_executesql N'CREATE SCHEMA [{2}] AUTHORIZATION [{1}]'");

				foreach (User schema in this.sourceDb.Users)
				{
					try
					{
						// Do not create system schemas
						if (schema.IsSystemObject)
						{
							continue;
						}

						if (this.schemaMapping != null)
						{
							var sourceSchemaName = schema.Name;
							var schemaMapRow = this.schemaMapping.Select("Original = '" + sourceSchemaName + "'");
							if (schemaMapRow.Length > 0)
							{
								continue;
							}
						}

						var script = string.Format(CultureInfo.InvariantCulture, sbSch.ToString(), schema.Name.Replace("'", "''"), "dbo",
							schema.Name.Replace("]", "]]").Replace("'", "''"));
						this.ExecuteSql(schema, script);
						DatabaseCopier.DisplayProgressUpdate(schema, "Schema from users", "Created");
					}
					catch (Exception ex)
					{
						this.LogError(ex, schema);
					}
				}
			}
		}

		/// <summary>
		/// Builds one IF NOT EXISTS ... CREATE SCHEMA statement per distinct name, with the same
		/// quoting as CreateSchemaObjectsFromUserObject, and runs them all as a single batch with
		/// no GO. An empty input leaves the builder empty, and nothing is executed.
		/// </summary>
		private void CreateMissingSchemaScripts(IEnumerable<string> schemas)
		{
			var builder = new StringBuilder();

			foreach (var schema in schemas.Distinct())
			{
				builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "IF NOT EXISTS (SELECT * FROM sys.schemas WHERE name = N'{0}')" +
						"  EXEC sys.sp_executesql N'CREATE SCHEMA [{2}] AUTHORIZATION [{1}]';", schema?.Replace("'", "''"), "dbo",
						schema?.Replace("]", "]]").Replace("'", "''")));
			}

			if (builder.Length > 0)
			{
				this.ExecuteSql(string.Empty, string.Empty, "schemas", builder.ToString());
			}
		}

		/// <summary>
		/// For each non-system user not in the mapping, the script creates a user for a login of
		/// the same name if master.sys.syslogins has one, and otherwise a user without login. The
		/// default schema is dbo either way, and nothing happens if the principal already exists on
		/// the target.
		/// </summary>
		private void CreateUserObjects(IFilter filterClause)
		{
			if (!filterClause.DatabaseLevelFilter.CreateUser)
			{
				return;
			}

			foreach (User userObject in this.sourceDb.Users)
			{
				try
				{
					// Do not create system users
					if (userObject.IsSystemObject)
					{
						continue;
					}

					if (this.schemaMapping != null)
					{
						var sourceSchemaName = userObject.Name;
						var schemaMapRow = this.schemaMapping.Select("Original = '" + sourceSchemaName + "'");
						if (schemaMapRow.Length > 0)
						{
							continue;
						}
					}

					// Two escapings: literalName goes into N'...' string literals, identifierName
					// into [...] identifiers.
					var literalName = userObject.Name.Replace("'", "''");
					var identifierName = userObject.Name.Replace("]", "]]");

					var script = new StringBuilder();

					script.AppendLine(string.Format(CultureInfo.InvariantCulture, "IF NOT EXISTS (SELECT * FROM sys.database_principals WHERE name = N'{0}') BEGIN", literalName));
					script.AppendLine(string.Format(CultureInfo.InvariantCulture, "\tIF EXISTS (SELECT * FROM master.sys.syslogins where name = N'{0}')", literalName));
					script.AppendLine(string.Format(CultureInfo.InvariantCulture, "\t\tCREATE USER [{0}] FOR LOGIN [{0}] WITH DEFAULT_SCHEMA=[dbo]", identifierName));
					script.AppendLine("\tELSE");
					script.AppendLine(string.Format(CultureInfo.InvariantCulture, "\t\tCREATE USER [{0}] WITHOUT LOGIN WITH DEFAULT_SCHEMA=[dbo]", identifierName));
					script.AppendLine("END");
					script.AppendLine(DatabaseCopier.GoSeparator);

					this.ExecuteSql(userObject, script.ToString());
					DatabaseCopier.DisplayProgressUpdate(userObject, "User", "Created");
				}
				catch (Exception ex)
				{
					this.LogError(ex, userObject);
				}
			}
		}

		/// <summary>
		/// Keeps the order of the list it is given. System functions are skipped, and a failure on
		/// one function is logged without stopping the rest.
		/// </summary>
		private void CreateUserDefinedFunctions(IFilter filterClause, List<UserDefinedFunction> sortedDependencyList)
		{
			if (!filterClause.DatabaseLevelFilter.CreateUDF)
			{
				return;
			}

			foreach (UserDefinedFunction varUserDefinedFunction in sortedDependencyList)
			{
				try
				{
					// Skip system objects
					if (varUserDefinedFunction.IsSystemObject)
					{
						continue;
					}

					this.Execute(varUserDefinedFunction, filterClause);
					DatabaseCopier.DisplayProgressUpdate(varUserDefinedFunction, "UDF", "Created");
				}
				catch (Exception ex)
				{
					this.LogError(ex, varUserDefinedFunction);
				}
			}
		}

		private void CreateUserDefinedDataType(IFilter filterClause)
		{
			if (!filterClause.DatabaseLevelFilter.CreateUDTs)
			{
				return;
			}

			foreach (UserDefinedDataType varUserDefinedDataType in this.sourceDb.UserDefinedDataTypes)
			{
				try
				{
					this.Execute(varUserDefinedDataType, filterClause);
					DatabaseCopier.DisplayProgressUpdate(varUserDefinedDataType, "UDT", "Created");
				}
				catch (Exception ex)
				{
					this.LogError(ex, varUserDefinedDataType);
				}
			}
		}

		/// <summary>
		/// Collects every source table whose filter asks for creation, data or either kind of
		/// index, makes sure their schemas exist on the target, and queues them largest
		/// DataSpaceUsed first so the largest tables are picked up first. bytesToCopy counts only
		/// tables with CopyData and is the denominator of every progress percentage.
		/// </summary>
		private void CreateAndCopyTable(IFilter filterClause)
		{
			Logger.WriteLine("-- Evaluating filters...");

			var tableList = new List<TransferTableDetail>();
			var tableMetaList = new List<TableMetadata>();
			var schemas = new HashSet<string>();

			var dict = MetadataProvider.LoadTableMetadata(this.SourceConnectionString);

			foreach (var tbl in dict.Values)
			{
				var filter = filterClause.GetTableFilter(tbl.Schema, tbl.Name);
				if (filter.CreateTable || filter.CopyData || filter.CreateClusteredIndex || filter.CreateNonClusteredIndexes)
				{
					tableList.Add(new TransferTableDetail(tbl.Schema, tbl.Name, tbl.DataSpaceUsed));
					tableMetaList.Add(tbl);
					schemas.Add(tbl.Schema);
				}
			}

			this.CreateMissingSchemaScripts(schemas);

			var orderedList = tableList.OrderByDescending(t => t.DataSpaceUsed);
			// Example: tables of 800, 150 and 50 bytes with CopyData on only the first two give
			// 950.
			this.bytesToCopy =
				orderedList
					.Sum(t => filterClause.GetTableFilter(t.SourceSchemaName, t.SourceTableName).CopyData ? t.DataSpaceUsed : 0);
			this.bytesCopied = 0;

			var processQueue = new Queue<TransferTableDetail>(orderedList);

			if (this.NumberOfThreads == 0)
			{
				// Writes the default back into the property, so a later call on the same instance
				// keeps 5.
				this.NumberOfThreads = 5;
			}

			Logger.WriteLine("-- Filter Generation Completed");

			// The target's indexes as they stand before any table of this run is created, so the
			// workers' post-copy step sees every table created now as new, whichever finishes first.
			MetadataProvider.LoadIndexMetadata(this.TargetConnectionString);

			// Blocks until the queue is empty and every worker has signalled.
			this.ProcessQueue(processQueue, filterClause);

			// Foreign keys are added only after all workers finish, so every referenced table
			// exists by then. Triggers and full-text indexes need SMO Table objects, which exist
			// only when CopyDatabase loaded sourceDb.
			foreach (var tbl in tableMetaList)
			{
				this.CreateForeignKeys(tbl, filterClause, true);
				if (this.sourceDb != null)
				{
					var table = this.sourceDb.Tables[MetadataProvider.RemoveQuote(tbl.Name), MetadataProvider.RemoveQuote(tbl.Schema)];
					this.CreateTriggers(table, filterClause);
					this.CreateFullTextIndexes(table, filterClause);
				}
			}
		}

		/// <summary>
		/// Starts NumberOfThreads thread-pool workers on the same queue, each with its own
		/// AutoResetEvent and its own Index slot in NotCommitedProgress, then waits on all the
		/// events.
		/// </summary>
		private void ProcessQueue(Queue<TransferTableDetail> processQueue, IFilter filterClause)
		{
			var handles = new List<WaitHandle>();

			// One uncommitted-byte counter per worker, recreated on every call.
			this.NotCommitedProgress = new long[this.NumberOfThreads];

			for (int i = 0; i < this.NumberOfThreads; i++)
			{
				var handle = new AutoResetEvent(false);
				handles.Add(handle);

				var arg = new AsyncOperationParameter
				{
					EventHandle = handle,
					ProcessQueue = processQueue,
					FilterClause = filterClause,
					Parent = this,
					Index = i
				};

				ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessTableAsync), arg);
			}

			// Wait until all threads complete
			WaitHandle.WaitAll(handles.ToArray());
		}

		/// <summary>
		/// Worker loop: takes one table at a time under a lock on the shared queue, and sets its
		/// event and exits when the queue is empty. Per table, it fills the transfer details from
		/// source metadata and the filter, creates the table and clustered index if asked, copies
		/// the rows, then adds nonclustered indexes and checks. The create, copy and post-copy
		/// phases each catch and log their own exceptions, so one failing table does not stop the
		/// worker.
		/// </summary>
		private void ProcessTableAsync(object state)
		{
			var arg = state as AsyncOperationParameter;

			var processQueue = arg.ProcessQueue;
			var filterClause = arg.FilterClause;

			TransferTableDetail tbl = null;

			var metasDict = MetadataProvider.LoadTableMetadata(SourceConnectionString);

			while (true)
			{
				lock (processQueue)
				{
					if (processQueue.Count > 0)
					{
						tbl = processQueue.Dequeue();
					}
					else
					{
						arg.EventHandle.Set();
						break;
					}
				}

				// Schema and table, each passed through MetadataProvider.RemoveQuote and joined by
				// a dot; this is the key format of the metadata dictionaries, also used by
				// TableContainsLargeBLOBData.
				var qualifiedTableName = $"{MetadataProvider.RemoveQuote(tbl.SourceSchemaName)}.{MetadataProvider.RemoveQuote(tbl.SourceTableName)}";

				var metadata = metasDict[qualifiedTableName];
				var tableFilter = filterClause.GetTableFilter(tbl.SourceSchemaName, tbl.SourceTableName);

				tbl.TotalRecords = metadata.RowCount;
				tbl.Select = tableFilter.Select;
				tbl.FilterCriteria = tableFilter.Where;
				tbl.KeepIdentity = tableFilter.KeepIdentity;
				tbl.KeepNulls = tableFilter.KeepNulls;
				// The same clustered-index ordering the bulk-copy postfix sends as the ORDER hint.
				tbl.OrderBy = scriptCache.ScriptOrderByUsingClusteredIndex(metadata, out var _);

				// When the filter has no explicit Select, every non-computed column is listed in
				// bracketed form, because computed columns cannot be inserted; columns Id, Name
				// and a computed Total give "[Id], [Name]".
				if (tbl.Select == null)
				{
					StringBuilder sbSelect = new StringBuilder();
					foreach (ColumnMetadata col in metadata.Columns)
					{
						if (!col.IsComputed)
						{
							if (sbSelect.Length > 0)
								sbSelect.Append(", ");
							sbSelect.Append("[" + col.Name + "]");
						}
					}

					tbl.Select = sbSelect.ToString();
				}

				// Create Table
				if (tableFilter.CreateTable)
				{
					try
					{
						var targetMetasDict = MetadataProvider.LoadTableMetadata(TargetConnectionString);

						// A table that already exists on the target is recreated only when the filter
						// drops it. Otherwise it only gets a clustered index if it has none (a heap has no index at all).
						if (tableFilter.DropTable || !targetMetasDict.TryGetValue(qualifiedTableName, out var existingMeta))
						{
							// The clustered index is added right after the table and its defaults,
							// before any rows arrive.
							this.ExecuteTable(metadata, filterClause, tableFilter);
							DatabaseCopier.DisplayProgressUpdate(metadata, "Table", "Created");

							this.CreateClusteredIndexes(metadata, filterClause);
						}
						else // Clustered indexes are important especially in performance
						{
							// A table id missing from the index metadata has no indexes at all, so
							// it needs a clustered index just like a table whose indexes are all
							// nonclustered.
							if (!MetadataProvider.LoadIndexMetadata(TargetConnectionString).TryGetValue(existingMeta.Id, out var idxMeta)
								|| !idxMeta.Any(t => t.IsClustered))
							{
								CreateClusteredIndexes(metadata, filterClause);
							}
						}
					}
					catch (Exception ex)
					{
						this.LogError(ex, metadata);
					}
				}

				// Copy Data
				if (tableFilter.CopyData)
				{
					try
					{
						DatabaseCopier.DisplayProgressUpdate(metadata, "Table " + tbl.TotalRecords.ToString("n0").PadLeft(15) + " Rows ", "Copying " + tbl.FilterCriteria);

						// The transfer calls this with the bytes the current table has moved but
						// not yet committed. It stores them in this worker's slot under a lock on
						// the copier, the same lock Manager_TableDataTransferProgressEvent takes,
						// and returns the bytes of tables already finished.
						tbl.UpdateNotCommitedProgress = (bytesCopiedForTable) =>
						{
							lock (arg.Parent)
							{
								arg.Parent.NotCommitedProgress[arg.Index] = bytesCopiedForTable;
							}

							return bytesCopied;
						};

						var result = this.TransferDataToTarget(tbl, tableFilter.CreateNonClusteredIndexes);

						// The table counts as copied only now; the atomic add returns the new
						// running total, which feeds this table's final percentage.
						var curBytesCopied = Interlocked.Add(ref bytesCopied, tbl.DataSpaceUsed);

						if (tbl.RecordTransferred > -1)
						{
							// With 1000 bytes to copy, 400 committed and another worker holding
							// 100 uncommitted, 50% is shown. This worker's slot is cleared first,
							// so bytes now in bytesCopied are not counted twice.
							long sum = 0;

							lock (arg.Parent)
							{
								arg.Parent.NotCommitedProgress[arg.Index] = 0;
								sum = arg.Parent.NotCommitedProgress.Sum();
							}

							// Shows "copied / total" only when the transferred count differs from
							// the source row count.
							DatabaseCopier.DisplayProgressUpdate(metadata,
								"Table " + result.RecordTransferred.ToString("n0", CultureInfo.InvariantCulture).PadLeft(15)
								+ (result.RecordTransferred != result.TotalRecords ? " / " + result.TotalRecords.ToString("n0", CultureInfo.InvariantCulture) : "") + " Rows " + result.GetAvgMBps(),
								"Copied",
								100.0 * (curBytesCopied + sum) / this.bytesToCopy);
						}
					}
					catch (Exception ex)
					{
						// The error is logged and swallowed so the worker moves on; the post-copy
						// step below still runs if RecordTransferred is above -1.
						var sb = new StringBuilder();
						sb.AppendLine("DATA TRANSFER ERROR");

						sb.AppendLine("Database: " + metadata.Database);
						sb.AppendLine("Schema: " + metadata.Schema);
						sb.AppendLine("InstanceName: " + metadata.Name);
						sb.AppendLine("InstanceType: Table");

						sb.AppendLine("INNER EXCEPTION");
						sb.AppendLine(ex.ToString());
						sb.AppendLine("END DATA TRANSFER ERROR");

						Logger.LogError(sb.ToString());
					}
				}

				// Apply NCI, Foreign keys, Constraints, Triggers etc.
				if (tbl.RecordTransferred > -1)
				{
					try
					{
						// Reloaded, so a table this run has just created is found.
						var targetTableMetasDict = MetadataProvider.ReLoadTableMetadata(TargetConnectionString);
						// Index metadata comes from the same LoadIndexMetadata used before the
						// queue started, not from a reload.
						var targetIndexMetasDict = MetadataProvider.LoadIndexMetadata(TargetConnectionString);
						var targetTableMeta = targetTableMetasDict[qualifiedTableName];

						var targetTableId = targetTableMeta.Id;
						// Original idx count can be 0, only check target

						if (!targetIndexMetasDict.TryGetValue(targetTableId, out var targetIndexMetas) ||
							!targetIndexMetas.Any(t => !t.IsClustered))
						{
							CreateNonClusteredIndexes(metadata, filterClause);
						}

						if (!targetIndexMetasDict.ContainsKey(targetTableId))
						{
							CreateConstraints(metadata, filterClause);
						}
					}
					catch (Exception ex)
					{
						var sb = new StringBuilder();
						sb.AppendLine("DATA TRANSFER ERROR");

						sb.AppendLine("Database: " + metadata.Database);
						sb.AppendLine("Schema: " + metadata.Schema);
						sb.AppendLine("InstanceName: " + metadata.Name);
						sb.AppendLine("InstanceType: Table");

						sb.AppendLine("INNER EXCEPTION");
						sb.AppendLine(ex.ToString());
						sb.AppendLine("END DATA TRANSFER ERROR");

						Logger.LogError(sb.ToString());
					}
				}
			}
		}

		/// <summary>
		/// addIfExists is passed through to the script cache. The foreign-key script is generated
		/// twice, once to test for an empty result and once to execute; fkCount from the second
		/// call is the count shown.
		/// </summary>
		private void CreateForeignKeys(TableMetadata tbl, IFilter filterClause, bool addIfExists)
		{
			if (!filterClause.GetTableFilter(tbl.Schema, tbl.Name).CreateForeignKeys)
			{
				return;
			}

			try
			{
				if (!string.IsNullOrEmpty(scriptCache.ScriptForeignKeys(tbl, addIfExists, out var fkCount)))
				{
					this.ExecuteSql(tbl,
						scriptCache.ScriptForeignKeys(tbl, addIfExists, out fkCount), "ForeignKeys");
					DatabaseCopier.DisplayProgressUpdate(tbl, "FK (" + fkCount.ToString(CultureInfo.InvariantCulture) + ")", "Created");
				}
			}
			catch (Exception ex)
			{
				this.LogError(ex, tbl);
			}
		}

		private void CreateConstraints(TableMetadata tbl, IFilter filterClause)
		{
			if (!filterClause.GetTableFilter(tbl.Schema, tbl.Name).CreateConstraints)
			{
				return;
			}

			try
			{
				// An empty checks script is not run; ExecuteSql only notes it in the call log.
				this.ExecuteSql(tbl, scriptCache.ScriptTableChecks(tbl), "Checks");
				DatabaseCopier.DisplayProgressUpdate(tbl, "Check", "Created");
			}
			catch (Exception ex)
			{
				this.LogError(ex, tbl);
			}
		}

		/// <summary>
		/// Scripts the clustered index with the index-and-key options; an empty script runs
		/// nothing.
		/// </summary>
		private void CreateClusteredIndexes(TableMetadata tbl, IFilter filterClause)
		{
			if (!filterClause.GetTableFilter(tbl.Schema, tbl.Name).CreateClusteredIndex)
			{
				return;
			}

			try
			{
				var options = DatabaseCopier.GetScriptingOptionsByType(typeof(Index));

				var script = scriptCache.ScriptClusteredIndex(options, tbl);

				if (!string.IsNullOrEmpty(script))
				{
					DatabaseCopier.DisplayProgressUpdate(tbl, "Cluster index ", "Creating");
					this.ExecuteSql(tbl, script, "ClusteredIndex");
					DatabaseCopier.DisplayProgressUpdate(tbl, "Cluster index ", "Created");
				}
			}
			catch (Exception ex)
			{
				this.LogError(ex, tbl);
			}
		}

		/// <summary>
		/// Creates all Non-Clustered Indexes for the given table metadata
		/// </summary>
		/// <param name="tbl">given table metadata</param>
		/// <param name="filterClause">based on this filter clause, creation of indexes will be checked</param>
		private void CreateNonClusteredIndexes(TableMetadata tbl, IFilter filterClause)
		{
			if (!filterClause.GetTableFilter(tbl.Schema, tbl.Name).CreateNonClusteredIndexes)
			{
				return;
			}

			// Each index script gets its own ExecuteSql call, so a failing index is logged and the
			// next one is still tried; the counter starts at 1 for the "i/n" display.
			string[] scripts = scriptCache.ScriptCreateNonClusteredIndexesFromPackage(tbl, true);

			for (var i = 1; i <= scripts.Length; ++i)
			{
				try
				{
					DatabaseCopier.DisplayProgressUpdate(tbl, "NC index (" + i.ToString(CultureInfo.InvariantCulture) + "/" + scripts.Length.ToString(CultureInfo.InvariantCulture) + ")", "Creating");
					this.ExecuteSql(tbl, scripts[i - 1], "NonClusteredIndex(" + i.ToString() + ")");
					DatabaseCopier.DisplayProgressUpdate(tbl, "NC index (" + i.ToString(CultureInfo.InvariantCulture) + "/" + scripts.Length.ToString(CultureInfo.InvariantCulture) + ")", "Created");
				}
				catch (Exception ex)
				{
					this.LogError(ex, tbl);
				}
			}
		}

		/// <summary>
		/// Gated by the database-level view flag rather than a table filter; all of the view's
		/// indexes are scripted and run together.
		/// </summary>
		private void CreateViewIndexes(View view, IFilter filterClause)
		{
			if (!filterClause.DatabaseLevelFilter.CreateViews)
			{
				return;
			}

			try
			{
				this.ExecuteSql(view, scriptCache.ScriptAllViewIndexes(view));

				DatabaseCopier.DisplayProgressUpdate(view, "View Indexes", "Created");
			}
			catch (Exception ex)
			{
				this.LogError(ex, view);
			}
		}

		/// <summary>
		/// Takes SMO Table objects from sourceDb; a table without a full-text index does nothing.
		/// </summary>
		private void CreateFullTextIndexes(Table tbl, IFilter filterClause)
		{
			if (!filterClause.GetTableFilter(tbl.Schema, tbl.Name).CreateFulltextIndex)
			{
				return;
			}

			try
			{
				if (tbl.FullTextIndex != null)
				{
					this.Execute(tbl.FullTextIndex, filterClause);
					DatabaseCopier.DisplayProgressUpdate(tbl, "FT Index", "Created");
				}
			}
			catch (Exception ex)
			{
				this.LogError(ex, tbl.FullTextIndex);
			}
		}

		/// <summary>
		/// Serves both tables and views, since both derive from TableViewBase. Each trigger is
		/// dropped if present and recreated on its own, and a failure on one does not stop the
		/// others.
		/// </summary>
		private void CreateTriggers(TableViewBase tbl, IFilter filterClause)
		{
			if (!filterClause.GetTableFilter(tbl.Schema, tbl.Name).CreateTriggers)
			{
				return;
			}

			TriggerCollection tblTrigger;

			// Load the triggers while holding the SMO lock
			lock (PreloadedScripts.smoLock)
			{
				tblTrigger = tbl.Triggers;
				// The empty loop only enumerates the collection, which makes SMO fetch the
				// triggers while smoLock is held; the second loop then runs the scripts outside
				// the lock.
				foreach (Trigger t in tblTrigger)
				{
				}
			}

			foreach (Trigger t in tblTrigger)
			{
				try
				{
					this.Execute(t, filterClause);
					DatabaseCopier.DisplayProgressUpdate(tbl, "Triggers", "Created");
				}
				catch (Exception ex)
				{
					this.LogError(ex, t);
				}
			}
		}

		private void CreateStoredProcedures(IFilter filterClause, bool allowAlter)
		{
			if (!filterClause.DatabaseLevelFilter.CreateProcedure)
			{
				return;
			}

			// SP dependency analysis
			var tempSPList = this.GetSortedDependencyList<StoredProcedure>(this.sourceDb.StoredProcedures, filterClause, allowAlter);

			// Schemas of the ordered procedures are created first, so each CREATE finds its
			// schema.
			this.CreateMissingSchemaScripts(tempSPList.Select(t => t.Schema));

			// Procedures are created in the order GetSortedDependencyList returns; system objects
			// are skipped and failures are logged per item.
			foreach (var varItem in tempSPList)
			{
				try
				{
					// Do not create system objects!
					if (varItem.IsSystemObject)
						continue;

					this.Execute(varItem, filterClause);
					DatabaseCopier.DisplayProgressUpdate(varItem, "SP", "Created");
				}
				catch (Exception ex)
				{
					this.LogError(ex, varItem);
				}
			}
		}

		private void CreateUserDefinedViews(IFilter filterClause, bool allowAlter)
		{
			if (!filterClause.DatabaseLevelFilter.CreateViews)
			{
				return;
			}

			// View dependency analysis
			var tempViewList = this.GetSortedDependencyList<View>(this.sourceDb.Views, filterClause, allowAlter);

			this.CreateMissingSchemaScripts(tempViewList.Select(t => t.Schema));

			foreach (View varView in tempViewList)
			{
				try
				{
					// Do not create system objects
					if (varView.IsSystemObject)
						continue;

					this.Execute(varView, filterClause);
					DatabaseCopier.DisplayProgressUpdate(varView, "View", "Created");

					// After the view itself, its triggers and indexes follow, each only when the
					// view reports having them.
					if (varView.HasAfterTrigger || varView.HasDeleteTrigger || varView.HasInsertTrigger || varView.HasInsteadOfTrigger || varView.HasUpdateTrigger)
					{
						this.CreateTriggers(varView, filterClause);
					}

					if (varView.HasIndex)
					{
						this.CreateViewIndexes(varView, filterClause);
					}
				}
				catch (Exception ex)
				{
					this.LogError(ex, varView);
				}
			}
		}

		/// <summary>
		/// Reorders the list into the parent-first order of SMO's DependencyWalker, so an object
		/// comes after what it depends on. Items are moved out of the passed list as they are
		/// found, so the caller's list changes, and an item the walk does not report is left out of
		/// the result. With zero or one item, or if the walk throws, the list is returned
		/// unchanged.
		/// </summary>
		private List<T> GetSortedDependencyMap<T>(List<T> collection) where T : ScriptSchemaObjectBase
		{
			Logger.WriteLine("Building dependency map for " + typeof(T).Name + "s at "
						+ DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff", CultureInfo.InvariantCulture));

			if (collection.Count <= 1)
			{
				return collection;
			}

			var typeName = typeof(T).Name;
			var sortedCollection = new List<T>();
			DependencyCollection dc = null;

			try
			{
				var dependencyWalker = new DependencyWalker(this.sourceDb.Parent);
				var urnCollection = new UrnCollection();

				foreach (T item in collection)
				{
					urnCollection.Add(item.Urn);
				}

				var tree = dependencyWalker.DiscoverDependencies(urnCollection, DependencyType.Parents);

				dc = dependencyWalker.WalkDependencies(tree);
			}
			catch (Exception ex)
			{
				this.LogError(ex, this.sourceDb);
				return collection;
			}

			if (dc != null)
			{
				foreach (var node in dc)
				{
					// Urn levels are Server, Database, then the object, so index 2 holds the
					// object's type name and its Schema and Name filter attributes. Nodes of other
					// types, such as tables a view reads, are passed over.
					var dependencyType = node.Urn.XPathExpression[2].Name;
					var dependencySchema = node.Urn.XPathExpression[2].GetAttributeFromFilter("Schema");
					var dependencyName = node.Urn.XPathExpression[2].GetAttributeFromFilter("Name");

					if (dependencyType == typeName)
					{
						var index = collection.FindIndex(t => t.Schema == dependencySchema && t.Name == dependencyName);
						if (index > -1)
						{
							var item = collection[index];

							collection.RemoveAt(index);
							sortedCollection.Add(item);
						}
					}
				}
			}

			return sortedCollection;
		}

		/// <summary>
		/// A function counts as "dependent" (created after the tables) when its dependency walk
		/// reaches any table. Every other function goes to "independent". Both lists keep the
		/// dependency order.
		/// </summary>
		private List<UserDefinedFunction> GetUserDefinedFunctionSeperateList(IFilter filterClause, out List<UserDefinedFunction> independent
			, out List<UserDefinedFunction> dependent, bool allowAlter)
		{
			if (!filterClause.DatabaseLevelFilter.CreateUDF)
			{
				independent = null;
				dependent = null;
				return null;
			}

			List<UserDefinedFunction> sortedDependencyList = this.GetSortedDependencyList<UserDefinedFunction>(this.sourceDb.UserDefinedFunctions, filterClause, allowAlter);

			Logger.WriteLine("Seperating table dependent on user defined functions");

			independent = new List<UserDefinedFunction>();
			dependent = new List<UserDefinedFunction>();
			DependencyWalker dependencyWalker = new DependencyWalker(this.sourceDb.Parent);
			// The urnCollection holds one function at a time and is cleared at the end of each
			// pass, so each walk covers only that function and its parents.
			UrnCollection urnCollection = new UrnCollection();
			foreach (UserDefinedFunction varUserDefinedFunction in sortedDependencyList)
			{
				urnCollection.Add(varUserDefinedFunction.Urn);
				DependencyTree tree = dependencyWalker.DiscoverDependencies(urnCollection, DependencyType.Parents);
				DependencyCollection dependencyCollection = dependencyWalker.WalkDependencies(tree);
				foreach (DependencyCollectionNode node in dependencyCollection)
				{
					if (node.Urn.XPathExpression[2].Name == "Table")
					{
						dependent.Add(varUserDefinedFunction);
						break;
					}
				}
				// A function reached by no Table node falls into the independent list.
				if (!dependent.Contains(varUserDefinedFunction))
				{
					independent.Add(varUserDefinedFunction);
				}
				urnCollection.Clear();
			}
			return sortedDependencyList;
		}

		/// <summary>
		/// Wraps the error with the object's schema and name when the SMO object has them, falling
		/// back to its ToString text, or uses empty fields when instance is null.
		/// </summary>
		private void LogError(Exception ex, IScriptable instance)
		{
			SchemaTransferException stex = null;

			if (instance != null)
			{
				stex = new SchemaTransferException(string.Empty,
					(instance as ScriptSchemaObjectBase)?.Schema ?? string.Empty,
					(instance as ScriptNameObjectBase)?.Name ?? ((instance == null) ? string.Empty : instance.ToString()),
					instance.GetType(), string.Empty, ex);
			}
			else
			{
				stex = new SchemaTransferException(string.Empty, string.Empty, string.Empty, string.Empty,
					string.Empty, ex);
			}

			this.LogError(stex);
		}

		private void LogError(Exception ex, TableMetadata tbl)
		{
			LogError(new SchemaTransferException(string.Empty, tbl.Schema, tbl.Name,
					string.Empty,
					string.Empty, ex));
		}

		/// <summary>
		/// Adds the source database name when one is loaded, and logs only the exception message.
		/// </summary>
		private void LogError(SchemaTransferException stex)
		{
			if (this.sourceDb != null)
			{
				stex.DatabaseName = this.sourceDb.Name;
			}

			Logger.LogError(stex.Message);
		}

		/// <summary>
		/// Schema objects get a "[schema].[name]" title; other SMO objects use their ToString text.
		/// </summary>
		private static void DisplayProgressUpdate(NamedSmoObject sqlObject, string message, string status)
		{
			string title;

			if (sqlObject is ScriptSchemaObjectBase scriptSchemaObject)
			{
				title = "[" + scriptSchemaObject.Schema + "].[" + scriptSchemaObject.Name + "]";
			}
			else
			{
				title = "[" + sqlObject + "]";
			}
			Logger.WriteProgressUpdate(title, message, status);
		}

		public static void DisplayProgressUpdate(TableMetadata tableMetadata, string message, string status)
		{
			Logger.WriteProgressUpdate("[" + tableMetadata.Schema + "].[" + tableMetadata.Name + "]", message, status);
		}

		public static void DisplayProgressUpdate(TableMetadata tableMetadata, string message, string status, double percentageComplete)
		{
			Logger.WriteProgressUpdate("[" + tableMetadata.Schema + "].[" + tableMetadata.Name + "]", message, status, percentageComplete);
		}

		public static void DisplayProgressUpdate(TransferTableDetail tableMetadata, string message, string status, double percentageComplete)
		{
			// Uses the target names, so a mapped table shows under its new schema.
			Logger.WriteProgressUpdate(tableMetadata.TargetSchemaName + "." + tableMetadata.TargetTableName, message, status, percentageComplete);
		}

		/// <summary>
		/// Copies the data from the source to target
		/// </summary>
		/// <param name="tbl">given table metadata</param>
		/// <param name="createNonClusteredIndexes">if a table should be considered when it is already filled up with values</param>
		/// <returns>transferred row count</returns>
		private TransferTableDetail TransferDataToTarget(TransferTableDetail tbl, bool createNonClusteredIndexes)
		{
			IDataSource source;

			var connectionInfo = ConnStringParser.GetConnectionInfo(this.SourceConnectionString);

			// Any provider other than "SqlServer" is read as Oracle; the target is always SQL
			// Server.
			if (connectionInfo.Provider == "SqlServer")
				source = Common.DataSourceFactory(ProviderType.SqlServer, this.SourceConnectionString, this.ProvideRecordCount);
			else
				source = Common.DataSourceFactory(ProviderType.Oracle, this.SourceConnectionString, this.ProvideRecordCount);

			source.CommandTimeout = this.InternalSourceCommandTimeout;

			IDataTarget target = Common.DataTargetFactory(ProviderType.SqlServer, this.TargetConnectionString, this.ProvideRecordCount);

			target.BatchCount = this.RegularBatchCount;

			// Regular database table
			if (this.TableContainsLargeBLOBData(tbl.TargetSchemaName, tbl.TargetTableName))
			{
				target.BatchCount = this.BLOBBatchCount;
			}

			Collection<TransferTableDetail> srcTables = new Collection<TransferTableDetail>();
			srcTables.Add(tbl);

			// Apply schema mapping
			if (this.schemaMapping != null)
			{
				var schemaMapRow = this.schemaMapping.Select("Original = '" + MetadataProvider.RemoveQuote(tbl.SourceSchemaName) + "'");
				if (schemaMapRow.Length > 0)
				{
					// Only the first matching row is used, and New is bracketed as given: Original
					// sales with New crm makes the target schema [crm].
					srcTables[0].TargetSchemaName = string.Format(CultureInfo.InvariantCulture, "[{0}]", schemaMapRow[0]["New"]);
				}
			}

			DataTransferManager transManager = new DataTransferManager();

			// With no filter, the target is emptied and reloaded in full; with a Where filter,
			// rows are added to what is already there.
			transManager.TruncateTargetBeforeUse = tbl.FilterCriteria == null;
			// Nonclustered indexes are dropped for the load when the filter will recreate them
			// after the copy.
			transManager.DropNonClusteredIndexes = createNonClusteredIndexes;

			transManager.TableDataTransferProgressEvent += this.Manager_TableDataTransferProgressEvent;

			return transManager.TransferData(source, target, srcTables)[0];
		}

		/// <summary>
		/// Handles the transfer's progress events: committed bytes plus every worker's uncommitted
		/// bytes give the running percentage, with the sum taken under the same lock workers hold
		/// when they update their slots.
		/// </summary>
		private void Manager_TableDataTransferProgressEvent(object sender, ProgressReportEventArgs e)
		{
			long sum = 0;

			lock (this)
			{
				sum = this.NotCommitedProgress.Sum();
			}

			DatabaseCopier.DisplayProgressUpdate(e.TableDetail, e.Message, "Copying", 100.0 * (this.bytesCopied + sum) / this.bytesToCopy);
		}

		/// <summary>
		/// True when any source column has an unbounded type: the large text, image and LOB types
		/// by name, or varchar, nvarchar and varbinary with MaxLength -1, which is how SQL Server
		/// reports (max). A table missing from the metadata returns false.
		/// </summary>
		internal bool TableContainsLargeBLOBData(string schemaName, string tableName)
		{
			if (MetadataProvider.LoadTableMetadata(SourceConnectionString).TryGetValue($"{MetadataProvider.RemoveQuote(schemaName)}.{MetadataProvider.RemoveQuote(tableName)}", out var meta))
			{
				foreach (ColumnMetadata col in meta.Columns)
				{
					// Check for undefined length data
					if (col.DataType == "clob" || col.DataType == "blob"
						|| col.DataType == "text" || col.DataType == "ntext"
						|| col.DataType == "image"
						|| ((col.DataType == "varchar" || col.DataType == "varbinary" || col.DataType == "nvarchar")
								  && col.MaxLength == -1))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// After every SET ... ON/OFF line a GO separator is added, so ExecuteSql runs each SET as
		/// its own batch before the CREATE. Schema objects then have their schema references
		/// rewritten through the mapping.
		/// </summary>
		public string GetCreateScript(ScriptingOptions options, SqlSmoObject scriptableItem, DataTable schemaMapping)
		{
			StringBuilder sbScript = new StringBuilder();

			foreach (var line in scriptCache.GetScript(scriptableItem, options))
			{
				if (regexSetExpression.IsMatch(line))
				{
					sbScript.AppendLine(line);
					sbScript.AppendLine(GoSeparator);
				}
				else
				{
					sbScript.AppendLine(line);
				}
			}

			if (scriptableItem is ScriptSchemaObjectBase schemaObject)
			{
				sbScript = DatabaseCopier.ApplySchemaMapping(schemaObject, schemaMapping, sbScript);
			}

			return sbScript.ToString();
		}

		/// <summary>
		/// Changes the passed options to script a guarded drop, so a caller sharing options must
		/// script the create first, as Execute does. SET ANSI_NULLS ON and SET QUOTED_IDENTIFIER ON
		/// lines are left out of the drop.
		/// </summary>
		public string GetDropScript(ScriptingOptions options, SqlSmoObject scriptableItem, DataTable schemaMapping)
		{
			options.ScriptDrops = true;
			options.IncludeIfNotExists = true;
			StringBuilder sbScript = new StringBuilder();

			foreach (var line in scriptCache.GetScript(scriptableItem, options))
			{
				if (!line.Contains("SET ANSI_NULLS ON") && !line.Contains("SET QUOTED_IDENTIFIER ON"))
				{
					sbScript.AppendLine(line);
				}
			}

			if (scriptableItem is ScriptSchemaObjectBase schemaObject)
			{
				sbScript = DatabaseCopier.ApplySchemaMapping(schemaObject, schemaMapping, sbScript);
			}

			return sbScript.ToString();
		}

		/// <summary>
		/// Builds drop-if-exists, then GO, then create, runs the result and returns it.
		/// </summary>
		private string Execute(SqlSmoObject sqlObject, IFilter filterClause)
		{
			string script = string.Empty;
			ScriptingOptions options = DatabaseCopier.GetScriptingOptionsByType(sqlObject.GetType());

			StringBuilder sbScript = new StringBuilder();
			script = this.GetCreateScript(options, sqlObject, this.schemaMapping);
			// For foreign keys, defaults, unique keys and checks, when no CONSTRAINT follows the
			// first ADD, the object's name is inserted after it. For example, "ALTER TABLE
			// [dbo].[T] ADD DEFAULT (0) FOR [c]" for DF_c becomes "... ADD CONSTRAINT [DF_c]
			// DEFAULT (0) FOR [c]".
			if (sqlObject is ForeignKey || sqlObject is DefaultConstraint
				|| ((sqlObject is Index) && (sqlObject as Index).IndexKeyType == IndexKeyType.DriUniqueKey) || (sqlObject is Check))
			{
				var actionMatch = DatabaseCopier.regexAdd.Match(script);

				if (actionMatch.Success && !DatabaseCopier.regexConstraint.IsMatch(script.Substring(actionMatch.Index)))
				{
					script = script.Insert(actionMatch.Index + actionMatch.Length, "CONSTRAINT [" + ((sqlObject as ScriptNameObjectBase).Name) + "] ");
				}
			}

			sbScript.AppendLine(script.TrimEnd());
			// The drop is scripted after the create because GetDropScript changes the shared
			// options; it is then put in front of the create.
			script = this.GetDropScript(options, sqlObject, this.schemaMapping);
			sbScript.Insert(0, script + DatabaseCopier.GoSeparator);

			this.ExecuteSql(sqlObject, sbScript.ToString());
			return sbScript.ToString();
		}

		/// <summary>
		/// The table script and its default constraints go to the target in one ExecuteSql call,
		/// labelled "Defaults" in the logs; ScriptDrops follows the filter's DropTable.
		/// </summary>
		private string ExecuteTable(TableMetadata tbl, IFilter filterClause, TableFilterDetail tableFilter)
		{
			var tableScriptOptions = DatabaseCopier.ConfigureTableScriptOptions();
			tableScriptOptions.ScriptDrops = tableFilter.DropTable;
			tableScriptOptions.NoCollation = false;

			StringBuilder sbScript = new StringBuilder();

			foreach (var line in scriptCache.ScriptTable(tbl, tableScriptOptions))
			{
				sbScript.AppendLine(line);
			}

			sbScript.AppendLine(scriptCache.ScriptTableDefaults(tbl, true));

			this.ExecuteSql(tbl, sbScript.ToString(), "Defaults");

			return sbScript.ToString();
		}

		private string ExecuteSql(SqlSmoObject instance, string script)
		{
			return this.ExecuteSql((instance as ScriptSchemaObjectBase)?.Schema ?? string.Empty,
				(instance as ScriptNameObjectBase)?.Name ?? ((instance == null) ? string.Empty : instance.ToString()),
				instance.GetType().Name, script);
		}

		public string ExecuteSql(TableMetadata tbl, string script, string type)
		{
			return this.ExecuteSql(tbl.Schema, tbl.Name, type, script);
		}

		/// <summary>
		/// A null or empty script is only noted in the call log. Otherwise one connection and one
		/// command run each GO-separated batch in order, logging each batch before it runs, so the
		/// log ends at a failing batch. A failure is written as "-- " comment lines and rethrown as
		/// SchemaTransferException carrying the whole script; batches that already ran stay
		/// applied, since no transaction wraps them.
		/// </summary>
		public string ExecuteSql(string schema, string name, string type, string script)
		{
			if (string.IsNullOrEmpty(script))
			{
				if (DatabaseCopier.LogTargetCalls != null)
				{
					lock (DatabaseCopier.LogTargetCalls)
					{
						File.AppendAllText(DatabaseCopier.LogTargetCalls, "--Skipped empty " + type + " script: "
												 + schema + "." + name + Environment.NewLine + DatabaseCopier.GoSeparator + Environment.NewLine);
					}
				}

				return script;
			}

			try
			{
				using (SqlConnection conn = new SqlConnection(this.TargetConnectionString))
				{
					conn.Open();
					using (IDbCommand cm = conn.CreateCommand())
					{
						cm.CommandTimeout = this.InternalTargetCommandTimeout;
						foreach (string ln in script.Split(new string[] { DatabaseCopier.GoSeparator }, StringSplitOptions.RemoveEmptyEntries))
						{
							if (DatabaseCopier.LogTargetCalls != null)
							{
								lock (DatabaseCopier.LogTargetCalls)
								{
									File.AppendAllText(DatabaseCopier.LogTargetCalls, ln + Environment.NewLine + DatabaseCopier.GoSeparator + Environment.NewLine);
								}
							}
							cm.CommandText = ln;
							cm.ExecuteNonQuery();
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (DatabaseCopier.LogTargetCalls != null)
				{
					var sb = new StringBuilder();

					sb.AppendLine("-- " + type + ": " + schema + "." + name);
					foreach (var ln in ex.ToString()
											.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
					{
						sb.AppendLine("-- " + ln);
					}

					lock (DatabaseCopier.LogTargetCalls)
					{
						File.AppendAllText(DatabaseCopier.LogTargetCalls, sb.ToString());
					}
				}

				throw new SchemaTransferException(string.Empty, schema, name,
					type, script, ex);
			}
			return script;
		}

		/// <summary>
		/// Chosen by the SMO class's simple name; any other type, such as Index, ForeignKey or the
		/// full-text objects, gets the index-and-key options.
		/// </summary>
		private static ScriptingOptions GetScriptingOptionsByType(Type type)
		{
			switch (type.Name)
			{
				case "Table":
					return DatabaseCopier.ConfigureTableScriptOptions();
				case "Schema":
				case "User":
					return DatabaseCopier.ConfigureSchemaScriptOptions();
				case "StoredProcedure":
				case "View":
				case "UserDefinedFunction":
				case "UserDefinedDataType":
					return DatabaseCopier.ConfigureSPAndViewScriptingOptions();
				case "Trigger":
					return DatabaseCopier.ConfigureTriggerScriptingOptions();
				case "DefaultConstraint":
				case "Check":
					return DatabaseCopier.ConfigureConstrainScriptingOptions();
				default:
					return DatabaseCopier.ConfigureIndexAndKeyScriptingOptions();
			}
		}

		private static void ModifyScriptedSchema(ref StringBuilder script, DataRow schemaMappingRow)
		{
			var oldSchemaNamePattern = new Regex(@"\[" + schemaMappingRow["Original"].ToString() + @"\]\.");
			var newSchemaName = string.Format(CultureInfo.InvariantCulture, "[{0}].", schemaMappingRow["New"]);
			var buffer = new StringBuilder();
			buffer.Append(oldSchemaNamePattern.Replace(script.ToString(), newSchemaName));
			script = buffer;
		}

		/// <summary>
		/// Replaces "[Original]." with "[New]." for each row in turn, with a case-sensitive
		/// pattern: Original sales with New crm turns [sales].[Orders] into [crm].[Orders].
		/// </summary>
		private static void ModifyScriptedSchema(ref StringBuilder script, DataRow[] schemaMappingRows)
		{
			var tempScript = script.ToString();

			foreach (var schemaMappingRow in schemaMappingRows)
			{
				var oldSchemaNamePattern = new Regex(@"\[" + schemaMappingRow["Original"].ToString() + @"\]\.");
				var newSchemaName = string.Format(CultureInfo.InvariantCulture, "[{0}].", schemaMappingRow["New"]);
				tempScript = oldSchemaNamePattern.Replace(tempScript, newSchemaName);
			}

			script = new StringBuilder();
			script.Append(tempScript);
		}

		private static StringBuilder ApplySchemaMapping(ScriptSchemaObjectBase sqlObject, DataTable schemaMapping, StringBuilder sbScript)
		{
			return ApplySchemaMapping(sqlObject.Schema, schemaMapping, sbScript);
		}

		/// <summary>
		/// A named schema applies only its own mapping rows; a null or empty schema applies every
		/// row. Without a mapping table, the script comes back as it was.
		/// </summary>
		private static StringBuilder ApplySchemaMapping(string sourceSchema, DataTable schemaMapping, StringBuilder sbScript)
		{
			DataRow[] schemaMapRow = null;

			if (schemaMapping != null)
			{
				if (!string.IsNullOrEmpty(sourceSchema))
				{
					// Select the exact schema mapping for the instance
					schemaMapRow = schemaMapping.Select("Original = '" + sourceSchema + "'");
				}
				else
				{
					// Apply all the schema mapping
					schemaMapRow = schemaMapping.Select();
				}

				// Change the schema if mapping exists
				DatabaseCopier.ModifyScriptedSchema(ref sbScript, schemaMapRow);
			}

			return sbScript;
		}

		private static string CheckForIFConditionWithoutQualifiedSchema(string sourceSchema, StringBuilder sbScript)
		{
			if (!string.IsNullOrEmpty(sourceSchema))
			{
				if (sbScript.ToString().Contains("dbo.sysobjects"))
				{
					return sbScript.ToString().Replace("OBJECT_ID(N'", "OBJECT_ID(N'[" + sourceSchema + "].");
				}
			}
			return sbScript.ToString();
		}

		/// <summary>
		/// All DRI options are off, so the table is created bare; keys, indexes, defaults, checks
		/// and foreign keys are added by their own later steps.
		/// </summary>
		private static ScriptingOptions ConfigureTableScriptOptions()
		{
			ScriptingOptions tableScriptOptions = new ScriptingOptions();

			tableScriptOptions.ScriptSchema = true;
			tableScriptOptions.NoCollation = false;
			tableScriptOptions.DdlBodyOnly = true;
			tableScriptOptions.NoXmlNamespaces = true;
			tableScriptOptions.SchemaQualify = true;
			tableScriptOptions.ScriptDataCompression = true;
			tableScriptOptions.DriAllConstraints = false;
			tableScriptOptions.DriDefaults = false;
			tableScriptOptions.DriChecks = false;
			tableScriptOptions.DriClustered = false;
			tableScriptOptions.DriPrimaryKey = false;
			tableScriptOptions.DriNonClustered = false;
			tableScriptOptions.DriIndexes = false;
			tableScriptOptions.DriForeignKeys = false;
			tableScriptOptions.EnforceScriptingOptions = true;

			return tableScriptOptions;
		}

		private static ScriptingOptions ConfigureSchemaScriptOptions()
		{
			ScriptingOptions schemaScriptOptions = new ScriptingOptions();

			schemaScriptOptions.ScriptSchema = true;
			// Wraps the script in an existence guard, so an object already on the target is left
			// alone.
			schemaScriptOptions.IncludeIfNotExists = true;
			schemaScriptOptions.NoCollation = true;
			schemaScriptOptions.DriWithNoCheck = true;
			schemaScriptOptions.SchemaQualify = true;
			return schemaScriptOptions;
		}

		private static ScriptingOptions ConfigureSPAndViewScriptingOptions()
		{
			ScriptingOptions scriptOptions = new ScriptingOptions();

			scriptOptions.DriDefaults = false;
			scriptOptions.ScriptSchema = true;
			scriptOptions.NoCollation = false;
			scriptOptions.SchemaQualify = true;
			scriptOptions.EnforceScriptingOptions = true;
			return scriptOptions;
		}

		/// <summary>
		/// Turns on clustered, nonclustered and foreign-key DRI plus triggers, with foreign-key
		/// references schema-qualified.
		/// </summary>
		private static ScriptingOptions ConfigureIndexAndKeyScriptingOptions()
		{
			ScriptingOptions scriptOptions = new ScriptingOptions();
			scriptOptions.ScriptSchema = true;
			scriptOptions.NoCollation = true;
			scriptOptions.DdlBodyOnly = true;
			scriptOptions.SchemaQualify = true;
			scriptOptions.DriForeignKeys = true;

			scriptOptions.DriNonClustered = true;
			scriptOptions.DriClustered = true;

			scriptOptions.Triggers = true;
			scriptOptions.SchemaQualifyForeignKeysReferences = true;
			scriptOptions.EnforceScriptingOptions = true;

			return scriptOptions;
		}

		private static ScriptingOptions ConfigureConstrainScriptingOptions()
		{
			var scriptOptions = new ScriptingOptions();

			scriptOptions.ScriptSchema = true;
			scriptOptions.DdlBodyOnly = true;
			scriptOptions.SchemaQualify = true;
			// Scripts default and check objects through DriAllConstraints.
			scriptOptions.DriAllConstraints = true;
			scriptOptions.EnforceScriptingOptions = true;
			scriptOptions.SchemaQualifyForeignKeysReferences = true;

			return scriptOptions;
		}

		private static ScriptingOptions ConfigureTriggerScriptingOptions()
		{
			var scriptOptions = new ScriptingOptions();
			scriptOptions.ScriptSchema = true;
			scriptOptions.NoCollation = true;
			scriptOptions.DriWithNoCheck = true;
			scriptOptions.SchemaQualify = true;
			scriptOptions.DriForeignKeys = true;

			scriptOptions.DriNonClustered = true;
			scriptOptions.DriClustered = true;

			scriptOptions.Triggers = true;
			scriptOptions.SchemaQualifyForeignKeysReferences = true;
			scriptOptions.EnforceScriptingOptions = true;

			return scriptOptions;
		}

		/// <summary>
		/// Represet a valid SQL SET Statement:
		/// Examples:
		///     SET ANSI_NULLS OFF
		///     SET ALLOW_SNAPSHOT_ISOLATION ON
		/// </summary>
		static private readonly Regex regexSetExpression = new Regex(@"^SET[\s]+[\w_]*[\s]+(ON|OFF)",
																					RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// Matches the word ADD and any whitespace after it, so Execute inserts the constraint name
		/// right after that whitespace.
		/// </summary>
		static private readonly Regex regexAdd = new Regex(@"\bADD\b[\s]*",
																			RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

		/// <summary>
		/// Searched only from the ADD match onward.
		/// </summary>
		static private readonly Regex regexConstraint = new Regex(@"\bCONSTRAINT\b",
																					RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

		private DataTable schemaMapping;

		/// <summary>
		/// DataSpaceUsed of tables with CopyData; bytesCopied grows by each finished table's
		/// DataSpaceUsed through Interlocked.Add.
		/// </summary>
		private long bytesToCopy;
		private long bytesCopied;

		/// <summary>
		/// In seconds; 1800 when unset.
		/// </summary>
		public int InternalSourceCommandTimeout => this.SourceCommandTimeout ?? 1800;

		/// <summary>
		/// When unset, target commands get int.MaxValue seconds.
		/// </summary>
		public int InternalTargetCommandTimeout => this.TargetCommandTimeout ?? int.MaxValue;

		/// <summary>
		/// Loaded only by CopyDatabase's full path. Null otherwise, which turns off the trigger and
		/// full-text steps and leaves the database name out of errors.
		/// </summary>
		private Database sourceDb;

		/// <summary>
		/// One slot per worker, written under a lock on this copier.
		/// </summary>
		public long[] NotCommitedProgress;

		private string sourceConnectionString;
		/// <summary>
		/// Static so the static Harmony postfix can read it; shared by all instances.
		/// </summary>
		private static PreloadedScripts scriptCache;

		/// <summary>
		/// Path of a file that receives every batch sent to the target; null turns this logging
		/// off. The string itself is the lock object for every write.
		/// </summary>
		public static string LogTargetCalls { get; set; }
	}
}

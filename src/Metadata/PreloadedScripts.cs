/*
 * Generates T-SQL DDL for one source database (CREATE TABLE, indexes, primary keys, defaults,
 * checks and foreign keys) from metadata that is loaded once per connection string and then
 * reused. GetInstance hands out one shared instance per connection string, and the constructor
 * fills every cache up front. Tables are keyed by "schema.name", while index, constraint and
 * foreign-key lists are keyed by object id. Most methods build their SQL text straight from these
 * caches. GetScript is the one path that uses the SMO Scripter, for objects other than tables and
 * indexes; that scripter is created lazily and used only under smoLock.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using SqlScripter.BusinessLogic;
using System.Linq;
using System;
using Index = Microsoft.SqlServer.Management.Smo.Index;

namespace TblCopy.Metadata
{
    /// <summary>
    /// Instances are never removed, so the cached metadata lives as long as the process; later
    /// schema changes in the source are not seen.
    /// </summary>
    public class PreloadedScripts
    {
        /// <summary>
        /// Keyed by the exact connection string text, so two strings that differ only in formatting
        /// each get their own instance and their own metadata load.
        /// </summary>
        private static readonly Dictionary<string, PreloadedScripts> instances =
            new Dictionary<string, PreloadedScripts>();

        /// <summary>
        /// Guards the single shared Scripter, whose Options are replaced on every call; it is
        /// internal, so other code in the assembly can serialize on it as well.
        /// </summary>
        internal static object smoLock = new object();

        private readonly string sourceConnection;

        private readonly string dbName;

        /// <summary>
        /// Keys have the unquoted "schema.name" form, the same text TableMetadata.ToString
        /// produces, and every table lookup below builds its key that way.
        /// </summary>
        private readonly Dictionary<string, TableMetadata> tableMetadataCache;

        /// <summary>
        /// Holds one entry per index column, keyed by table or view object id; a ColumnOrder of 0
        /// marks an INCLUDE column rather than a key column.
        /// </summary>
        private readonly Dictionary<int, List<IndexMetadata>> indexMetadataCache;

        private readonly Dictionary<int, List<ConstraintMetadata>> constraintMetadataCache;

        private readonly Dictionary<int, List<ForeignKeyMetadata>> foreignKeyMetadataCache;

        /// <summary>
        /// Stays null until the first GetScript call that reaches SMO, and is only read or written
        /// under smoLock.
        /// </summary>
        private Scripter scripter;

        public static PreloadedScripts GetInstance(string sourceConnection)
        {
            lock (instances)
            {
                // The constructor runs inside the lock, so loading a new database's metadata
                // blocks all other GetInstance callers until it finishes; if it throws, nothing is
                // stored and the next call tries again.
                if (!instances.TryGetValue(sourceConnection, out PreloadedScripts instance))
                {
                    instance = new PreloadedScripts(sourceConnection);
                    instances.Add(sourceConnection, instance);
                }
                return instance;
            }
        }

        private PreloadedScripts(string sourceConnection)
        {
            this.sourceConnection = sourceConnection;
            // Table metadata is loaded for every provider, but the other three caches are filled
            // only for SqlServer. For other providers they stay empty, so the TryGetValue-based
            // methods return empty strings.
            tableMetadataCache = MetadataProvider.LoadTableMetadata(sourceConnection);
            var connInfo = ConnStringParser.GetConnectionInfo(sourceConnection);
            dbName = connInfo.InitialCatalog;
            if (connInfo.Provider == "SqlServer")
            {
                indexMetadataCache = MetadataProvider.LoadIndexMetadata(sourceConnection);
                constraintMetadataCache = MetadataProvider.LoadConstraintMetadata(sourceConnection);
                foreignKeyMetadataCache = MetadataProvider.LoadForeignKeyMetadata(sourceConnection);
            }
            else
            {
                indexMetadataCache = new Dictionary<int, List<IndexMetadata>>();
                constraintMetadataCache = new Dictionary<int, List<ConstraintMetadata>>();
                foreignKeyMetadataCache = new Dictionary<int, List<ForeignKeyMetadata>>();
            }
        }

        private void LoadScripter(string sourceConnection)
        {
            if (scripter == null)
            {
                // The connection is opened once and kept open for the life of the instance;
                // SetDefaultInitFields(true) together with PrefetchObjects makes SMO load full
                // property sets as objects are fetched.
                var connection = new Microsoft.Data.SqlClient.SqlConnection(sourceConnection);
                connection.Open();
                var srv = new Server(new ServerConnection(connection));
                srv.SetDefaultInitFields(true);
                scripter = new Scripter()
                {
                    PrefetchObjects = true,
                    Server = srv
                };
            }
        }

        public StringCollection GetScript(SqlSmoObject sqlObject, ScriptingOptions options)
        {
            var urns = new Urn[] { sqlObject.Urn };
            // Tables must be scripted through ScriptTable, which reads the cache, so passing a
            // Table here throws.
            if (sqlObject is Table)
                throw new InvalidArgumentException(sqlObject.ToString());
            // Indexes are built from cached metadata and never touch the shared scripter, so they
            // bypass the lock.
            var index = sqlObject as Index;
            if (index != null)
                return ScriptIndex(index, options);
            StringCollection script;
            lock (smoLock)
            {
                // Assigning Options and calling Script inside the same lock stops another thread
                // from swapping the options between those two steps.
                LoadScripter(sourceConnection);
                scripter.Options = options;
                script = scripter.Script(urns);
            }
            return script;
        }

        /// <summary>
        /// Handles one index at a time by acting only when IndexName changes, which relies on the
        /// rows of each index being adjacent in the list; only clustered indexes are emitted, and a
        /// table without index metadata yields an empty string.
        /// </summary>
        public string ScriptClusteredIndex(ScriptingOptions options, TableMetadata tbl)
        {
            var str = new StringBuilder();
            string lastIndexName = null;
            if (!indexMetadataCache.TryGetValue(tbl.Id, out List<IndexMetadata> indexMetadata))
                return string.Empty;
            foreach (var indexCol in indexMetadata)
            {
                var indexName = indexCol.IndexName;
                if (lastIndexName != indexName)
                {
                    if (indexCol.IsClustered)
                    {
                        str.AppendLine(ScriptIndex(options, tbl.Schema, tbl.Name, indexName));
                    }
                    lastIndexName = indexName;
                }
            }
            return str.ToString();
        }

        public string ScriptOrderByUsingClusteredIndex(string key, out bool hasComputedColumns)
        {
            hasComputedColumns = false;
            // For example "[dbo].[Orders]" becomes "[dbo.Orders]" after Replace, and RemoveQuote
            // is then applied so the key can match the unquoted "schema.name" form. An unknown
            // table returns an empty string with hasComputedColumns false.
            if (tableMetadataCache.TryGetValue(MetadataProvider.RemoveQuote(key.Replace("].[", ".")), out TableMetadata tbl))
                return ScriptOrderByUsingClusteredIndex(tbl, out hasComputedColumns);
            return string.Empty;
        }

        public string ScriptOrderByUsingClusteredIndex(TableMetadata tbl, out bool hasComputedColumns)
        {
            hasComputedColumns = false;
            if (!indexMetadataCache.TryGetValue(tbl.Id, out List<IndexMetadata> clusteredIndexMetadata))
                return string.Empty;
            var sbOrderByClause = new StringBuilder();
            foreach (var indexCol in clusteredIndexMetadata)
            {
                // INCLUDE rows (ColumnOrder 0) are skipped, and key columns appear in list order.
                // For a clustered key (A ASC, B DESC) the result is "[A] ASC, " followed by a
                // newline and "[B] DESC".
                if (indexCol.IsClustered && indexCol.ColumnOrder != 0)
                {
                    if (sbOrderByClause.Length > 0)
                        sbOrderByClause.AppendLine(", ");
                    sbOrderByClause.Append("[" + indexCol.ColumnName + "] " + (indexCol.IsDescending ? "DESC" : "ASC"));
                    // The flag is raised if any clustered key column is computed; the column is
                    // looked up by name in the table's own column list.
                    if (tbl.Columns.Find(t=>t.Name == indexCol.ColumnName).IsComputed)
                        hasComputedColumns = true;
                }
            }
            return sbOrderByClause.ToString();
        }

        /// <summary>
        /// Only schema, name and the ANSI_NULLS / QUOTED_IDENTIFIER flags are taken from the passed
        /// table. Column definitions come from the cached entry for "schema.name", and that lookup
        /// throws if the table is not cached. The whole script goes into one collection entry.
        /// </summary>
        public StringCollection ScriptTable(TableMetadata table, ScriptingOptions options)
        {
            var sc = new StringCollection();
            var str = new StringBuilder();
            if (table.AnsiNullsStatus)
                str.AppendLine("SET ANSI_NULLS ON");
            else
                str.AppendLine("SET ANSI_NULLS OFF");
            if (table.QuotedIdentifierStatus)
                str.AppendLine("SET QUOTED_IDENTIFIER ON");
            else
                str.AppendLine("SET QUOTED_IDENTIFIER OFF");
            if (options.ScriptDrops)
            {
                if (options.IncludeIfNotExists) {
                    // Single quotes are doubled only inside the N'' string literal; the bracketed
                    // identifiers are used as they are.
                    str.AppendLine("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[" + table.Schema.Replace("'", "''") + "].[" + table.Name.Replace("'", "''") + "]') AND type in (N'U'))");
                }
                str.AppendLine("DROP TABLE [" + table.Schema + "].[" + table.Name + "]");
                // ExecuteSql splits batches on exactly "GO\r\n", whatever the platform's newline.
                str.Append("GO\r\n");
            }
            // Unlike the drop section, the CREATE TABLE statement is not followed by a GO
            // separator.
            str.AppendLine("CREATE TABLE [" + table.Schema + "].[" + table.Name + "](");
            bool first = true;
            var tbl = tableMetadataCache[table.Schema + "." + table.Name];
            foreach (var col in tbl.Columns)
            {
                if (first)
                    first = false;
                else
                    str.AppendLine(",");
                str.Append("\t");
                switch (col.DataType)
                {
                    case "time":
                    case "datetime2":
                    case "datetimeoffset":
                        // For these types MaxLength is written as the fractional-seconds
                        // precision, e.g. 7 gives "[datetime2](7)".
                        str.Append("[" + col.Name + "] [" + col.DataType + "](" + col.MaxLength.Value.ToString(CultureInfo.InvariantCulture) + ")");
                        break;
                    case "binary":
                    case "varbinary":
                    case "varchar":
                    case "char":
                        // MaxLength -1 means MAX; otherwise the byte length is used directly, e.g.
                        // 50 gives "[varchar](50)".
                        str.Append("[" + col.Name + "] [" + col.DataType + "](" + (col.MaxLength == -1 ? "MAX" : col.MaxLength.Value.ToString(CultureInfo.InvariantCulture)) + ")");
                        break;
                    case "nvarchar":
                    case "nchar":
                        // For Unicode types the stored byte length is halved, e.g. 100 gives
                        // "[nvarchar](50)"; -1 still gives MAX.
                        str.Append("[" + col.Name + "] [" + col.DataType + "](" + (col.MaxLength == -1 ? "MAX" : (col.MaxLength.Value / 2).ToString(CultureInfo.InvariantCulture)) + ")");
                        break;
                    case "numeric":
                    case "float":
                    case "decimal":
                        // A scale value selects the two-part form, e.g. precision 18 and scale 2
                        // give "[decimal](18, 2)"; without a scale only the bare type is written.
                        if (col.NumericScale.HasValue)
                        {
                            str.Append("[" + col.Name + "] [" + col.DataType + "](" + col.NumericPrecision.Value.ToString(CultureInfo.InvariantCulture) + ", " + col.NumericScale.Value.ToString(CultureInfo.InvariantCulture) + ")");
                        }
                        else
                        {
                            str.Append("[" + col.Name + "] [" + col.DataType + "]");
                        }
                        break;
                    default:
                        str.Append("[" + col.Name + "] [" + col.DataType + "]");
                        break;
                }
                // COLLATE is written only for character types, and only when the options do not
                // ask to leave collations out.
                if (!options.NoCollation && !string.IsNullOrEmpty(col.CollationName))
                {
                    if (col.DataType == "char" || col.DataType == "varchar" || col.DataType == "nchar" || 
                        col.DataType == "nvarchar" || col.DataType == "text" || col.DataType == "ntext")
                    {
                        str.Append(" COLLATE " + col.CollationName);
                    }
                }
                // An identity column gets IDENTITY(seed, increment) instead of a NULL/NOT NULL
                // clause. SQL Server makes identity columns non-nullable anyway.
                if (!options.NoIdentities && col.IdentitySeed.HasValue)
                {
                    str.Append(" IDENTITY(" + col.IdentitySeed.Value.ToString(CultureInfo.InvariantCulture) +
                        ", " + col.IdentityIncrement.Value.ToString(CultureInfo.InvariantCulture) + ")");
                }
                else
                {
                    if (col.IsNullable)
                        str.Append(" NULL");
                    else
                        str.Append(" NOT NULL");
                }
                // Defaults are written inline and unnamed, with the stored text appended verbatim;
                // DefaultValue must be non-null here because its Length is read.
                if (options.DriDefaults && col.DefaultValue.Length > 0)
                    str.Append(" DEFAULT " + col.DefaultValue);
            }
            str.AppendLine();
            // Page compression is always applied, whatever the source table used.
            str.AppendLine(") WITH (DATA_COMPRESSION=PAGE)");
            sc.Add(str.ToString());
            return sc;
        }

        private StringCollection ScriptIndex(Index index, ScriptingOptions options)
        {
            // The parent is cast to Table, so view indexes must be scripted through
            // ScriptAllViewIndexes instead.
            var table = (Table)index.Parent;
            var tblSchema = table.Schema;
            var tblName = table.Name;
            var indexName = index.Name;
            var sc = new StringCollection();
            var str = ScriptIndex(options, tblSchema, tblName, indexName);
            sc.Add(str);
            return sc;
        }

        /// <summary>
        /// Builds one index or primary key from cached rows. An optional drop section comes first,
        /// then the key columns, then any INCLUDE list, filter and fixed WITH options. Both cache
        /// lookups below throw if the table or its index list is missing.
        /// </summary>
        private string ScriptIndex(ScriptingOptions options, string tableSchema, string tableName, string indexName)
        {
            var str = new StringBuilder();
            var tbl = tableMetadataCache[tableSchema + "." + tableName];
            List<IndexMetadata> indexMetadata = indexMetadataCache[tbl.Id];
            if (options.ScriptDrops)
            {
                foreach (var index in indexMetadata)
                {
                    if (indexName == index.IndexName)
                    {
                        // A plain index is dropped with DROP INDEX. A primary key is a constraint,
                        // and SQL Server will not drop it while foreign keys reference it.
                        if (index.Type != "PK")
                        {
                            str.AppendLine("IF EXISTS (SELECT * FROM sys.indexes WHERE object_id = OBJECT_ID(N'[" + tableSchema.Replace("'", "''") + "].[" + tableName.Replace("'", "''") + "]') AND name = N'" + indexName.Replace("'", "''") + "')");
                            str.AppendLine("   DROP INDEX [" + indexName + "] ON [" + tableSchema + "].[" + tableName + "] WITH ( ONLINE = OFF )");
                        }
                        else
                        {
                            // Every cached foreign key in the database is scanned, and each one
                            // that references this table is dropped before the key itself.
                            foreach (List<ForeignKeyMetadata> all in this.foreignKeyMetadataCache.Values)
                            {
                                foreach (ForeignKeyMetadata fk in all)
                                {
                                    // The match is done on text, so it works only when
                                    // RefTableName is stored in the bracketed "[schema].[name]"
                                    // form.
                                    if (fk.RefTableName == "[" + tbl.Schema + "].[" + tbl.Name + "]")
                                    {
                                        // The part of TableAndSchemaName before the first '.' is
                                        // treated as the schema prefix of the constraint's object
                                        // name.
                                        str.AppendLine("IF EXISTS (SELECT * FROM sys.foreign_keys WHERE object_id = OBJECT_ID(N'" + fk.TableAndSchemaName.Split(new []{'.'})[0].Replace("'", "''") + ".[" + fk.FKName.Replace("'", "''") + "]') AND parent_object_id = OBJECT_ID(N'" + fk.TableAndSchemaName.Replace("'","''") + "'))");
                                        str.AppendLine("   ALTER TABLE " + fk.TableAndSchemaName + " DROP CONSTRAINT [" + fk.FKName + "]");
                                    }
                                }
                            }
                            str.AppendLine("IF EXISTS (SELECT * FROM sys.indexes WHERE object_id = OBJECT_ID(N'[" + tableSchema.Replace("'", "''") + "].[" + tableName.Replace("'", "''") + "]') AND name = N'" + indexName.Replace("'", "''") + "')");
                            str.AppendLine("  ALTER TABLE [" + tableSchema + "].[" + tableName + "] DROP CONSTRAINT [" + indexName + "]");
                        }
                        // The drop section is written once per index, from its first matching row.
                        break;
                    }
                }
            }
            // The second pass writes the CREATE statement. The first key row decides primary key
            // versus index, uniqueness, clustering and the filter, and later key rows only add
            // columns in list order.
            bool first = true;
            List<IndexMetadata> includeCols = new List<IndexMetadata>();
            string filter = null;
            foreach (var index in indexMetadata)
            {
                if (indexName == index.IndexName)
                {
                    if (index.ColumnOrder == 0)
                    {
                        includeCols.Add(index);
                        continue;
                    }

                    if (first)
                    {
                        filter = index.Filter;
                        if (index.Type == "PK")
                        {
                            str.Append("ALTER TABLE [" + tbl.Schema + "].[" + tbl.Name + "] ADD CONSTRAINT [" + indexName + "]");
                            if (index.IsClustered)
                                str.Append(" PRIMARY KEY CLUSTERED");
                            else
                                str.Append(" PRIMARY KEY NONCLUSTERED");
                        }
                        else
                        {
                            if (index.IsUnique)
                                str.Append("CREATE UNIQUE ");
                            else
                                str.Append("CREATE ");
                            if (index.IsClustered)
                                str.Append("CLUSTERED");
                            else
                                str.Append("NONCLUSTERED");
                            str.Append(" INDEX [" + index.IndexName + "] ON [" + tbl.Schema + "].[" + tbl.Name + "]");
                        }
                        str.AppendLine(" (");
                        first = false;
                    }
                    else
                    {
                        str.AppendLine(",");
                    }
                    str.Append("\t");
                    str.Append("[" + index.ColumnName + "] " + (index.IsDescending ? "DESC" : "ASC"));
                }
            }
            // When INCLUDE columns exist, the key list is closed here and the INCLUDE list, sorted
            // by name, takes its place. For key A and include B the output is "(\t[A] ASC)", then
            // "INCLUDE (\t[B]", then ") WITH (...)".
            if (includeCols.Count > 0)
            {
                str.AppendLine(")");
                str.AppendLine("INCLUDE (");
                first = true;
                foreach (var include in includeCols.OrderBy(t=>t.ColumnName))
                {
                    if (first)
                        first = false;
                    else
                        str.AppendLine(",");
                    str.Append("\t");
                    str.Append("[" + include.ColumnName + "]");
                }
            }
            // This parenthesis closes either the key list or the INCLUDE list, whichever was
            // opened last.
            str.AppendLine();
            str.Append(") ");
            // The filter, taken from the first key row, goes between the closing parenthesis and
            // the WITH clause.
            if (filter != null)
            {
                str.AppendLine();
                str.AppendLine("WHERE "+filter);
            }
            // The storage options are fixed for every index and primary key (fill factor 80, page
            // compression, PRIMARY filegroup), whatever the source used.
            str.AppendLine("WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON, FILLFACTOR = 80, DATA_COMPRESSION = PAGE) ON [PRIMARY]");
            return str.ToString();
        }

        /// <summary>
        /// Only constraints of type "D " (default constraints) are used; the trailing space is part
        /// of the stored type code. Each definition is unwrapped and then re-added as a named
        /// DEFAULT constraint.
        /// </summary>
        public string ScriptTableDefaults(TableMetadata table, bool addIfExists)
        {
            var str = new StringBuilder();
            List<ConstraintMetadata> constraintMetadata;
            if (constraintMetadataCache.TryGetValue(table.Id, out constraintMetadata))
            {
                var tbl = tableMetadataCache[table.Schema + "." + table.Name];
                foreach (var constraint in constraintMetadata)
                {
                    if (constraint.ConstraintType != "D ")
                        continue;
                    var prevDefinition = constraint.Definition;
                    var constraintName = constraint.ConstraintName;
                    string definition = constraint.Definition.Trim();
                    // Repeatedly strips an outer pair of parentheses and any leading or trailing
                    // block comment. For example "((0))" becomes "(0)", then "0", and the next
                    // pass changes nothing, so the result is "DEFAULT (0)".
                    do
                    {
                        if (definition.StartsWith("(") && definition.EndsWith(")") && definition.Length > 2)
                        {
                            definition = definition.Substring(1, definition.Length - 2);
                        }
                        if (definition.StartsWith("/*", StringComparison.OrdinalIgnoreCase))
                        {
                            var idx = definition.IndexOf("*/");
                            if (idx > 0)
                                definition = definition.Substring(idx + 2);
                        }
                        if (definition.EndsWith("*/", StringComparison.OrdinalIgnoreCase))
                        {
                            var idx = definition.LastIndexOf("/*");
                            if (idx > 0)
                                definition = definition.Substring(0, idx);
                        }
                        // A stored "CREATE DEFAULT ... AS expr" text is cut to the text after AS
                        // and renamed. Schema dbo, table T, constraint D1 and column C give
                        // "DF_T_D1_C"; any other schema is added to the name.
                        if (GetKeywordIndex("CREATE", definition) != -1 && GetKeywordIndex("DEFAULT", definition) != -1)
                        {
                            definition = definition.Substring(GetKeywordIndex("AS", definition));
                            constraintName = "DF_" + (tbl.Schema == "dbo" ? "" : tbl.Schema + "_") + tbl.Name + "_" + constraint.ConstraintName + "_" + constraint.ColumnName;
                        }
                        // Only the length is compared, so the loop ends on the first pass that
                        // removes nothing.
                        if (prevDefinition.Length == definition.Length)
                        {
                            break;
                        }
                        prevDefinition = definition;
                    } while (true);
                    // The existence check uses dbo.sysobjects with a one-part constraint name.
                    if (addIfExists)
                    {
                        str.AppendLine("IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[" + constraintName.Replace("'", "''") + "]') AND parent_obj = OBJECT_ID(N'[" + table.Schema.Replace("'", "''") + "].[" + table.Name.Replace("'", "''") + "]') AND type = 'D ')");
                        str.AppendLine("   ALTER TABLE [" + table.Schema + "].[" + table.Name + "] DROP CONSTRAINT [" + constraintName + "]");
                    }
                    str.AppendLine("ALTER TABLE [" + tbl.Schema + "].[" + tbl.Name + "] ADD CONSTRAINT [" + constraintName + "] DEFAULT (" + definition + ") FOR [" + constraint.ColumnName + "]");
                    str.AppendLine();
                }
            }
            return str.ToString();
        }

        /// <summary>
        /// Returns the position just past the first case-insensitive whole-word match of keyword,
        /// or -1 if there is none. A match counts only when the characters on both sides are
        /// missing or are one of space, tab, CR, LF, '-' or '/'. In "CREATE DEFAULT d AS 0", "AS"
        /// is found at 17 and 19 is returned; an "as" inside a longer word is skipped.
        /// </summary>
        int GetKeywordIndex(string keyword, string text)
        {
            int prev = -1;
            var keyLen = keyword.Length;
            var textLen = text.Length;
            do
            {
                prev = text.IndexOf(keyword, prev + 1, StringComparison.InvariantCultureIgnoreCase);
                if (prev == -1)
                    return prev;
                if (prev > 0 && !" \t\n\r-/".Contains<char>(text[prev - 1]))
                    continue;
                if (prev + keyLen < textLen && !" \t\n\r-/".Contains<char>(text[prev + keyLen]))
                    continue;
                break;
            } while (true);
            return prev + keyLen;
        }

        /// <summary>
        /// Only constraints of type "C " (check constraints) are used. They are added WITH NOCHECK,
        /// so existing rows are not validated, and the stored definition is used verbatim.
        /// </summary>
        public string ScriptTableChecks(TableMetadata table)
        {
            var str = new StringBuilder();
            List<ConstraintMetadata> constraintMetadata;
            if (constraintMetadataCache.TryGetValue(table.Id, out constraintMetadata))
            {
                var tbl = tableMetadataCache[table.Schema + "." + table.Name];
                foreach (var constraint in constraintMetadata)
                {
                    if (constraint.ConstraintType != "C ")
                        continue;
                    str.AppendLine("ALTER TABLE [" + tbl.Schema + "].[" + tbl.Name + "] WITH NOCHECK ADD CONSTRAINT [" + constraint.ConstraintName + "] CHECK (" + constraint.Definition + ")");
                }
            }
            return str.ToString();
        }

        /// <summary>
        /// Looks for saved nonclustered index scripts under Scripts\&lt;db&gt;\NonClusteredIndexes
        /// that match "&lt;escaped table&gt;.[*].sql". When loadScripts is false, each match still
        /// takes a slot, but the slot is null, so callers can count the matches without reading
        /// files.
        /// </summary>
        public string[] ScriptCreateNonClusteredIndexesFromPackage(TableMetadata table, bool loadScripts)
        {
            // In this branch two name patterns are searched and merged without duplicates. Only
            // files whose text contains "[schema].[name]" are kept, which leaves out other tables'
            // files that match the same pattern.
            if (FolderManager.CouldBeTruncatedParentEscapeName(table.Schema, table.Name))
            {
                var files = new HashSet<string>();
                files.UnionWith(
                    FolderManager.GetFiles(@"Scripts\" + FolderManager.EscapeName(dbName) + @"\NonClusteredIndexes", FolderManager.EscapeName(table.Schema, table.Name) + ".[*].sql", SearchOption.TopDirectoryOnly)
                    );
                files.UnionWith(
                    FolderManager.GetFiles(@"Scripts\" + FolderManager.EscapeName(dbName) + @"\NonClusteredIndexes", FolderManager.EscapeName(table.Schema, table.Name, null) + ".[*].sql", SearchOption.TopDirectoryOnly)
                    );
                var scripts = new List<string>();

                foreach (var file in files)
                {
                    var script = FolderManager.ReadAllText(file, false);
                    if (script.Contains("[" + table.Schema + "].[" + table.Name + "]"))
                    { 
                        if (loadScripts)
                            scripts.Add(script);
                        else
                            scripts.Add(null);
                    }
                }
                return scripts.ToArray();
            }
            else
            {
                // Here every matching file is returned with no content check, and the array length
                // always equals the number of files.
                var files = FolderManager.GetFiles(@"Scripts\" + FolderManager.EscapeName(dbName) + @"\NonClusteredIndexes", FolderManager.EscapeName(table.Schema, table.Name) + ".[*].sql", SearchOption.TopDirectoryOnly);
                var scripts = new string[files.Length];
                if (loadScripts)
                {
                    int i = 0;
                    foreach (var file in files)
                    {
                        scripts[i] = FolderManager.ReadAllText(file, false);
                        i++;
                    }
                }
                return scripts;
            }
        }

        /// <summary>
        /// Every distinct index of the view is scripted with default ScriptingOptions, so no drop
        /// statements are added. ScriptIndex also needs the view's "schema.name" entry in the table
        /// cache.
        /// </summary>
        public string ScriptAllViewIndexes(View view)
        {
            if (!this.indexMetadataCache.TryGetValue(view.ID, out List<IndexMetadata> allIndexes))
                return string.Empty;
            var sqlSchema = view.Schema;
            var viewName = view.Name;
            var str = new StringBuilder();
            var options = new ScriptingOptions();
            var indexNames = allIndexes.Select(t=> t.IndexName).Distinct();
            foreach (var indexName in indexNames)
            {
                str.AppendLine(ScriptIndex(options, sqlSchema, viewName, indexName));
            }
            return str.ToString();
        }

        /// <summary>
        /// count is set to the number of foreign keys written. Table names are used verbatim, so
        /// they must already be bracketed, and the two column lists are written in the same order
        /// so each column pairs with its referenced column.
        /// </summary>
        public string ScriptForeignKeys(TableMetadata tbl, bool addIfExists, out int count)
        {
            count = 0;
            var str = new StringBuilder();
            if (this.foreignKeyMetadataCache.TryGetValue(tbl.Id, out List<ForeignKeyMetadata> foreignKeyMetadata))
            {
                foreach (var fk in foreignKeyMetadata)
                {
                    count++;
                    if (addIfExists)
                    { 
                        str.AppendLine("IF EXISTS (SELECT * FROM sys.foreign_keys WHERE object_id = OBJECT_ID(N'" + fk.TableAndSchemaName.Split(new[] { '.' })[0].Replace("'", "''") + ".[" + fk.FKName.Replace("'", "''") + "]') AND parent_object_id = OBJECT_ID(N'" + fk.TableAndSchemaName.Replace("'", "''") + "'))");
                        str.AppendLine("   ALTER TABLE " + fk.TableAndSchemaName + " DROP CONSTRAINT [" + fk.FKName + "]");
                    }
                    str.Append("ALTER TABLE " + fk.TableAndSchemaName + " WITH NOCHECK ADD CONSTRAINT [" + fk.FKName + "] FOREIGN KEY (");
                    bool first = true;
                    foreach (var col in fk.Columns)
                    {
                        if (first)
                            first = false;
                        else
                            str.Append(", ");
                        str.Append("[" + col.ColName + "]");
                    }
                    str.AppendLine(")");
                    str.Append("REFERENCES " + fk.RefTableName + " (");
                    first = true;
                    foreach (var col in fk.Columns)
                    {
                        if (first)
                            first = false;
                        else
                            str.Append(", ");
                        str.Append("[" + col.RefColName + "]");
                    }
                    str.AppendLine(")");
                    // Only CASCADE can be written for update and delete; any other action produces
                    // no clause.
                    if (fk.OnUpdate)
                    {
                        str.AppendLine("ON UPDATE CASCADE");
                    }
                    if (fk.OnDelete)
                    {
                        str.AppendLine("ON DELETE CASCADE");
                    }
                    // NOT FOR REPLICATION is the last clause of a foreign key.
                    if (fk.NotForReplication)
                    {
                        str.AppendLine("NOT FOR REPLICATION");
                    }
                    str.AppendLine();
                }
            }
            return str.ToString();
        }
    }
}

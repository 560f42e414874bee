// Stand-in for SQL Server (test and development use only): the catalog as the sys views and the
// metadata queries of the program read it, built from the databases' current state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class CatalogViews
    {
        private static readonly SqlType Char2 = SqlType.Of("char", 2);

        private static IEnumerable<(int Id, string Name, string Schema, int Parent, string Type)> Objects(Database db)
        {
            foreach (var t in db.Tables)
            {
                yield return (t.Id, t.Name, t.Schema, 0, "U ");
                foreach (var i in t.Indexes.Where(i => i.ConstraintId != 0))
                    yield return (i.ConstraintId, i.Name, t.Schema, t.Id, i.PrimaryKey ? "PK" : "UQ");
                foreach (var c in t.Constraints)
                    yield return (c.Id, c.Name, t.Schema, t.Id, c.Type + " ");
            }
        }

        private static Table View(params (string Name, SqlType Type)[] columns)
        {
            var table = new Table();
            table.Columns.AddRange(columns.Select(c => new Column { Name = c.Name, Type = c.Type }));
            return table;
        }

        /// <summary>The catalog view a FROM names, or null for a user table.</summary>
        public static Table Get(Database db, string[] parts)
        {
            string name = parts[parts.Length - 1].ToLowerInvariant();
            bool sys = parts.Length > 1 && Names.Equal(parts[parts.Length - 2], "sys");
            int SchemaId(string schema) => db.Schemas.FindIndex(s => Names.Equal(s, schema)) + 1;
            Table view;
            if (sys && name == "schemas")
            {
                view = View(("name", SqlType.SysName), ("schema_id", SqlType.Int), ("principal_id", SqlType.Int));
                // Every schema reports principal_id 1 here, while in SQL Server the built-in
                // guest, INFORMATION_SCHEMA and sys schemas belong to other principals.
                view.Rows.AddRange(db.Schemas.Select(s => new object[] { s, SchemaId(s), 1 }));
            }
            else if (sys && name == "objects")
            {
                view = View(("name", SqlType.SysName), ("object_id", SqlType.Int), ("schema_id", SqlType.Int), ("parent_object_id", SqlType.Int), ("type", Char2), ("is_ms_shipped", SqlType.Bit));
                view.Rows.AddRange(Objects(db).Select(o => new object[] { o.Name, o.Id, SchemaId(o.Schema), o.Parent, o.Type, false }));
            }
            else if (!sys && name == "sysobjects")
            {
                view = View(("name", SqlType.SysName), ("id", SqlType.Int), ("xtype", Char2), ("type", Char2), ("parent_obj", SqlType.Int), ("uid", SqlType.SmallInt));
                // Here type repeats xtype; in SQL Server's sysobjects, primary key and unique
                // constraints have xtype PK or UQ but type K.
                view.Rows.AddRange(Objects(db).Select(o => new object[] { o.Name, o.Id, o.Type, o.Type, o.Parent, (short)SchemaId(o.Schema) }));
            }
            else if (sys && name == "indexes")
            {
                view = View(("object_id", SqlType.Int), ("name", SqlType.SysName), ("index_id", SqlType.Int), ("type", SqlType.TinyInt), ("is_unique", SqlType.Bit),
                    ("is_primary_key", SqlType.Bit), ("is_unique_constraint", SqlType.Bit), ("has_filter", SqlType.Bit), ("filter_definition", SqlType.NVarChar(-1)));
                foreach (var t in db.Tables)
                {
                    if (!t.Indexes.Any(i => i.Clustered)) view.Rows.Add(new object[] { t.Id, null, 0, (byte)0, false, false, false, false, null });
                    view.Rows.AddRange(t.Indexes.Select(i => new object[] { t.Id, i.Name, i.IndexId, (byte)(i.Clustered ? 1 : 2), i.Unique, i.PrimaryKey, i.UniqueConstraint, i.Filter != null, i.Filter }));
                }
            }
            else if (sys && name == "foreign_keys")
            {
                view = View(("name", SqlType.SysName), ("object_id", SqlType.Int), ("parent_object_id", SqlType.Int), ("referenced_object_id", SqlType.Int), ("schema_id", SqlType.Int), ("type", Char2));
                view.Rows.AddRange(db.Tables.SelectMany(t => t.Constraints.Where(c => c.Type == "F").Select(c => new object[] { c.Name, c.Id, t.Id, c.RefTable.Id, SchemaId(t.Schema), "F " })));
            }
            else if (sys)
            {
                // Any other sys view, such as sys.columns or sys.tables, raises error 208 in this
                // stub, though SQL Server has them.
                throw new SqlError(208, "Invalid object name '" + string.Join(".", parts) + "'.");
            }
            else
            {
                return null;
            }
            return view;
        }
    }

    /// <summary>
    /// The program's five catalog queries (tables and columns, index filters, indexes,
    /// constraints, foreign keys), known by their text, answered in the column types its readers
    /// read.
    /// </summary>
    public static class CatalogQueries
    {
        public static Func<Database, ResultSet> Match(string sql)
        {
            // Nothing is parsed or run. A query is matched by fragments of its
            // whitespace-collapsed, lower-cased text, and the chosen builder reads only the
            // database, so the query's WHERE clauses and parameters have no effect. Any other text
            // gives null.
            string text = Regex.Replace(sql, @"\s+", " ").ToLowerInvariant();
            if (text.Contains("sys.dm_db_partition_stats") && text.Contains("table_catalog")) return TablesAndColumns;
            if (text.Contains("indexkey_property") && text.Contains("sysindexkeys")) return Indexes;
            if (text.Contains("filter_definition is not null")) return Filters;
            if (text.Contains("o.xtype in ('d','c')")) return Constraints;
            if (text.Contains("sysforeignkeys")) return ForeignKeys;
            return null;
        }

        private static readonly StringComparer Order = StringComparer.OrdinalIgnoreCase;
        private static readonly int[] NoLength = { 34, 35, 36, 48, 52, 56, 58, 60, 61, 62, 98, 99, 104, 106, 108, 122, 127, 189 };
        private static readonly int[] WithPrecision = { 48, 52, 56, 59, 60, 62, 106, 108, 122, 127 };
        private static readonly int[] Radix10 = { 48, 52, 56, 60, 106, 108, 122, 127 };

        /// <summary>odbcscale: the scale of exact numeric and date-time types, NULL for the rest.</summary>
        private static int? OdbcScale(SqlType type) => Radix10.Contains(type.TypeId) || type.TypeId == 58 || type.TypeId == 61 ? type.ScaleValue : (int?)null;

        private static ResultSet TablesAndColumns(Database db)
        {
            var set = new ResultSet()
                .Add("TABLE_CATALOG", SqlType.SysName).Add("TABLE_SCHEMA", SqlType.SysName).Add("TABLE_NAME", SqlType.SysName).Add("COLUMN_NAME", SqlType.SysName)
                .Add("ORDINAL_POSITION", SqlType.Int).Add("IS_NULLABLE", SqlType.Of("varchar", 3)).Add("DATA_TYPE", SqlType.SysName)
                .Add("CHARACTER_MAXIMUM_LENGTH", SqlType.Int).Add("NUMERIC_PRECISION", SqlType.TinyInt).Add("NUMERIC_PRECISION_RADIX", SqlType.SmallInt)
                .Add("NUMERIC_SCALE", SqlType.Int).Add("DATETIME_PRECISION", SqlType.SmallInt).Add("COLLATION_NAME", SqlType.SysName)
                .Add("ISREPLICATED", SqlType.Int).Add("Id", SqlType.Int).Add("Seed", SqlType.Of("numeric", 0, 38, 0)).Add("Incr", SqlType.Of("numeric", 0, 38, 0))
                .Add("defaultDefinition", SqlType.NVarChar(4000)).Add("rowcnt", SqlType.BigInt).Add("dpages", SqlType.BigInt)
                .Add("IsAnsiNullsOn", SqlType.Int).Add("IsQuotedIdentOn", SqlType.Int).Add("UsesAnsiTrim", SqlType.Int)
                .Add("iscomputed", SqlType.Bit).Add("IsPersisted", SqlType.Bit).Add("ComputedColumnDefinition", SqlType.NVarChar(-1))
                .Add("groupname", SqlType.SysName).Add("grouptype", SqlType.Of("char", 2));
            foreach (var t in db.Tables.OrderBy(t => t.Schema, Order).ThenBy(t => t.Name, Order))
            {
                for (int i = 0; i < t.Columns.Count; i++)
                {
                    var c = t.Columns[i];
                    int id = c.Type.TypeId;
                    // Replication, computed columns, ANSI trim and the filegroup are fixed here
                    // (0, false, 1, PRIMARY) for every column, where SQL Server reports each
                    // table's own settings.
                    set.Rows.Add(new object[]
                    {
                        db.Name, t.Schema, t.Name, c.Name, i + 1, c.Nullable ? "YES" : "NO", c.Type.Name,
                        NoLength.Contains(id) ? (object)null : c.Type.MaxLength,
                        WithPrecision.Contains(id) ? (object)c.Type.PrecisionValue : null,
                        Radix10.Contains(id) ? (short)10 : id == 59 || id == 62 ? (short)2 : (object)null,
                        id == 58 || id == 61 ? null : (object)OdbcScale(c.Type),
                        id == 58 || id == 61 ? (object)(short)OdbcScale(c.Type).Value : null,
                        c.Collation, 0, t.Id, c.IdentitySeed, c.IdentityIncrement, c.Default?.Definition,
                        (long)t.Rows.Count, t.Pages, t.AnsiNulls ? 1 : 0, t.QuotedIdentifier ? 1 : 0, 1, false, null, null, "PRIMARY", "FG"
                    });
                }
            }
            return set;
        }

        private static ResultSet Indexes(Database db)
        {
            var set = new ResultSet().Add("id", SqlType.Int).Add("IndexName", SqlType.SysName).Add("indid", SqlType.SmallInt).Add("keyno", SqlType.SmallInt)
                .Add("ColumnName", SqlType.SysName).Add("isDescending", SqlType.Int).Add("IsClustered", SqlType.Int).Add("IsUnique", SqlType.Int).Add("xtype", SqlType.Of("char", 2));
            foreach (var t in db.Tables.OrderBy(t => t.Id))
            {
                foreach (var i in t.Indexes.OrderBy(i => i.IndexId))
                {
                    string xtype = i.PrimaryKey ? "PK" : i.UniqueConstraint ? "UQ" : null;
                    foreach (var include in i.Includes.OrderBy(c => c, Order))
                        set.Rows.Add(new object[] { t.Id, i.Name, (short)i.IndexId, (short)0, include, 0, i.Clustered ? 1 : 0, i.Unique ? 1 : 0, xtype });
                    for (int k = 0; k < i.Keys.Count; k++)
                        set.Rows.Add(new object[] { t.Id, i.Name, (short)i.IndexId, (short)(k + 1), i.Keys[k].Key, i.Keys[k].Value ? 1 : 0, i.Clustered ? 1 : 0, i.Unique ? 1 : 0, xtype });
                }
            }
            return set;
        }

        private static ResultSet Filters(Database db)
        {
            var set = new ResultSet().Add("object_id", SqlType.Int).Add("index_id", SqlType.Int).Add("filter_definition", SqlType.NVarChar(-1));
            set.Rows.AddRange(db.Tables.SelectMany(t => t.Indexes.Where(i => i.Filter != null).Select(i => new object[] { t.Id, i.IndexId, i.Filter })));
            return set;
        }

        private static ResultSet Constraints(Database db)
        {
            var set = new ResultSet().Add("ParentId", SqlType.Int).Add("ColumnName", SqlType.SysName).Add("ConstraintName", SqlType.SysName)
                .Add("xtype", SqlType.Of("char", 2)).Add("text", SqlType.NVarChar(4000));
            set.Rows.AddRange(db.Tables.SelectMany(t => t.Constraints.Where(c => c.Type == "D" || c.Type == "C")
                    .Select(c => new object[] { t.Id, c.Column?.Name, c.Name, c.Type + " ", c.Definition }))
                .OrderBy(r => (int)r[0]).ThenBy(r => (string)r[2], Order).ThenBy(r => (string)r[1], Order));
            return set;
        }

        private static ResultSet ForeignKeys(Database db)
        {
            var set = new ResultSet().Add("fkName", SqlType.SysName).Add("tableId", SqlType.Int).Add("refTableId", SqlType.Int).Add("OnDelete", SqlType.Int)
                .Add("OnUpdate", SqlType.Int).Add("NotForReplicacion", SqlType.Int).Add("colName", SqlType.SysName).Add("refColName", SqlType.SysName);
            var keys = db.Tables.SelectMany(t => t.Constraints.Where(c => c.Type == "F").Select(c => (Table: t, Key: c)))
                .OrderBy(k => k.Key.RefTable.Id).ThenBy(k => k.Key.Name, Order);
            foreach (var (table, key) in keys)
            {
                for (int i = 0; i < key.Columns.Count; i++)
                    set.Rows.Add(new object[] { key.Name, table.Id, key.RefTable.Id, key.OnDelete ? 1 : 0, key.OnUpdate ? 1 : 0, key.NotForReplication ? 1 : 0, key.Columns[i], key.RefColumns[i] });
            }
            return set;
        }
    }
}

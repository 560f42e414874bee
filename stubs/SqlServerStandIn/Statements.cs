// Stand-in for SQL Server (test and development use only): runs T-SQL batches against the
// in-memory databases.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn
{
    public class ResultColumn
    {
        public string Name;
        public SqlType Type;
        public bool Nullable = true;
        public bool Identity;
    }

    public class ResultSet
    {
        public List<ResultColumn> Columns = new List<ResultColumn>();
        public List<object[]> Rows = new List<object[]>();

        public ResultSet Add(string name, SqlType type)
        {
            Columns.Add(new ResultColumn { Name = name, Type = type });
            return this;
        }
    }

    /// <summary>What one statement gives back: a result set, a row count, or neither.</summary>
    public class StatementResult
    {
        public ResultSet Set;
        public long? RowCount;
    }

    public class Session
    {
        public Server Server;
        public Database Database;
        public bool FormatOnly;
        public bool AnsiNulls = true;
        public bool QuotedIdentifier = true;
        public Dictionary<string, object> Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Table BulkTable;
        public bool BulkKeepNulls;

        public object Parameter(string name)
        {
            if (!Parameters.TryGetValue(name, out var value)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            return value;
        }
    }

    public delegate void Statement(Session session, List<StatementResult> results);

    public static class Statements
    {
        public static List<StatementResult> Execute(Session session, string sql)
        {
            var results = new List<StatementResult>();
            var catalogQuery = CatalogQueries.Match(sql);
            if (catalogQuery != null)
            {
                results.Add(new StatementResult { Set = catalogQuery(session.Database), RowCount = null });
                return results;
            }
            var parser = new Parser(new Lexer(sql).Tokens, sql);
            while (!parser.AtEnd)
            {
                if (parser.AcceptSymbol(";")) continue;
                Parse(parser)(session, results);
            }
            return results;
        }

        private static Statement Parse(Parser p)
        {
            if (p.Accept("SET")) return ParseSet(p);
            if (p.Accept("USE"))
            {
                string name = p.Name();
                return (s, r) => s.Database = s.Server.GetDatabase(name);
            }
            if (p.Accept("IF"))
            {
                var condition = p.Expression();
                var then = Parse(p);
                var otherwise = p.Accept("ELSE") ? Parse(p) : null;
                return (s, r) =>
                {
                    if (Logic.Truth(condition(new EvalContext { Session = s })) == true) then(s, r);
                    else otherwise?.Invoke(s, r);
                };
            }
            if (p.Accept("BEGIN"))
            {
                var block = new List<Statement>();
                while (!p.Accept("END"))
                {
                    if (p.AtEnd) throw p.Syntax();
                    if (!p.AcceptSymbol(";")) block.Add(Parse(p));
                }
                return (s, r) => block.ForEach(statement => statement(s, r));
            }
            if (p.Accept("EXEC") || p.Accept("EXECUTE")) return ParseExec(p);
            if (p.Accept("SELECT"))
            {
                p.Position--;
                var select = ParseSelect(p);
                return (s, r) => r.Add(new StatementResult { Set = select(s) });
            }
            if (p.Accept("INSERT")) return ParseInsert(p);
            if (p.Accept("CREATE")) return ParseCreate(p);
            if (p.Accept("ALTER"))
            {
                p.Expect("TABLE");
                return ParseAlterTable(p);
            }
            if (p.Accept("DROP")) return ParseDrop(p);
            if (p.Accept("TRUNCATE"))
            {
                p.Expect("TABLE");
                var name = p.MultiPartName();
                return (s, r) =>
                {
                    var table = s.Database.GetTable(name);
                    if (ReferencingKeys(s.Database, table).Any())
                        throw new SqlError(4712, "Cannot truncate table '" + string.Join(".", name) + "' because it is being referenced by a FOREIGN KEY constraint.");
                    table.Rows.Clear();
                    table.Columns.ForEach(c => c.IdentityCurrent = null);
                };
            }
            // UPDATE, DELETE, DECLARE and any other statement not handled above reach this line as
            // syntax error 102, although SQL Server runs them.
            throw p.Syntax();
        }

        private static Statement ParseSet(Parser p)
        {
            string option = p.Name().ToUpperInvariant();
            string[] table = option == "IDENTITY_INSERT" ? p.MultiPartName() : null;
            bool on = p.Accept("ON");
            if (!on && !p.Accept("OFF")) p.Position++;
            return (s, r) =>
            {
                // SET IDENTITY_INSERT only checks that the table exists and changes nothing.
                // Insert takes explicit identity values whether the option is ON or OFF, while SQL
                // Server raises error 544 unless it is ON. Other options not listed below are
                // accepted and ignored.
                if (table != null) s.Database.GetTable(table);
                if (option == "FMTONLY") s.FormatOnly = on;
                if (option == "ANSI_NULLS") s.AnsiNulls = on;
                if (option == "QUOTED_IDENTIFIER") s.QuotedIdentifier = on;
            };
        }

        private static Statement ParseExec(Parser p)
        {
            var name = p.MultiPartName();
            string procedure = name[name.Length - 1].ToLowerInvariant();
            var args = new List<KeyValuePair<string, Expr>>();
            if (!p.AtEnd && !p.IsSymbol(";") && (p.Current.Kind != TokenKind.Word || p.Next.Kind == TokenKind.Symbol && p.Next.Text == "="))
            {
                do
                {
                    string argName = p.Current.Kind == TokenKind.Variable && p.Next.Text == "=" ? p.Current.Text : null;
                    if (argName != null) p.Position += 2;
                    args.Add(new KeyValuePair<string, Expr>(argName, p.Expression()));
                } while (p.AcceptSymbol(","));
            }
            return (s, r) =>
            {
                var context = new EvalContext { Session = s };
                if (procedure == "sp_executesql")
                {
                    var inner = new Session { Server = s.Server, Database = s.Database, AnsiNulls = s.AnsiNulls, QuotedIdentifier = s.QuotedIdentifier, FormatOnly = s.FormatOnly };
                    // Positional values after the statement text and parameter list are dropped
                    // here, and the parameter list itself is never read. SQL Server binds
                    // positional values to the declared parameters in order.
                    foreach (var arg in args.Skip(2).Where(a => a.Key != null)) inner.Parameters[arg.Key] = arg.Value(context);
                    r.AddRange(Execute(inner, (string)args[0].Value(context)));
                    // A USE inside the dynamic batch carries back to the caller here. In SQL
                    // Server, the caller's database is restored when sp_executesql returns.
                    s.Database = inner.Database;
                }
                else if (procedure.StartsWith("sp_tablecollations", StringComparison.Ordinal))
                {
                    var table = s.Database.GetTable(Names.Split((string)args[0].Value(context)));
                    var set = new ResultSet().Add("colid", SqlType.Int).Add("name", SqlType.SysName).Add("tds_collation", SqlType.Of("binary", 5)).Add("collation", SqlType.SysName);
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        var column = table.Columns[i];
                        set.Rows.Add(new object[] { i + 1, column.Name, column.Collation == null ? null : Tds.Collation, column.Collation });
                    }
                    r.Add(new StatementResult { Set = set });
                }
                else
                {
                    // Only sp_executesql and names starting with sp_tablecollations run here. Any
                    // other procedure, system procedures included, gives error 2812, though SQL
                    // Server has many of them.
                    throw new SqlError(2812, "Could not find stored procedure '" + string.Join(".", name) + "'.");
                }
            };
        }

        private class SelectItem
        {
            public Expr Expr;
            public string Name;
            public string ColumnName;
            public bool Aggregate;
            public SqlType Type;
        }

        public static Func<Session, ResultSet> ParseSelect(Parser p)
        {
            p.Expect("SELECT");
            int? top = null;
            if (p.Accept("TOP")) top = Convert.ToInt32(p.Expression()(new EvalContext()), CultureInfo.InvariantCulture);
            var items = new List<SelectItem>();
            bool star = false;
            do
            {
                if (p.AcceptSymbol("*")) { star = true; continue; }
                int start = p.Position;
                bool plainColumn = p.Current.Kind == TokenKind.Word || p.Current.Kind == TokenKind.QuotedName;
                var item = new SelectItem { Aggregate = p.Is("COUNT") || p.Is("COUNT_BIG") };
                item.Type = p.Is("COUNT_BIG") ? SqlType.BigInt : item.Aggregate ? SqlType.Int : null;
                item.Expr = p.Expression();
                if (plainColumn && !item.Aggregate)
                {
                    var parts = Names.Split(p.TextFrom(start));
                    if (parts != null) item.ColumnName = item.Name = parts[parts.Length - 1];
                }
                if (p.Accept("AS") || p.Current.Kind == TokenKind.QuotedName || p.Current.Kind == TokenKind.Word && !IsClauseWord(p)) item.Name = p.Name();
                items.Add(item);
            } while (p.AcceptSymbol(","));

            string[] from = null;
            if (p.Accept("FROM"))
            {
                from = p.MultiPartName();
                if (p.Accept("AS") || p.Current.Kind == TokenKind.Word && !IsClauseWord(p) && !p.Is("WITH")) p.Name();
                if (p.Accept("WITH") || p.IsSymbol("(") ) p.SkipOptionalParentheses();
            }
            // Only one table or catalog view can follow FROM. Joins, GROUP BY and UNION, which SQL
            // Server supports, end in a syntax error here.
            Expr where = p.Accept("WHERE") ? p.Expression() : null;
            var order = new List<KeyValuePair<Expr, bool>>();
            if (p.Accept("ORDER"))
            {
                p.Expect("BY");
                do
                {
                    var e = p.Expression();
                    bool descending = p.Accept("DESC");
                    if (!descending) p.Accept("ASC");
                    order.Add(new KeyValuePair<Expr, bool>(e, descending));
                } while (p.AcceptSymbol(","));
            }

            return session =>
            {
                var source = from == null ? null : CatalogViews.Get(session.Database, from) ?? session.Database.GetTable(from);
                var set = new ResultSet();
                if (star)
                {
                    if (source == null) throw new SqlError(263, "Must specify table to select from.");
                    foreach (var c in source.Columns)
                        set.Columns.Add(new ResultColumn { Name = c.Name, Type = c.Type, Nullable = c.Nullable, Identity = c.IdentitySeed.HasValue });
                }
                foreach (var item in items)
                {
                    var column = item.ColumnName != null && source != null ? source.Columns.FirstOrDefault(c => Names.Equal(c.Name, item.ColumnName)) : null;
                    set.Columns.Add(new ResultColumn { Name = item.Name ?? "", Type = item.Type ?? column?.Type, Nullable = column?.Nullable ?? true, Identity = column?.IdentitySeed.HasValue ?? false });
                }

                var rows = source == null ? new List<object[]> { new object[0] } : source.Rows;
                var matching = new List<object[]>();
                foreach (var row in rows)
                {
                    var context = RowContext(session, source, row);
                    if (where == null || Logic.Truth(where(context)) == true) matching.Add(row);
                }
                if (order.Count > 0)
                {
                    var keys = matching.ToDictionary(row => row, row => order.Select(o => o.Key(RowContext(session, source, row))).ToArray());
                    matching.Sort((a, b) =>
                    {
                        for (int i = 0; i < order.Count; i++)
                        {
                            object x = keys[a][i], y = keys[b][i];
                            int c = x == null ? (y == null ? 0 : -1) : y == null ? 1 : Logic.Compare(x, y).Value;
                            if (c != 0) return order[i].Value ? -c : c;
                        }
                        return 0;
                    });
                }
                // TOP cuts the filtered rows before COUNT runs, so `SELECT TOP 1 COUNT(*)` gives
                // at most 1 here. SQL Server counts every matching row and applies TOP to the
                // single result row.
                if (top.HasValue) matching = matching.Take(top.Value).ToList();

                if (items.Any(i => i.Aggregate))
                {
                    var context = new EvalContext { Session = session, Count = items.First(i => i.Aggregate).Type == SqlType.BigInt ? (object)(long)matching.Count : matching.Count };
                    set.Rows.Add(items.Select(i => i.Expr(context)).ToArray());
                }
                else
                {
                    foreach (var row in matching)
                    {
                        var context = RowContext(session, source, row);
                        set.Rows.Add((star ? row : new object[0]).Concat(items.Select(i => i.Expr(context))).ToArray());
                    }
                }
                for (int i = 0; i < set.Columns.Count; i++)
                {
                    if (set.Columns[i].Type == null)
                        set.Columns[i].Type = TypeOf(set.Rows.Select(r => r[i]).FirstOrDefault(v => v != null));
                }
                if (session.FormatOnly) set.Rows.Clear();
                return set;
            };
        }

        private static bool IsClauseWord(Parser p) =>
            new[] { "FROM", "WHERE", "ORDER", "GROUP", "UNION", "SET", "SELECT", "INSERT", "IF", "EXEC", "CREATE", "ALTER", "DROP", "TRUNCATE", "ELSE", "END", "BEGIN", "USE" }.Any(p.Is);

        private static EvalContext RowContext(Session session, Table source, object[] row) =>
            new EvalContext { Session = session, Column = name => row[source?.ColumnIndex(name) ?? throw new SqlError(207, "Invalid column name '" + name + "'.")] };

        private static SqlType TypeOf(object value)
        {
            switch (value)
            {
                case null: return SqlType.Int;
                case long _: return SqlType.BigInt;
                case int _: return SqlType.Int;
                case short _: return SqlType.SmallInt;
                case byte _: return SqlType.TinyInt;
                case bool _: return SqlType.Bit;
                case decimal _: return SqlType.Of("decimal", 0, 38, 10);
                case double _: return SqlType.Of("float");
                case DateTime _: return SqlType.Of("datetime");
                case byte[] _: return SqlType.Of("varbinary", -1);
                // Any other value, text included, is typed nvarchar(max) here. SQL Server types a
                // literal such as 'abc' as varchar(3).
                default: return SqlType.NVarChar(-1);
            }
        }

        private static Statement ParseInsert(Parser p)
        {
            if (p.Accept("BULK"))
            {
                var bulkName = p.MultiPartName();
                p.SkipOptionalParentheses();
                bool keepNulls = false;
                if (p.Accept("WITH"))
                {
                    p.ExpectSymbol("(");
                    int start = p.Position;
                    p.SkipBalanced();
                    keepNulls = p.TextFrom(start).ToUpperInvariant().Contains("KEEP_NULLS");
                    p.ExpectSymbol(")");
                }
                return (s, r) =>
                {
                    s.BulkTable = s.Database.GetTable(bulkName);
                    s.BulkKeepNulls = keepNulls;
                };
            }
            p.Accept("INTO");
            var name = p.MultiPartName();
            List<string> columns = null;
            if (p.AcceptSymbol("("))
            {
                columns = new List<string> { p.Name() };
                while (p.AcceptSymbol(",")) columns.Add(p.Name());
                p.ExpectSymbol(")");
            }
            p.Expect("VALUES");
            var rows = new List<List<Expr>>();
            do
            {
                p.ExpectSymbol("(");
                var values = new List<Expr> { p.Expression() };
                while (p.AcceptSymbol(",")) values.Add(p.Expression());
                p.ExpectSymbol(")");
                rows.Add(values);
            } while (p.AcceptSymbol(","));
            return (s, r) =>
            {
                var table = s.Database.GetTable(name);
                var names = columns ?? table.Columns.Where(c => !c.IdentitySeed.HasValue).Select(c => c.Name).ToList();
                var context = new EvalContext { Session = s };
                var inserted = rows.Select(values =>
                {
                    // Error 110 is raised whichever side is longer. SQL Server gives error 109
                    // when the column list is longer than the values.
                    if (values.Count != names.Count) throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
                    return names.Select((n, i) => new KeyValuePair<string, object>(n, values[i](context))).ToList();
                }).ToList();
                r.Add(new StatementResult { RowCount = Insert(table, inserted, true) });
            };
        }

        /// <summary>
        /// Adds rows given as (column, value) pairs. A column not given takes its identity value,
        /// then its default, then NULL; so does a NULL when keepNulls is false.
        /// </summary>
        public static long Insert(Table table, List<List<KeyValuePair<string, object>>> rows, bool keepNulls)
        {
            var newRows = new List<object[]>();
            var identities = table.Columns.Select(c => c.IdentityCurrent).ToArray();
            foreach (var given in rows)
            {
                var row = new object[table.Columns.Count];
                var set = new bool[table.Columns.Count];
                foreach (var pair in given)
                {
                    int i = table.ColumnIndex(pair.Key);
                    row[i] = table.Columns[i].Type.Coerce(pair.Value);
                    set[i] = row[i] != null || keepNulls;
                }
                for (int i = 0; i < row.Length; i++)
                {
                    var column = table.Columns[i];
                    if (column.IdentitySeed.HasValue)
                    {
                        // A NULL given for an identity column takes the next identity value here,
                        // where SQL Server rejects the NULL with an error.
                        if (set[i] && row[i] != null)
                        {
                            long value = Convert.ToInt64(row[i], CultureInfo.InvariantCulture);
                            identities[i] = identities[i].HasValue ? Math.Max(identities[i].Value, value) : value;
                        }
                        else
                        {
                            identities[i] = identities[i].HasValue ? identities[i] + (long)column.IdentityIncrement.Value : (long)column.IdentitySeed.Value;
                            row[i] = column.Type.Coerce(identities[i]);
                        }
                    }
                    else if (!set[i] && column.Default != null)
                    {
                        row[i] = column.Type.Coerce(new Parser(new Lexer(column.Default.Definition).Tokens, column.Default.Definition).Expression()(new EvalContext()));
                    }
                    if (row[i] == null && !column.Nullable)
                        throw new SqlError(515, "Cannot insert the value NULL into column '" + column.Name + "', table '" + table.Schema + "." + table.Name + "'; column does not allow nulls. INSERT fails.");
                }
                newRows.Add(row);
            }
            // No unique, primary key, CHECK or foreign key rule is tested before rows are added,
            // so duplicate and orphan rows go in. SQL Server rejects such rows.
            table.Rows.AddRange(newRows);
            for (int i = 0; i < identities.Length; i++) table.Columns[i].IdentityCurrent = identities[i];
            return newRows.Count;
        }

        private static Statement ParseCreate(Parser p)
        {
            if (p.Accept("SCHEMA"))
            {
                string schema = p.Name();
                if (p.Accept("AUTHORIZATION")) p.Name();
                return (s, r) =>
                {
                    if (s.Database.Schemas.Any(x => Names.Equal(x, schema))) throw new SqlError(2714, "There is already an object named '" + schema + "' in the database.");
                    s.Database.Schemas.Add(schema);
                };
            }
            if (p.Accept("DATABASE"))
            {
                string database = p.Name();
                return (s, r) => s.Server.GetDatabase(database);
            }
            if (p.Accept("TABLE")) return ParseCreateTable(p);

            bool unique = p.Accept("UNIQUE");
            bool clustered = p.Accept("CLUSTERED");
            if (!clustered) p.Accept("NONCLUSTERED");
            p.Expect("INDEX");
            string indexName = p.Name();
            p.Expect("ON");
            var tableName = p.MultiPartName();
            var keys = IndexKeys(p);
            var includes = new List<string>();
            if (p.Accept("INCLUDE"))
            {
                p.ExpectSymbol("(");
                do includes.Add(p.Name()); while (p.AcceptSymbol(","));
                p.ExpectSymbol(")");
            }
            string filter = null;
            if (p.Accept("WHERE"))
            {
                int start = p.Position;
                p.Expression();
                filter = "(" + StripParentheses(p.TextFrom(start)) + ")";
            }
            SkipIndexOptions(p);
            return (s, r) =>
            {
                var table = s.Database.GetTable(tableName);
                if (table.Indexes.Any(i => Names.Equal(i.Name, indexName)))
                    throw new SqlError(1913, "The operation failed because an index or statistics with name '" + indexName + "' already exists on table '" + table.Schema + "." + table.Name + "'.");
                keys.Concat(includes.Select(c => new KeyValuePair<string, bool>(c, false))).ToList().ForEach(k => table.ColumnIndex(k.Key));
                AddIndex(table, new Index { Name = indexName, Clustered = clustered, Unique = unique, Keys = keys, Includes = includes, Filter = filter });
            };
        }

        private static void AddIndex(Table table, Index index)
        {
            if (index.Clustered && table.Indexes.Any(i => i.Clustered))
                throw new SqlError(1902, "Cannot create more than one clustered index on table '" + table.Schema + "." + table.Name + "'. Drop the existing clustered index before creating another.");
            index.IndexId = index.Clustered ? 1 : Math.Max(1, table.Indexes.Select(i => i.IndexId).DefaultIfEmpty(1).Max()) + 1;
            table.Indexes.Add(index);
        }

        private static List<KeyValuePair<string, bool>> IndexKeys(Parser p)
        {
            var keys = new List<KeyValuePair<string, bool>>();
            p.ExpectSymbol("(");
            do
            {
                string column = p.Name();
                bool descending = p.Accept("DESC");
                if (!descending) p.Accept("ASC");
                keys.Add(new KeyValuePair<string, bool>(column, descending));
            } while (p.AcceptSymbol(","));
            p.ExpectSymbol(")");
            return keys;
        }

        private static void SkipIndexOptions(Parser p)
        {
            if (p.Accept("WITH")) p.SkipOptionalParentheses();
            if (p.Accept("ON")) p.Name();
        }

        /// <summary>Drops the parentheses that wrap the whole text, however many.</summary>
        public static string StripParentheses(string text)
        {
            text = text.Trim();
            while (text.StartsWith("(") && text.EndsWith(")"))
            {
                int depth = 0, i = 0;
                for (; i < text.Length; i++)
                {
                    if (text[i] == '(') depth++;
                    else if (text[i] == ')' && --depth == 0) break;
                }
                if (i != text.Length - 1) break;
                text = text.Substring(1, text.Length - 2).Trim();
            }
            return text;
        }

        private static Statement ParseCreateTable(Parser p)
        {
            var name = p.MultiPartName();
            p.ExpectSymbol("(");
            var columns = new List<Column>();
            var constraints = new List<Action<Session, Table>>();
            do
            {
                if (p.Is("CONSTRAINT") || p.Is("PRIMARY") || p.Is("UNIQUE") || p.Is("FOREIGN") || p.Is("CHECK"))
                {
                    constraints.Add(ParseConstraint(p, null));
                    continue;
                }
                var column = new Column { Name = p.Name() };
                string typeName = p.Name();
                int length = 0;
                byte precision = 0, scale = 0;
                if (p.AcceptSymbol("("))
                {
                    if (p.Accept("MAX")) length = -1;
                    else
                    {
                        length = int.Parse(p.Current.Text, CultureInfo.InvariantCulture);
                        p.Position++;
                        precision = (byte)Math.Min(length, 38);
                        if (p.AcceptSymbol(","))
                        {
                            scale = byte.Parse(p.Current.Text, CultureInfo.InvariantCulture);
                            p.Position++;
                        }
                    }
                    p.ExpectSymbol(")");
                }
                column.Type = Names.Equal(typeName, "float") || Names.Equal(typeName, "real") ? SqlType.Of(typeName) : SqlType.Of(typeName, length, precision, scale);
                // New text columns always start with SQL_Latin1_General_CP1_CI_AS here. SQL Server
                // gives them the database's default collation.
                if (column.Type.IsText) column.Collation = "SQL_Latin1_General_CP1_CI_AS";
                while (!p.IsSymbol(",") && !p.IsSymbol(")"))
                {
                    if (p.Accept("COLLATE")) { column.Collation = p.Name(); continue; }
                    if (p.Accept("IDENTITY"))
                    {
                        column.IdentitySeed = 1;
                        column.IdentityIncrement = 1;
                        if (p.AcceptSymbol("("))
                        {
                            column.IdentitySeed = Convert.ToDecimal(p.Expression()(new EvalContext()), CultureInfo.InvariantCulture);
                            p.ExpectSymbol(",");
                            column.IdentityIncrement = Convert.ToDecimal(p.Expression()(new EvalContext()), CultureInfo.InvariantCulture);
                            p.ExpectSymbol(")");
                        }
                        column.Nullable = false;
                        continue;
                    }
                    if (p.Accept("NOT")) { p.Expect("NULL"); column.Nullable = false; continue; }
                    if (p.Accept("NULL")) continue;
                    constraints.Add(ParseConstraint(p, column.Name));
                }
                columns.Add(column);
            } while (p.AcceptSymbol(","));
            p.ExpectSymbol(")");
            if (p.Accept("WITH")) p.SkipOptionalParentheses();
            while (p.Accept("ON") || p.Accept("TEXTIMAGE_ON")) p.Name();
            return (s, r) =>
            {
                if (!s.Database.Schemas.Any(x => Names.Equal(x, Names.SchemaOf(name)))) throw new SqlError(2760, "The specified schema name \"" + Names.SchemaOf(name) + "\" either does not exist or you do not have permission to use it.");
                if (s.Database.ObjectId(string.Join(".", name.Select(n => "[" + n + "]"))) != null) throw new SqlError(2714, "There is already an object named '" + name.Last() + "' in the database.");
                var table = new Table { Id = s.Database.NewObjectId(), Schema = s.Database.Schemas.First(x => Names.Equal(x, Names.SchemaOf(name))), Name = name.Last(), AnsiNulls = s.AnsiNulls, QuotedIdentifier = s.QuotedIdentifier };
                table.Columns.AddRange(columns.Select(c => new Column { Name = c.Name, Type = c.Type, Nullable = c.Nullable, IdentitySeed = c.IdentitySeed, IdentityIncrement = c.IdentityIncrement, Collation = c.Collation }));
                s.Database.Tables.Add(table);
                constraints.ForEach(add => add(s, table));
            };
        }

        private static Statement ParseAlterTable(Parser p)
        {
            var name = p.MultiPartName();
            // WITH CHECK and WITH NOCHECK are read and ignored, and rows already in the table are
            // never tested against the added constraint. SQL Server tests them unless WITH NOCHECK
            // is given.
            if (p.Accept("WITH") && !p.Accept("NOCHECK")) p.Expect("CHECK");
            if (p.Accept("DROP"))
            {
                p.Expect("CONSTRAINT");
                string constraintName = p.Name();
                return (s, r) =>
                {
                    var table = s.Database.GetTable(name);
                    if (table.Constraints.RemoveAll(c => Names.Equal(c.Name, constraintName)) > 0)
                    {
                        table.Columns.Where(c => c.Default != null && Names.Equal(c.Default.Name, constraintName)).ToList().ForEach(c => c.Default = null);
                        return;
                    }
                    var index = table.Indexes.FirstOrDefault(i => i.ConstraintId != 0 && Names.Equal(i.Name, constraintName));
                    if (index == null) throw new SqlError(3728, "'" + constraintName + "' is not a constraint.");
                    if (index.PrimaryKey && ReferencingKeys(s.Database, table).Any())
                        throw new SqlError(3725, "The constraint '" + constraintName + "' is being referenced by a foreign key.");
                    table.Indexes.Remove(index);
                };
            }
            p.Expect("ADD");
            var add = ParseConstraint(p, null);
            return (s, r) => add(s, s.Database.GetTable(name));
        }

        /// <summary>
        /// A constraint of CREATE TABLE or ALTER TABLE ... ADD. A column-level constraint knows its
        /// column; DEFAULT ... FOR names it.
        /// </summary>
        private static Action<Session, Table> ParseConstraint(Parser p, string column)
        {
            string name = p.Accept("CONSTRAINT") ? p.Name() : null;
            if (p.Accept("PRIMARY") || p.Is("UNIQUE"))
            {
                bool primaryKey = !p.Accept("UNIQUE");
                if (primaryKey) p.Expect("KEY");
                bool? clustered = p.Accept("CLUSTERED") ? true : p.Accept("NONCLUSTERED") ? false : (bool?)null;
                var keys = column != null && !p.IsSymbol("(") ? new List<KeyValuePair<string, bool>> { new KeyValuePair<string, bool>(column, false) } : IndexKeys(p);
                SkipIndexOptions(p);
                return (s, table) =>
                {
                    if (primaryKey && table.Indexes.Any(i => i.PrimaryKey)) throw new SqlError(1779, "Table '" + table.Name + "' already has a primary key defined on it.");
                    keys.ForEach(k => table.ColumnIndex(k.Key));
                    string indexName = name ?? (primaryKey ? "PK__" : "UQ__") + table.Name + "__" + s.Database.NewObjectId().ToString("X8", CultureInfo.InvariantCulture);
                    CheckNewName(s.Database, table, indexName);
                    AddIndex(table, new Index
                    {
                        Name = indexName, Clustered = clustered ?? (primaryKey && !table.Indexes.Any(i => i.Clustered)), Unique = true,
                        PrimaryKey = primaryKey, UniqueConstraint = !primaryKey, ConstraintId = s.Database.NewObjectId(), Keys = keys
                    });
                };
            }
            var constraint = new Constraint { Name = name };
            if (p.Accept("DEFAULT"))
            {
                int start = p.Position;
                p.Expression();
                string core = StripParentheses(p.TextFrom(start));
                constraint.Type = "D";
                // Kept as SQL Server keeps it: "((0))" for a number, "(getdate())" otherwise.
                constraint.Definition = decimal.TryParse(core, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? "((" + core + "))" : "(" + core + ")";
                string target = p.Accept("FOR") ? p.Name() : column;
                return (s, table) =>
                {
                    var col = table.Columns[table.ColumnIndex(target)];
                    if (col.Default != null) throw new SqlError(1781, "Column already has a DEFAULT bound to it.");
                    AddConstraint(s, table, Copy(constraint, "DF__"), c => { c.Column = col; col.Default = c; });
                };
            }
            if (p.Accept("CHECK"))
            {
                if (p.Accept("NOT")) { p.Expect("FOR"); p.Expect("REPLICATION"); constraint.NotForReplication = true; }
                constraint.Type = "C";
                constraint.Definition = "(" + StripParentheses(p.Parenthesized()) + ")";
                return (s, table) => AddConstraint(s, table, Copy(constraint, "CK__"), c => { });
            }
            if (p.Accept("FOREIGN"))
            {
                p.Expect("KEY");
                constraint.Columns = IndexKeys(p).Select(k => k.Key).ToList();
            }
            else if (column != null && p.Is("REFERENCES"))
            {
                constraint.Columns.Add(column);
            }
            else throw p.Syntax();
            p.Expect("REFERENCES");
            var refName = p.MultiPartName();
            var refColumns = p.IsSymbol("(") ? IndexKeys(p).Select(k => k.Key).ToList() : null;
            constraint.Type = "F";
            while (true)
            {
                if (p.Accept("ON"))
                {
                    bool delete = p.Accept("DELETE");
                    if (!delete) p.Expect("UPDATE");
                    bool cascade = p.Accept("CASCADE");
                    if (!cascade && p.Accept("NO")) p.Expect("ACTION");
                    else if (!cascade && p.Accept("SET")) p.Name();
                    if (delete) constraint.OnDelete = cascade; else constraint.OnUpdate = cascade;
                }
                else if (p.Accept("NOT"))
                {
                    // The last clause of a foreign key: ON DELETE/UPDATE after it is a syntax error.
                    p.Expect("FOR");
                    p.Expect("REPLICATION");
                    constraint.NotForReplication = true;
                    break;
                }
                else break;
            }
            return (s, table) =>
            {
                var refTable = s.Database.GetTable(refName);
                var fk = Copy(constraint, "FK__");
                fk.RefTable = refTable;
                fk.RefColumns = refColumns ?? refTable.Indexes.First(i => i.PrimaryKey).Keys.Select(k => k.Key).ToList();
                fk.Columns.ForEach(c => table.ColumnIndex(c));
                fk.RefColumns.ForEach(c => refTable.ColumnIndex(c));
                // The referenced columns need no primary key or unique index here. SQL Server
                // rejects such a foreign key with error 1776.
                if (fk.Columns.Count != fk.RefColumns.Count) throw new SqlError(8139, "Number of referencing columns in foreign key differs from number of referenced columns.");
                AddConstraint(s, table, fk, c => { });
            };
        }

        /// <summary>A fresh constraint for each run of the statement; an unnamed one gets prefix__table__id.</summary>
        private static Constraint Copy(Constraint c, string prefix) => new Constraint
        {
            Name = c.Name ?? prefix, Type = c.Type, Definition = c.Definition, Columns = c.Columns.ToList(), RefColumns = c.RefColumns,
            OnDelete = c.OnDelete, OnUpdate = c.OnUpdate, NotForReplication = c.NotForReplication
        };

        private static void AddConstraint(Session s, Table table, Constraint constraint, Action<Constraint> attach)
        {
            constraint.Id = s.Database.NewObjectId();
            if (constraint.Name.EndsWith("__", StringComparison.Ordinal)) constraint.Name += table.Name + "__" + constraint.Id.ToString("X8", CultureInfo.InvariantCulture);
            CheckNewName(s.Database, table, constraint.Name);
            table.Constraints.Add(constraint);
            attach(constraint);
        }

        private static void CheckNewName(Database database, Table table, string name)
        {
            if (database.ObjectId("[" + table.Schema + "].[" + name + "]") != null)
                throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
        }

        private static IEnumerable<Constraint> ReferencingKeys(Database database, Table table) =>
            database.Tables.Where(t => t != table).SelectMany(t => t.Constraints).Where(c => c.RefTable == table);

        private static Statement ParseDrop(Parser p)
        {
            if (p.Accept("INDEX"))
            {
                string indexName = p.Name();
                p.Expect("ON");
                var tableName = p.MultiPartName();
                if (p.Accept("WITH")) p.SkipOptionalParentheses();
                return (s, r) =>
                {
                    var table = s.Database.GetTable(tableName);
                    var index = table.Indexes.FirstOrDefault(i => Names.Equal(i.Name, indexName));
                    if (index == null) throw new SqlError(3701, "Cannot drop the index '" + string.Join(".", tableName) + "." + indexName + "', because it does not exist or you do not have permission.");
                    if (index.ConstraintId != 0) throw new SqlError(3723, "An explicit DROP INDEX is not allowed on index '" + indexName + "'. It is being used for constraint enforcement.");
                    table.Indexes.Remove(index);
                };
            }
            p.Expect("TABLE");
            var name = p.MultiPartName();
            return (s, r) =>
            {
                var table = s.Database.GetTable(name);
                if (ReferencingKeys(s.Database, table).Any())
                    throw new SqlError(3726, "Could not drop object '" + string.Join(".", name) + "' because it is referenced by a FOREIGN KEY constraint.");
                s.Database.Tables.Remove(table);
            };
        }
    }
}

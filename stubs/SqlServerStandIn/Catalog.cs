// Stand-in for SQL Server (test and development use only): the in-memory databases it serves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>
    /// A column type as SQL Server declares it; Length is in characters for character types and
    /// in bytes otherwise, -1 for (max).
    /// </summary>
    public class SqlType
    {
        public string Name;
        public int Length;
        public byte Precision;
        public byte Scale;

        private static readonly Dictionary<string, int> TypeIds = new Dictionary<string, int>
        {
            { "tinyint", 48 }, { "smallint", 52 }, { "int", 56 }, { "bigint", 127 }, { "bit", 104 },
            { "decimal", 106 }, { "numeric", 108 }, { "float", 62 }, { "real", 59 }, { "datetime", 61 },
            { "char", 175 }, { "varchar", 167 }, { "nchar", 239 }, { "nvarchar", 231 },
            { "binary", 173 }, { "varbinary", 165 }
        };

        public static SqlType Of(string name, int length = 0, byte precision = 0, byte scale = 0)
        {
            name = name.ToLowerInvariant();
            // Only the sixteen types in TypeIds exist in this stub; other SQL Server types, such
            // as date or uniqueidentifier, raise error 2715 here.
            if (!TypeIds.ContainsKey(name))
            {
                throw new SqlError(2715, "Column, parameter, or variable: cannot find data type " + name + ".");
            }
            var type = new SqlType { Name = name, Length = length, Precision = precision, Scale = scale };
            if (type.IsDecimal && precision == 0)
            {
                type.Precision = 18;
            }
            if (type.IsText && length == 0)
            {
                type.Length = 1;
            }
            return type;
        }

        public static readonly SqlType Int = Of("int");
        public static readonly SqlType BigInt = Of("bigint");
        public static readonly SqlType SmallInt = Of("smallint");
        public static readonly SqlType TinyInt = Of("tinyint");
        public static readonly SqlType Bit = Of("bit");
        public static readonly SqlType SysName = Of("nvarchar", 128);

        public static SqlType NVarChar(int length) => Of("nvarchar", length);

        public int TypeId => TypeIds[Name];
        public bool IsDecimal => Name == "decimal" || Name == "numeric";
        public bool IsText => Name == "char" || Name == "varchar" || Name == "nchar" || Name == "nvarchar";
        public bool IsUnicode => Name == "nchar" || Name == "nvarchar";
        public bool IsBinary => Name == "binary" || Name == "varbinary";
        public bool IsMax => Length == -1;

        /// <summary>sys.columns.max_length: bytes, -1 for (max).</summary>
        public int MaxLength
        {
            get
            {
                switch (Name)
                {
                    case "tinyint": case "bit": return 1;
                    case "smallint": return 2;
                    case "int": case "real": return 4;
                    case "bigint": case "float": case "datetime": return 8;
                    case "decimal": case "numeric": return DecimalBytes;
                    default: return IsMax ? -1 : IsUnicode ? Length * 2 : Length;
                }
            }
        }

        /// <summary>sys.columns.precision.</summary>
        public byte PrecisionValue
        {
            get
            {
                switch (Name)
                {
                    case "tinyint": return 3;
                    case "smallint": return 5;
                    case "int": return 10;
                    case "bigint": return 19;
                    case "bit": return 1;
                    case "float": return 53;
                    case "real": return 24;
                    case "datetime": return 23;
                    case "decimal": case "numeric": return Precision;
                    default: return 0;
                }
            }
        }

        /// <summary>sys.columns.scale.</summary>
        public byte ScaleValue => IsDecimal ? Scale : Name == "datetime" ? (byte)3 : (byte)0;

        public int DecimalBytes => Precision <= 9 ? 5 : Precision <= 19 ? 9 : Precision <= 28 ? 13 : 17;

        /// <summary>Converts a value to this type, as an assignment to a column does.</summary>
        public object Coerce(object value)
        {
            if (value == null || value is DBNull) return null;
            try
            {
                switch (Name)
                {
                    case "tinyint": return Convert.ToByte(Numeric(value), CultureInfo.InvariantCulture);
                    case "smallint": return Convert.ToInt16(Numeric(value), CultureInfo.InvariantCulture);
                    case "int": return Convert.ToInt32(Numeric(value), CultureInfo.InvariantCulture);
                    case "bigint": return Convert.ToInt64(Numeric(value), CultureInfo.InvariantCulture);
                    // Text other than '1' or 'true', in any case, gives false here, where SQL
                    // Server raises a conversion error for text that is neither a number nor TRUE
                    // or FALSE.
                    case "bit": return value is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDecimal(Numeric(value)) != 0;
                    // Precision is not checked, so a value with too many digits is stored, where
                    // SQL Server raises an arithmetic overflow error; and Math.Round rounds halves
                    // to even, where SQL Server rounds them away from zero.
                    case "decimal": case "numeric": return Math.Round(Convert.ToDecimal(Numeric(value), CultureInfo.InvariantCulture), Scale);
                    case "float": return Convert.ToDouble(Numeric(value), CultureInfo.InvariantCulture);
                    case "real": return Convert.ToSingle(Numeric(value), CultureInfo.InvariantCulture);
                    // DateTime values are kept unchanged, where SQL Server's datetime rejects
                    // dates before 1753 and rounds times to steps of about 3 milliseconds.
                    case "datetime": return value is DateTime d ? d : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    case "binary": case "varbinary":
                        var bytes = value as byte[] ?? throw new SqlError(257, "Implicit conversion to " + Name + " is not allowed.");
                        if (!IsMax && bytes.Length > Length) throw Truncated();
                        return bytes;
                    default:
                        string text = value is bool b ? (b ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
                        if (!IsMax && text.Length > Length) throw Truncated();
                        return Name == "char" || Name == "nchar" ? text.PadRight(Length) : text;
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                throw new SqlError(245, "Conversion failed when converting the value '" + value + "' to data type " + Name + ".");
            }
        }

        private static object Numeric(object value) => value is bool b ? (b ? 1 : 0) : value is string s ? decimal.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture) : value;

        private static SqlError Truncated() => new SqlError(8152, "String or binary data would be truncated.");
    }

    public class Column
    {
        public string Name;
        public SqlType Type;
        public bool Nullable = true;
        public decimal? IdentitySeed;
        public decimal? IdentityIncrement;
        public long? IdentityCurrent;
        public string Collation;
        public Constraint Default;
    }

    /// <summary>A default, check or foreign key; Definition is stored as SQL Server keeps it.</summary>
    public class Constraint
    {
        public int Id;
        public string Name;
        public string Type;
        public string Definition;
        public Column Column;
        public List<string> Columns = new List<string>();
        public Table RefTable;
        public List<string> RefColumns = new List<string>();
        public bool OnDelete;
        public bool OnUpdate;
        public bool NotForReplication;
    }

    public class Index
    {
        public int IndexId;
        public string Name;
        public bool Clustered;
        public bool Unique;
        public bool PrimaryKey;
        public bool UniqueConstraint;
        public int ConstraintId;
        public List<KeyValuePair<string, bool>> Keys = new List<KeyValuePair<string, bool>>();
        public List<string> Includes = new List<string>();
        public string Filter;
    }

    public class Table
    {
        public int Id;
        public string Schema;
        public string Name;
        public bool AnsiNulls = true;
        public bool QuotedIdentifier = true;
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
        public List<Index> Indexes = new List<Index>();
        public List<Constraint> Constraints = new List<Constraint>();

        public int ColumnIndex(string name)
        {
            int i = Columns.FindIndex(c => Names.Equal(c.Name, name));
            if (i < 0) throw new SqlError(207, "Invalid column name '" + name + "'.");
            return i;
        }

        /// <summary>8 KB data pages the rows take.</summary>
        public long Pages
        {
            get
            {
                long bytes = Rows.Sum(row => 11L + row.Sum(v => v is string s ? s.Length * 2L : v is byte[] b ? b.Length : 8L));
                // An estimate from row and value sizes, not SQL Server's real row and page layout,
                // so it can differ from the page count the server would report.
                return (bytes + 8095) / 8096;
            }
        }
    }

    public class Database
    {
        public string Name;
        public List<string> Schemas = new List<string> { "dbo", "guest", "INFORMATION_SCHEMA", "sys" };
        public List<Table> Tables = new List<Table>();
        private int nextObjectId = 245575913;

        public int NewObjectId() => nextObjectId += 16;

        public Table FindTable(string schema, string name) =>
            Tables.FirstOrDefault(t => Names.Equal(t.Schema, schema) && Names.Equal(t.Name, name));

        public Table GetTable(string[] parts)
        {
            var table = FindTable(Names.SchemaOf(parts), parts[parts.Length - 1]);
            if (table == null) throw new SqlError(208, "Invalid object name '" + string.Join(".", parts) + "'.");
            return table;
        }

        /// <summary>OBJECT_ID: tables and constraints by [schema.]name, dbo when no schema is given.</summary>
        public int? ObjectId(string name)
        {
            // Only tables, constraints and the indexes behind key constraints are found here; SQL
            // Server's OBJECT_ID also finds views, procedures, functions and other objects.
            var parts = Names.Split(name);
            if (parts == null) return null;
            string schema = Names.SchemaOf(parts), objectName = parts[parts.Length - 1];
            var table = FindTable(schema, objectName);
            if (table != null) return table.Id;
            foreach (var t in Tables.Where(t => Names.Equal(t.Schema, schema)))
            {
                var constraint = t.Constraints.FirstOrDefault(c => Names.Equal(c.Name, objectName));
                if (constraint != null) return constraint.Id;
                var index = t.Indexes.FirstOrDefault(i => i.ConstraintId != 0 && Names.Equal(i.Name, objectName));
                if (index != null) return index.ConstraintId;
            }
            return null;
        }
    }

    public static class Names
    {
        public static bool Equal(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static string SchemaOf(string[] parts) => parts.Length > 1 && parts[parts.Length - 2].Length > 0 ? parts[parts.Length - 2] : "dbo";

        /// <summary>Splits "[a].[b]" or "a.b" into its parts; null when the text is not a name.</summary>
        public static string[] Split(string text)
        {
            try
            {
                var lexer = new Lexer(text);
                var parser = new Parser(lexer.Tokens, text);
                var parts = parser.MultiPartName();
                return parser.AtEnd ? parts : null;
            }
            catch (SqlError)
            {
                return null;
            }
        }
    }

    /// <summary>An error the server reports to the client as a TDS ERROR token.</summary>
    public class SqlError : Exception
    {
        public int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }
}

/*
 * Compares the table metadata of two databases. For each table, it records under a "schema.name"
 * key what must happen to bring the target in line with the origin. CompareSchema flags tables
 * missing from the target for creation, flags tables whose columns differ for drop and recreate,
 * and notes tables that exist only in the target. CompareData marks tables whose data should be
 * copied and reads any CreateTable flag already in the caller's dictionary, so running
 * CompareSchema first on the same dictionary changes its outcome. Both methods add to that
 * dictionary through TryAddResult rather than replacing it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TblCopy.Filter;
using TblCopy.Metadata;

namespace TblCopy.Comparer
{
    public static class TableComparer
    {
        public static int CommandTimeout { get; set; }

        #region CompareSchema

        public static void CompareSchema(string originConnectionString, string targetConnectionString,
            Dictionary<string, TableFilterDetail> result)
        {
            // The loops below read both variables, so each must have been assigned by its delegate
            // by the time RunInParallel returns.
            Dictionary<string, TableMetadata> origin = null, target = null;
            MetadataProvider.RunInParallel(
                () =>
                {
                    origin = MetadataProvider.LoadTableMetadata(originConnectionString);
                },
                () =>
                {
                    target = MetadataProvider.LoadTableMetadata(targetConnectionString);
                });

            // Tables pair up only when LoadTableMetadata gives them the same dictionary key on
            // both sides.
            foreach (var table in origin)
            {
                if (!target.TryGetValue(table.Key, out var targetMetadata))
                {
                    var tableResult = TryAddResult(result, table);

                    tableResult.CreateTable = true;
                }
                else
                {
                    // Marking the matched target entry lets the last loop treat any target entry
                    // whose Mapped is still false as a table that exists only in the target.
                    targetMetadata.Mapped = true;
                    var originMetadata = table.Value;
                    // Columns are compared by position, not by name. For example, origin (Id,
                    // Name) against target (Name, Id) fails at index 0 with a name mismatch, and
                    // the table is dropped and recreated. Each failed check breaks out of the
                    // loop, so only the first differing column is reported.
                    if (originMetadata.Columns.Count == targetMetadata.Columns.Count)
                    {
                        int columnIndex = 0;
                        while (columnIndex < originMetadata.Columns.Count)
                        {
                            var originColumnMetadata = originMetadata.Columns[columnIndex];
                            var targetColumnMetadata = targetMetadata.Columns[columnIndex];
                            // Names match case-insensitively, so Id and ID count as equal.
                            if (string.Compare(originColumnMetadata.Name, targetColumnMetadata.Name,
                                    StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                var tableResult = TryAddResult(result, table);
                                tableResult.DropTable = true;
                                tableResult.CreateTable = true;
                                tableResult.Comments.Add(string.Format(CultureInfo.InvariantCulture,
                                    "Mismatch in the name of column {0} and {1}", originColumnMetadata.Name,
                                    targetColumnMetadata.Name));
                                break;
                            }

                            // Type, length and precision are judged by CompareColumnDataType,
                            // which also accepts some legacy types against their max-length
                            // counterparts.
                            if (!CompareColumnDataType(originColumnMetadata, targetColumnMetadata))
                            {
                                var tableResult = TryAddResult(result, table);
                                tableResult.DropTable = true;
                                tableResult.CreateTable = true;
                                tableResult.Comments.Add(string.Format(CultureInfo.InvariantCulture,
                                    "Mismatch in the type of column {0} ({1} <> {2})", originColumnMetadata.Name,
                                    originColumnMetadata.DataType, targetColumnMetadata.DataType));
                                break;
                            }

                            if (originColumnMetadata.IsNullable != targetColumnMetadata.IsNullable)
                            {
                                var tableResult = TryAddResult(result, table);
                                tableResult.DropTable = true;
                                tableResult.CreateTable = true;
                                tableResult.Comments.Add(string.Format(CultureInfo.InvariantCulture,
                                    "Mismatch in the nullability of column {0}", originColumnMetadata.Name));
                                break;
                            }

                            // Comparer<string>.Default compares collation names
                            // culture-sensitively and case-sensitively. Two nulls count as equal,
                            // while null against a name is a mismatch.
                            if (Comparer<string>.Default.Compare(originColumnMetadata.CollationName,
                                    targetColumnMetadata.CollationName) != 0)
                            {
                                var tableResult = TryAddResult(result, table);
                                tableResult.DropTable = true;
                                tableResult.CreateTable = true;
                                tableResult.Comments.Add(string.Format(CultureInfo.InvariantCulture,
                                    "Mismatch in the collation of column {0} ({1} <> {2})",
                                    originColumnMetadata.Name, originColumnMetadata.CollationName,
                                    targetColumnMetadata.CollationName));
                                break;
                            }

                            columnIndex++;
                        }


                        // Reaching the end of the column list means every column matched, so this
                        // pass adds no result entry for the table.
                        if (columnIndex >= originMetadata.Columns.Count)
                            continue;
                    }
                    else
                    {
                        // A different column count skips the per-column checks entirely and always
                        // means drop and recreate.
                        var tableResult = TryAddResult(result, table);
                        tableResult.DropTable = true;
                        tableResult.CreateTable = true;
                        tableResult.Comments.Add(string.Format(CultureInfo.InvariantCulture,
                            "Mismatch in the column count of origin({0}) and target({1}) schema",
                            originMetadata.Columns.Count,
                            targetMetadata.Columns.Count));
                    }
                }
            }

            // Find the table in target that is not in origin
            foreach (var table in target.Where(table => !table.Value.Mapped)
                .Select(table => new { Schema = table.Value.Schema, Name = table.Value.Name }))
            {
                // Target-only tables get just a comment. DropTable and CreateTable are left as
                // they were, so nothing is scheduled for them here.
                var targetTableResult = TryAddResult(result, table.Schema, table.Name);
                targetTableResult.Comments.Add("Table deleted from origin");
            }
        }

        private static TableFilterDetail TryAddResult(Dictionary<string, TableFilterDetail> result,
            KeyValuePair<string, TableMetadata> item)
        {
            var table = item.Value;
            return TryAddResult(result, table.Schema, table.Name);
        }

        private static TableFilterDetail TryAddResult(Dictionary<string, TableFilterDetail> result, string schema,
            string name)
        {
            // The key joins schema and name with a dot, e.g. dbo and Orders give dbo.Orders. A
            // repeated call with the same pair returns the same object, so flags and comments from
            // several checks accumulate on one entry.
            var key = $"{schema}.{name}";
            if (!result.TryGetValue(key, out var tableResult))
            {
                tableResult = new TableFilterDetail();
                result.Add(key, tableResult);
            }

            return tableResult;
        }

        #endregion

        #region CompareData

        public static void CompareData(string originConnectionString, string targetConnectionString,
            Dictionary<string, TableFilterDetail> result)
        {
            var origintables = MetadataProvider.LoadTableMetadata(originConnectionString);
            var targettables = MetadataProvider.LoadTableMetadata(targetConnectionString);
            CheckIfDataExistsUsingMetadata(originConnectionString, targetConnectionString, origintables, targettables,
                result);
        }

        private static void CheckIfDataExistsUsingMetadata(string originConnectionString, string targetConnectionString,
            Dictionary<string, TableMetadata> origin, Dictionary<string, TableMetadata> target,
            Dictionary<string, TableFilterDetail> result)
        {
            foreach (var table in origin)
            {
                TableMetadata targetMetadata = null;
                var filterResult = TryAddResult(result, table.Value.Schema, table.Value.Name);
                // Every origin table gets an entry here, even one with no schema change, and its
                // Rows is overwritten with the origin row count.
                filterResult.Rows = table.Value.RowCount;
                // The || short-circuits: when CreateTable is already set, the target lookup is
                // skipped, targetMetadata stays null, and the data is copied. Otherwise data is
                // copied only if the table exists in the target with RowCount 0. A target table
                // that has rows, or a table missing from the target without CreateTable, gets no
                // CopyData flag.
                if (filterResult.CreateTable || target.TryGetValue(table.Key, out targetMetadata))
                {
                    if (targetMetadata == null || targetMetadata.RowCount == 0) filterResult.CopyData = true;
                }
            }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Returns true when two columns count as the same type. text matches text, or varchar with
        /// MaxLength -1, and ntext matches ntext, or nvarchar with MaxLength -1, in both cases only
        /// when the collation names are equal. image matches image, or varbinary with MaxLength -1,
        /// whatever the collation. Any other pair, including a text pair with different collations,
        /// falls through to the general check below.
        /// </summary>
        private static bool CompareColumnDataType(ColumnMetadata originColumnMetadata, ColumnMetadata targetColumnMetadata)
        {
            if (originColumnMetadata.DataType == @"text")
            {
                if (targetColumnMetadata.DataType == @"text" ||
                    (targetColumnMetadata.DataType == @"varchar" && targetColumnMetadata.MaxLength == -1))
                {
                    if (originColumnMetadata.CollationName == targetColumnMetadata.CollationName)
                    {
                        return true;
                    }
                }
            }

            if (originColumnMetadata.DataType == @"ntext")
            {
                if (targetColumnMetadata.DataType == @"ntext" ||
                    (targetColumnMetadata.DataType == @"nvarchar" && targetColumnMetadata.MaxLength == -1))
                {
                    if (originColumnMetadata.CollationName == targetColumnMetadata.CollationName)
                    {
                        return true;
                    }
                }
            }

            if (originColumnMetadata.DataType == @"image")
            {
                if (targetColumnMetadata.DataType == @"image" ||
                    (targetColumnMetadata.DataType == @"varbinary" && targetColumnMetadata.MaxLength == -1))
                {
                    return true;
                }
            }

            // All four values must be equal, so two varchar columns whose MaxLength values differ
            // return false here.
            if (originColumnMetadata.DataType == targetColumnMetadata.DataType &&
                originColumnMetadata.MaxLength == targetColumnMetadata.MaxLength &&
                originColumnMetadata.NumericPrecision == targetColumnMetadata.NumericPrecision &&
                originColumnMetadata.NumericPrecisionRadix == targetColumnMetadata.NumericPrecisionRadix)
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}

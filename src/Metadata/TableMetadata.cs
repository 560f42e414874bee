/*
 * Describes one table's catalog data: its name parts, id, session flags, size figures and ordered
 * columns, as used by the scripting code.
 */
using System.Collections.Generic;

namespace TblCopy.Metadata
{
    public class TableMetadata
    {
        /// <summary>
        /// Created once with no setter, so callers fill this same list; ToString gives
        /// "schema.name".
        /// </summary>
        private readonly List<ColumnMetadata> columns = new List<ColumnMetadata>();

        public string Database { get; set; }

        public string Schema { get; set; }

        public string Name { get; set; }

        public int Id { get; set; }

        public bool AnsiNullsStatus { get; set; }

        public bool QuotedIdentifierStatus { get; set; }

        public long RowCount { get; set; }

        public long DataSpaceUsed { get; set; }

        public string Filegroup { get; set; }

        public bool Mapped { get; set; }

        public List<ColumnMetadata> Columns
        {
            get
            {
                return this.columns;
            }
        }

        public override string ToString()
        {
            return Schema + "." + Name;
        }
    }
}

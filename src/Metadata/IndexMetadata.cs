using System;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using Microsoft.SqlServer.Management.Smo;

namespace TblCopy.Metadata
{
    /// <summary>
    /// Metadata data information for an index
    /// </summary>
    public class IndexMetadata
    {
        /// <summary>
        /// ID of the parent
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name of the index
        /// </summary>
        public string IndexName { get; set; }

        /// <summary>
        /// Id of the index
        /// </summary>
        public int IndId { get; set; }

        /// <summary>
        /// Columns named for the index on the column
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Flag that it is descending or not
        /// </summary>
        public bool IsDescending { get; set; }

        /// <summary>
        /// Flag that is it clustered or not
        /// </summary>
        public bool IsClustered { get; set; }

        /// <summary>
        /// Flag if it is unique or not
        /// </summary>
        public bool IsUnique { get; set; }

        /// <summary>
        /// Type of index
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Order of the column in the index
        /// </summary>
        public short ColumnOrder { get; set; }

        /// <summary>
        /// Filter call for a filtered index
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Filegroup the index is on
        /// </summary>
        public string Filegroup { get; set; }

        /// <summary>
        /// Debug description
        /// </summary>
        /// <returns>String for the index name</returns>
        public override string ToString()
        {
            // Returns null when IndexName has not been set.
            return IndexName;
        }
    }
}

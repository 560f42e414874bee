using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using Microsoft.SqlServer.Management.Smo;

namespace TblCopy.Metadata
{
    /// <summary>
    /// Metadata information for a Foreign Key
    /// </summary>
    public class ForeignKeyMetadata
    {
        /// <summary>
        /// Created with the object and exposed without a setter, so callers add pairs to this list
        /// rather than replacing it; it is never null.
        /// </summary>
        private List<ColumnPair> columns = new List<ColumnPair>();

        /// <summary>
        /// Name of the foreign key
        /// </summary>
        public string FKName { get; set; }

        /// <summary>
        /// Name of the table the foreign key is on
        /// </summary>
        public string TableAndSchemaName { get; set; }

        /// <summary>
        /// Name of the table referenced by the foreign key
        /// </summary>
        public string RefTableName { get; set; }

        /// <summary>
        /// Columns involved in the relationship
        /// </summary>
        public List<ColumnPair> Columns
        {
            get
            {
                return columns;
            }
        }

        /// <summary>
        /// Flag for whether it does an update if a parent has a delete
        /// </summary>
        public bool OnDelete { get; set; }

        /// <summary>
        /// Flag for whether it does an update if a parent has an update
        /// </summary>
        public bool OnUpdate { get; set; }

        /// <summary>
        /// Flag that is set if the Foreign Key is marked as not to do anything if data is moved via replication
        /// </summary>
        public bool NotForReplication { get; set; }

        /// <summary>
        /// Debug description
        /// </summary>
        /// <returns>String of the Foreign Key name</returns>
        public override string ToString()
        {
            // Returns null when FKName has not been set.
            return FKName;
        }

        /// <summary>
        /// Column pair of two columns that define the key relationship
        /// </summary>
        public class ColumnPair
        {
            /// <summary>
            /// Name of the column in the Table
            /// </summary>
            public string ColName { get; set; }

            /// <summary>
            /// Name of the column in the Referenced Table
            /// </summary>
            public string RefColName { get; set; }

            /// <summary>
            /// Debug description
            /// </summary>
            /// <returns>String in the format &lt;Column&gt; &lt;RefColumn&gt;</returns>
            public override string ToString()
            {
                // Joined by one space, so a key from OrderID to ID shows as "OrderID ID"; a null
                // name gives an empty part.
                return ColName + " " + RefColName;
            }
        }
    }
}

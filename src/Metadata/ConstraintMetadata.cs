using System;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using Microsoft.SqlServer.Management.Smo;

namespace TblCopy.Metadata
{
    /// <summary>
    /// Metadata information for a constraint
    /// </summary>
    public class ConstraintMetadata
    {
        /// <summary>
        /// Parent id of the constraint
        /// </summary>
        public int ParentId { get; set; }

        /// <summary>
        /// Name of the column the constraint is for
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Name of the constraint
        /// </summary>
        public string ConstraintName { get; set; }

        /// <summary>
        /// Type of constraint
        /// </summary>
        public string ConstraintType { get; set; }

        /// <summary>
        /// Constraint's definition
        /// </summary>
        public string Definition { get; set; }

        /// <summary>
        /// Debug description
        /// </summary>
        /// <returns>String of the constraint's name</returns>
        public override string ToString()
        {
            // Returns null when ConstraintName has not been set.
            return ConstraintName;
        }
    }
}

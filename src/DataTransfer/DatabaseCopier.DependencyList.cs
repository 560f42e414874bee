using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using TblCopy.Filter;

namespace TblCopy.DataTransfer
{
	public partial class DatabaseCopier
	{
		/// <summary>
		/// The collection's objects with each one after what it depends on; objects the dependency
		/// walk does not reach follow in their original order. Without allowAlter, objects that
		/// already exist on the target are left out.
		/// </summary>
		private List<T> GetSortedDependencyList<T>(IEnumerable collection, IFilter filterClause, bool allowAlter) where T : ScriptSchemaObjectBase
		{
			var list = new List<T>();
			foreach (T item in collection)
			{
				if (allowAlter || !this.ExistsOnTarget(item.Schema, item.Name))
				{
					list.Add(item);
				}
			}

			var sorted = this.GetSortedDependencyMap(list);
			if (!ReferenceEquals(sorted, list))
			{
				sorted.AddRange(list);
			}
			return sorted;
		}

		private bool ExistsOnTarget(string schema, string name)
		{
			using (var conn = new SqlConnection(this.TargetConnectionString))
			{
				conn.Open();
				using (var command = conn.CreateCommand())
				{
					command.CommandText = "SELECT COUNT(*) FROM sys.objects WHERE object_id = OBJECT_ID(@name)";
					command.Parameters.AddWithValue("@name", "[" + schema + "].[" + name + "]");
					return (int)command.ExecuteScalar() > 0;
				}
			}
		}
	}
}

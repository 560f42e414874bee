/*
 * Tracks a table and the tables it depends on, ranking it by dependency depth.
 */
using System.Collections.Generic;
using System.Linq;

namespace TblCopy.Providers
{
	public class TableRelationship
	{
		public string TableSchemaName { get; set; }
		public string TableName { get; set; }


		private List<TableRelationship> _relations;


		/// <summary>
		/// Zero without dependencies, else one more than the highest dependency group: if A depends
		/// on B and B on nothing, B is 0 and A is 1.
		/// </summary>
		public int Group { get {
				if(_relations == null)
				{
					return 0;
				}
				return _relations.Max(row => row.Group) + 1;
			} }

		internal void AddDependency(TableRelationship relation)
		{
			if (_relations == null)
			{
				_relations = new List<TableRelationship>();
			}
			_relations.Add(relation);
		}
	}
}

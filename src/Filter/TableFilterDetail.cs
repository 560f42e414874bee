/*
 * Holds what to do with one table: flags for drop, create, truncate, copy and each kind of index,
 * constraint or trigger, plus optional Select and Where text and counts for the log. ToString
 * builds a one-line summary, and Clone gives each table its own copy.
 */
using System.Collections.Generic;

namespace TblCopy.Filter
{
	public class TableFilterDetail
	{
		public bool DropTable { get; set; }
		public bool CreateTable { get; set; }
		public bool TruncateTable { get; set; }
		public bool CopyData { get; set; }
		public long Rows { get; set; }

		public bool CreateClusteredIndex { get; set; }
		public bool CreateConstraints { get; set; }
		public bool CreateNonClusteredIndexes { get; set; }
		public int NonClusteredIndexes { get; set; }
		public bool CreateTriggers { get; set; }
		public bool CreateForeignKeys { get; set; }
		public bool CreateFulltextIndex { get; set; }

		public string Select { get; set; }
		public string Where { get; set; }
		/// <summary>
		/// Both default to true, so a new detail and DenyAll keep identity values and nulls.
		/// </summary>
		public bool KeepIdentity { get; set; } = true;
		public bool KeepNulls { get; set; } = true;

		private List<string> comments = new List<string>();
		public List<string> Comments => comments;

		public override string ToString()
		{
			// Only the set flags appear. For example, CopyData alone with 1234 rows gives
			// "CopyData " followed by "1,234" padded to ten characters and " Rows".
			return 
				(DropTable ? "DropTable " : "") + 
				(CreateTable ? "CreateTable " : "") + 
				(TruncateTable ? "TruncateTable " : "") + 
				(CopyData ? "CopyData " : "") + 
				(!KeepIdentity ? "!KeepIdentity " : "") +
				(!KeepNulls ? "!KeepNulls " : "") +
				(Select == null ? "" : (" Select (" + Select + ") ")) +
				(Where == null ? "" : (" Where (" + Where + ") ")) +
				(CreateClusteredIndex ? "CreateClusteredIndex " : "") +
				(CreateConstraints ? "CreateConstraints " : "") +
				(CreateNonClusteredIndexes ? ("CreateNonClusteredIndexes(" + NonClusteredIndexes.ToString("n0") + ") ") : "") +
				(CreateTriggers ? "CreateTriggers " : "") +
				(CreateForeignKeys ? "CreateForeignKeys " : "") +
				(CreateFulltextIndex ? "CreateFulltextIndex " : "") +
				Rows.ToString("n0", System.Globalization.CultureInfo.InvariantCulture).PadLeft(10) + " Rows"
			;
		}

		/// <summary>
		/// Shallow copy: the clone shares the original's Comments list.
		/// </summary>
		internal TableFilterDetail Clone()
		{
			return (TableFilterDetail)MemberwiseClone();
		}

		/// <summary>
		/// Every action flag is left false.
		/// </summary>
		private static TableFilterDetail denyAll = new TableFilterDetail();
		public static TableFilterDetail DenyAll => denyAll;
	}
}

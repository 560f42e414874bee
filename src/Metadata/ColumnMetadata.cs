/*
 * Holds the description of one table column: its type, size and precision figures, collation,
 * nullability, identity seed and increment, and computed-column details.
 */
namespace TblCopy.Metadata
{
	public class ColumnMetadata
	{
		public string Name { get; set; }
		public int Order { get; set; }
		public bool IsNullable { get; set; }
		public string DataType { get; set; }
		public int? MaxLength{ get; set; }
		public int? NumericPrecision{ get; set; }
		public int? NumericPrecisionRadix{ get; set; }
		public int? NumericScale{ get; set; }
		public int? DateTimePrecision{ get; set; }
		public string CollationName{ get; set; }
		public bool IsReplicated { get; set; }
		public bool IsComputed { get; set; }
		public string DefaultValue { get; set; }
		public decimal? IdentitySeed { get; set; }
		public decimal? IdentityIncrement { get; set; }
		/// <summary>
		/// Joins the name and data type with a space, so Name "Price" with DataType "decimal" gives
		/// "Price decimal", and a null part becomes empty.
		/// </summary>
		public override string ToString()
		{
			return Name + " " + DataType;
		}
		public bool UsesAnsiTrim { get; set; }
		public bool IsPersisted { get; set; }
		public string ComputedDefinition { get; set; }
	}
}

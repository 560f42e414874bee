namespace TblCopy.Filter
{
	/// <summary>
	/// Decides, per table and for the database-wide objects, which copy steps run.
	/// </summary>
	public interface IFilter
	{
		TableFilterDetail GetTableFilter(string schema, string name);

		TypeFilter DatabaseLevelFilter { get; }

		void PrecomputeFilter(string sourceConnectionString);
	}
}

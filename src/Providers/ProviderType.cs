/*
 * Chooses between the two provider kinds, SQL Server and Oracle.
 */
namespace TblCopy.Providers
{
	public enum ProviderType
	{
		SqlServer,
		Oracle
	}
}

/*
 * Maps a ProviderType and connection string to a concrete source or target provider and passes on
 * whether the actual record count should be provided. Both factories return null for any type they
 * do not handle, so callers must check the result.
 */
using Microsoft.SqlServer.Management.Smo;
using TblCopy.DataTransfer;
using TblCopy.Providers;

namespace TblCopy.Data.Transfer
{
    public static class Common
    {
        public static IDataSource DataSourceFactory(ProviderType type, string connectionString, bool provideRowCount)
        {
            switch (type)
            {
                case ProviderType.SqlServer:
                    return new SqlServerProvider(connectionString) { ProvideActualRecordCount = provideRowCount };
                case ProviderType.Oracle:
                    // For Oracle, the connection string is parsed first: the provider gets the
                    // parsed provider connection string, and the initial catalog becomes its
                    // Schema.
                    var info = Metadata.ConnStringParser.GetConnectionInfo(connectionString);
                    return new OracleProvider(info.ProviderConnectionString) { Schema = info.InitialCatalog, ProvideActualRecordCount = provideRowCount };
                default:
                    return null;
            }
        }
        public static IDataTarget DataTargetFactory(ProviderType type, string connectionString, bool provideRowCount)
        {
            switch (type)
            {
                case ProviderType.SqlServer:
                    return new SqlServerProvider(connectionString) { ProvideActualRecordCount = provideRowCount };
                default:
                    return null;
            }
        }
    }
}

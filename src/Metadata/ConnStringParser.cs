using System;
using System.Collections.Concurrent;

namespace TblCopy.Metadata
{
	/// <summary>
	/// Splits a connection string into provider, server and database, with an optional
	/// "Provider=Oracle;" prefix marking Oracle.
	/// </summary>
	public class ConnStringParser
	{
		public class ConnInfo
		{
			public string Provider {get;set;}
			public string DataSource { get; set; }
			public string InitialCatalog { get; set; }
			public string ProviderConnectionString {get;set;}
		}

		/// <summary>
		/// Keyed by the full original string, prefix included; entries are never removed.
		/// </summary>
		static ConcurrentDictionary<string, ConnInfo> getConnectionInfoCache = new System.Collections.Concurrent.ConcurrentDictionary<string, ConnInfo>();

		public static ConnInfo GetConnectionInfo(string connectionString)
		{
			string cacheKey = connectionString;
			ConnInfo cached;
			if (getConnectionInfoCache.TryGetValue(cacheKey, out cached))
				return cached;

			ConnInfo fetched;

			// The prefix match ignores case, but it is removed by length, so any casing is
			// stripped.
			if (connectionString.StartsWith("Provider=Oracle;", StringComparison.InvariantCultureIgnoreCase))
			{
				connectionString = connectionString.Substring("Provider=Oracle;".Length);

				//it's an Oracle connection, get usable connection info from the key-val string
				var kvBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
				// Keys before "Data Source", in any casing, are dropped from the string passed to
				// Oracle. Without that key the whole string is passed on.
				int dataSourcePos = connectionString.IndexOf("Data Source", StringComparison.OrdinalIgnoreCase);
				connectionString = connectionString.Substring(Math.Max(dataSourcePos, 0));

				fetched = new ConnInfo
				{
					Provider = "Oracle",
					DataSource = kvBuilder.DataSource,
					InitialCatalog = kvBuilder.InitialCatalog,
					ProviderConnectionString = connectionString
				};
			}
			else
			{
				//it's a Sql Server connection
				var kvBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);

				fetched = new ConnInfo
				{
					Provider = "SqlServer",
					DataSource = kvBuilder.DataSource,
					InitialCatalog = kvBuilder.InitialCatalog,
					ProviderConnectionString = connectionString
				};
			}

			//add to cache and return it
			getConnectionInfoCache.TryAdd(cacheKey, fetched);
			return fetched;

		}


	}
}

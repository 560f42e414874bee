using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;

namespace TblCopy.Metadata
{
    /// <summary>
    /// Cache metadata per connection.  Internally it checks if the connection has the metadata cached, if not then it will return false,
    /// however the calling code should then load the metadata and try a second time.  Loading metadata is guarded by a lock to ensure 
    /// it is only done once - even if multiple threads end up on it for the same connection.
    /// </summary>
    /// <typeparam name="T">Type of collection to store in the cache</typeparam>
    public class ConnectionCacheStorage<T>
    {
        /// <summary>
        /// Static fields are shared by every instance of the same T, so two instances with the same
        /// T see the same cache, while each closed generic type gets its own dictionary.
        /// </summary>
        private static Dictionary<string, T> internalCache = new Dictionary<string, T>();

        /// <summary>
        /// Keys here mark a load in progress; a key is removed by AddValue, or by CancelLoading when
        /// the caller that got false fails to load the value.
        /// </summary>
        private static HashSet<string> internalCacheLoading = new HashSet<string>();

        /// <summary>
        /// Tries to get the value from the cache
        /// </summary>
        /// <param name="connectionString">Connection string being used as the key</param>
        /// <param name="type">Metadata type being loaded</param>
        /// <param name="metadataCollection">Collection of metadata (if found)</param>
        /// <returns>Whether the value was found or not</returns>
        public bool TryGetValue(string connectionString, string type, out T metadataCollection)
        {
            lock (internalCache)
            {
                // The connection string is the whole key, so two strings that differ only in
                // spacing or option order are cached separately.
                if (internalCache.TryGetValue(connectionString, out metadataCollection)) return true;
            }

            bool loading;
            lock (internalCacheLoading)
            {
                // Checking and adding under one lock makes exactly one caller see loading as
                // false; that caller gets false back and is expected to load and call AddValue.
                loading = internalCacheLoading.Contains(connectionString);
                if (!loading)
                {
                    internalCacheLoading.Add(connectionString);
                }
            }

            if (loading)
            {
                bool first = false;
                while (true)
                {
                    if (!first)
                    {
                        first = true;
                        // Logged once per wait, so a long wait does not write a line every 100 ms.
                        Logger.WriteLine("-- Waiting to complete metadata query for " + type + " on " + new SqlConnectionStringBuilder(connectionString).DataSource);
                    }
                    // Polls every 100 ms; the wait has no timeout.
                    Thread.Sleep(100);
                    lock (internalCacheLoading)
                    {
                        if (!internalCacheLoading.Contains(connectionString))
                        {
                            // The loading set is cleared after the value is stored, so the cache
                            // lookup below finds it unless Remove ran in between, or the load
                            // failed and CancelLoading cleared it.
                            break;
                        }
                    }
                }

                lock (internalCache)
                {
                    if (internalCache.TryGetValue(connectionString, out metadataCollection)) return true;
                }
            }

            // Also reached when a wait ends without a cached value; that caller returns false
            // without having marked itself as loading.
            return false;
        }

        /// <summary>
        /// Remove an item from the cache
        /// </summary>
        /// <param name="connectionString">Connection string key</param>
        public void Remove(string connectionString)
        {
            lock (internalCache)
            {
                // Does not touch the loading set, so a removed key can be loaded again by the next
                // caller that misses.
                internalCache.Remove(connectionString);
            }
        }

        /// <summary>
        /// Ends a load that failed, so the threads waiting for it stop waiting and load it again
        /// </summary>
        /// <param name="connectionString">Connection String key</param>
        public void CancelLoading(string connectionString)
        {
            lock (internalCacheLoading)
            {
                internalCacheLoading.Remove(connectionString);
            }
        }

        /// <summary>
        /// Add value for the connection string to the cache
        /// </summary>
        /// <param name="connectionString">Connection String key</param>
        /// <param name="metadataCollection">Collection of metadata to add</param>
        public void AddValue(string connectionString, T metadataCollection)
        {
            lock (internalCache)
            {
                // Removing first lets a second AddValue replace the value instead of throwing on a
                // duplicate key.
                if (internalCache.ContainsKey(connectionString))
                {
                    internalCache.Remove(connectionString);
                }

                internalCache.Add(connectionString, metadataCollection);
            }

            // Cleared after the value is stored, so waiters woken here always find the value in
            // the cache.
            lock (internalCacheLoading)
            {
                if (internalCacheLoading.Contains(connectionString))
                {
                    internalCacheLoading.Remove(connectionString);
                }
            }

        }
    }
}

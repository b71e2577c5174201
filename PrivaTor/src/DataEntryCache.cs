/*
 * Provides a named document cache whose maximum age comes from stored panel settings, reached
 * through a shared instance fetched once.
 */
using System;

using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor
{
    public class DataEntryCache : DocumentCache
    {
        private static DataEntryCache _cache;

        /// <summary>
        /// Settings are loaded again on every read, so a changed CacheAge applies without
        /// recreating the cache; a value of 2 means two days.
        /// </summary>
        public override TimeSpan MaxAge => TimeSpan.FromDays(new UserConfiguration<DataEntryPanelSettings>("").Load().CacheAge);

        public static DataEntryCache Cache
        {
            get
            {
                // The first access registers or fetches the instance; later reads reuse the stored
                // reference.
                if (_cache == null)
                {
                    _cache = DocumentCaches.GetOrRegister<DataEntryCache>();
                }
                return _cache;
            }
        }

        public DataEntryCache() : base("DataEntryCache") { }
    }
}

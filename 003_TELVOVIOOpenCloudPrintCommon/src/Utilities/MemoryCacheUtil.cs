/*
 * Caches values by key in memory, with a separate static MemoryCache for each type argument T,
 * because static fields of a generic class are not shared between its closed types. GetOrCreate
 * keeps computed values for one day, and Set keeps values with no expiry.
 */
using Microsoft.Extensions.Caching.Memory;
using System;

namespace TELVOVIO.OpenCloudPrint.Common.Utilities {
    public static class MemoryCacheUtil<T> {
        public static MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());
        public static T GetOrCreate(object key, Func<T> createItem) {

            // On a miss, createItem runs and its result is kept for one day from now; later calls
            // in that day return it without running createItem.
            if (!_cache.TryGetValue(key, out T cacheEntry))// Look for cache key.
            {
                cacheEntry = createItem();
                _cache.Set(key,
                           cacheEntry,
                           TimeSpan.FromDays(1));
            }
            return cacheEntry;
        }

        public static void Set(object key, object value) {
            _cache.Set(key, value);
        }

        /// <summary>
        /// Returns default(T), e.g. null or 0, when the key is absent or has expired.
        /// </summary>
        public static T Get(object key) {
            if (!_cache.TryGetValue(key, out T cacheEntry))// Look for cache key.
            {
                return default(T);
            }
            return cacheEntry;
        }


    }
}

/*
 * Holds the key, size, cache time value and local creation time of one cached item, all settable
 * after construction.
 */
using System;

namespace bATR.CacheMonitor
{
    public class CacheEntry
    {
        public CacheEntry(string key, int cacheTime,  long size)
        {
            TimeCached = DateTime.Now;
            CacheTime = cacheTime;
            Key = key;
            Size = size;
        }
        public DateTime TimeCached { get; set; }

        public int CacheTime { get; set; }

        public string Key { get; set; }

        public long Size { get; set; }
    }
}

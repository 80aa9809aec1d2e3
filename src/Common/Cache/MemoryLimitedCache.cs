using System;
using System.Collections.Generic;

namespace Rendario.Common.Cache
{
    /// <summary>
    /// Maps string keys to entries that each wrap their item in a SharedDisposable. The wrapper's
    /// count starts at 1 for the cache's own hold and gains one per Reference handed out by Get.
    /// Adding past MaximumCacheSize evicts entries by oldest LastAccessed. Subclasses supply the
    /// size of each item.
    /// </summary>
    public abstract class MemoryLimitedCache<T>
        where T : class, IDisposable
    {
        #region Constructors

        protected MemoryLimitedCache(long maximumCacheSize)
        {
            this.maximumCacheSize = maximumCacheSize;
        }

        #endregion

        #region Properties / Methods

        /// <summary>
        /// Called once per Add. The result is stored with the entry and used for all later
        /// accounting, so it must not change while the item is cached.
        /// </summary>
        protected abstract long SizeOf(T item);

        /// <summary>
        /// Resets the cache so that there is no space consumed by it
        /// </summary>
        public void Clear()
        {
            lock (cacheSyncRoot)
            {
                // Drops the cache's count on every entry, as Remove does, so items without
                // outstanding References are disposed.
                foreach (CacheEntry entry in cache.Values)
                {
                    entry.Dispose();
                }
                cache.Clear();
                // The size is reset together with the dictionary so that CurrentCacheSize keeps
                // matching the entries present.
                CurrentCacheSize = 0;
            }
        }

        /// <summary>
        /// Checks to see if the passed key is in the cache
        /// </summary>
        /// <param name="uniqueKey"></param>
        /// <returns></returns>
        public bool IsCached(string uniqueKey)
        {
            bool found = false;

            lock (cacheSyncRoot)
            {
                if (cache.ContainsKey(uniqueKey))
                {
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Checks to see if the passed item is in the cache, and if
        /// it is return its cacheKey
        /// </summary>
        /// <param name="item"></param>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public bool IsCached(T item, out string cacheKey)
        {
            cacheKey = null;

            lock (cacheSyncRoot)
            {
                foreach (KeyValuePair<string, CacheEntry> pair in cache)
                {
                    // Linear scan using T.Equals, so for types that don't override Equals only the
                    // same instance matches. The first match found is returned.
                    if (pair.Value.Item.Equals(item))
                    {
                        cacheKey = pair.Key;
                        break;
                    }
                }   
            }

            return (cacheKey != null);
        }

        /// <summary>
        /// Grabs the item with the given key from the cache, adding
        /// a reference to it. This method will return null if an item
        /// with the key does not exist in the cache.
        /// </summary>
        /// <param name="uniqueKey"></param>
        /// <returns></returns>
        public Reference<T> Get(string uniqueKey)
        {
            Reference<T> item = null;

            lock (cacheSyncRoot)
            {
                 if (cache.ContainsKey(uniqueKey))
                 {
                     CacheEntry entry = cache[uniqueKey];
                     // The caller must dispose the returned Reference. Refreshing LastAccessed
                     // moves the entry to the back of the eviction order.
                     item = entry.AddReference();

                     entry.LastAccessed = DateTime.Now;
                 }
            }

            return item;
        }

        /// <summary>
        /// Adds the item to the cache.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Add(string uniqueKey, T item)
        {
            lock (cacheSyncRoot)
            {
                // For a key that already exists, nothing is sized or stored and true is still
                // returned. The passed item is not taken and stays with the caller.
                if (!cache.ContainsKey(uniqueKey))
                {
                    CacheEntry newEntry = new CacheEntry(item, SizeOf(item));

                    // Rejected items are not wrapped into the cache, so the caller still owns and
                    // must dispose them.
                    if (newEntry.MemorySize > MaximumCacheSize)
                        // don't shove new items into the space from old ones if the item is too big!
                        return false;

                    // Eviction runs before the insert, so the new entry can never be chosen for
                    // its own space.
                    EnsureCacheSpace(newEntry);

                    cache.Add(uniqueKey, newEntry);

                    // to account for rounding errors in memory size
                    CurrentCacheSize = CalcCacheSize();
                }
            }

            return true;
        }

        /// <summary>
        /// Moves an item to a new key. Note that this renames the key with the
        /// dest name only, it does not changes which object the destkey maps
        /// to.
        /// </summary>
        /// <param name="srcKey"></param>
        /// <param name="destKey"></param>
        public bool Move(string srcKey, string destKey)
        {
            CacheEntry srcEntry;

            lock (cacheSyncRoot)
            {
                // Fails when the source is missing or the destination is taken. The entry object
                // moves as is, keeping its size, LastAccessed and outstanding references.
                if (cache.ContainsKey(srcKey) && !cache.ContainsKey(destKey))
                {
                    srcEntry = cache[srcKey];

                    cache.Remove(srcKey);
                    cache.Add(destKey, srcEntry);
                    return true;
                } 
            }

            return false;
        }


        /// <summary>
        /// Removes an item from the cache. 
        /// </summary>
        /// <param name="uniqueKey"></param>
        public bool Remove(string uniqueKey)
        {
            bool result = false;

            lock (cacheSyncRoot)
            {
                if (cache.ContainsKey(uniqueKey))
                {
                    // Dispose only drops the cache's count. The item itself is disposed once every
                    // Reference from Get is disposed too. The size is read before Remove because
                    // the indexer throws afterwards.
                    cache[uniqueKey].Dispose(); // dispose to reduce ref count to 0
                    CurrentCacheSize -= cache[uniqueKey].MemorySize;
                    result = cache.Remove(uniqueKey);
                }
            }

            return result;
        }

        /// <summary>
        /// Delegate, to specify the callback type for the GetFreeItem method
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public delegate bool IsItemSuitableDelegate(T item);

        /// <summary>
        /// Returns an item that is not used by any client code, optionally
        /// checking an additional constraint using a callback
        /// This will return default(T) instead of an object if one is not
        /// available.
        ///     The reference must be IDisposed when you are done using it, or
        /// you will keep the object from being cleaned up even when the cache
        /// runs out of space.
        /// </summary>
        /// <param name="isItemSuitable">the optional callback</param>
        /// <returns></returns>
        /// <remarks>
        ///     All objects will be checked for suitability even if space exists
        /// (sometimes you only want free objects at all times, but if there's
        /// free space you might not want to enumerate the cache)
        /// </remarks>
        public T GetFreeItem(IsItemSuitableDelegate isItemSuitable)
        {
            // Entries touched within the last 15 seconds are protected by default.
            return GetFreeItem(isItemSuitable, TimeSpan.FromSeconds(15));
        }

        /// <summary>
        /// Returns an item that is not used by any client code, optionally
        /// checking an additional constraint using a callback
        /// This will return default(T) instead of an object if one is not
        /// available.
        ///     The reference must be IDisposed when you are done using it, or
        /// you will keep the object from being cleaned up even when the cache
        /// runs out of space.
        /// 
        /// Caching items less than protectedTime seconds will not be allowed, 
        /// unless there is enough free space for them anyway.  So, use this to 
        /// restrict the size of the cache to at least the cacheable region.
        /// </summary>
        /// <param name="isItemSuitable"></param>
        /// <param name="protectedTime"></param>
        /// <returns></returns>
        /// <remarks>
        ///     All objects will be checked for suitability even if space exists
        /// (sometimes you only want free objects at all times, but if there's
        /// free space you might not want to enumerate the cache)
        /// </remarks>
        public T GetFreeItem(IsItemSuitableDelegate isItemSuitable, TimeSpan protectedTime)
        {
            DateTime protectThreshold = DateTime.Now - protectedTime;

            lock (cacheSyncRoot)
            {
                // Returns null while one more average-sized item would still fit. Example: max 100
                // MB, 90 MB in 9 items gives an average of 10 MB, and 100 ≤ 100 returns null.
                // AverageItemSize takes the same lock again, which is reentrant for this thread.
                if (AverageItemSize + CurrentCacheSize <= maximumCacheSize)
                    return default(T);

                // Mark phase: an entry qualifies when only the cache holds it (count 1), it was
                // not accessed since the threshold, and the callback, when given, accepts it. The
                // callback runs under the cache lock.
                foreach (KeyValuePair<string, CacheEntry> pair in cache)
                {
                    if (pair.Value.IsFree() &&
                        (pair.Value.LastAccessed < protectThreshold) &&
                        (isItemSuitable == null || isItemSuitable(pair.Value.Item)))
                        pair.Value.Mark();
                    else
                        pair.Value.Unmark();
                }

                // remove least recently used
                DateTime oldest = DateTime.Now.AddMonths(1);
                string oldestKey = null;
                CacheEntry oldestEntry = null;
                // Picks the marked entry with the earliest LastAccessed. Starting a month ahead
                // lets any real timestamp win.
                foreach (KeyValuePair<string, CacheEntry> pair in cache)
                {
                    if (pair.Value.IsMarked() &&
                        (pair.Value.LastAccessed < oldest))
                    {
                        oldest = pair.Value.LastAccessed;
                        oldestKey = pair.Key;
                        oldestEntry = pair.Value;
                    }
                }

                // Clears every mark so no state carries into the next call.
                foreach (KeyValuePair<string, CacheEntry> pair in cache)
                    pair.Value.Unmark();

                // The entry leaves the dictionary without being disposed, and its size is
                // subtracted. The caller receives the item itself, not a Reference, and takes it
                // over.
                if (oldestKey != null)
                {
                    T item = oldestEntry.Item;
                    CurrentCacheSize -= oldestEntry.MemorySize;
                    cache.Remove(oldestKey);

                    return item;
                }
            }

            // Also null when no entry qualified.
            return default(T);
        }

        /// <summary>
        /// Provides an IEnumerable for the set of keys currently in the cache
        /// </summary>
        /// <value></value>
        public IEnumerable<string> Keys
        {
            get
            {
                // This is the dictionary's live key collection, not a copy. Enumerate it only
                // while no other call changes the cache.
                return cache.Keys;
            }
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Called under the lock. It sums the stored sizes.
        /// </summary>
        private long CalcCacheSize()
        {
            long memCalc = 0;
            foreach (CacheEntry entry in cache.Values)
            {
                memCalc += entry.MemorySize;
            }

            return memCalc;
        }

        /// <summary>
        /// Example: max 100, current 80, new 30. That exceeds 100, so entries are released until at
        /// most 70 remain.
        /// </summary>
        private void EnsureCacheSpace(CacheEntry newEntry)
        {
            if ((CurrentCacheSize + newEntry.MemorySize) > MaximumCacheSize)
            {
                ReleaseCacheItems(MaximumCacheSize - newEntry.MemorySize);
            }
        }

        private void ReleaseCacheItems(long targetSize)
        {
            // Never aim below zero.
            if (targetSize < 0)
                targetSize = 0;

            long currentCacheSize = CurrentCacheSize;

            // Only this local counter is decremented. CurrentCacheSize is rebuilt by Add through
            // CalcCacheSize afterwards.
            while ((currentCacheSize) > targetSize)
            {
                // The oldest entry goes even if References are still out; their holders keep the
                // item alive until they dispose them.
                string entryKey = GetOldestEntry();
                if (entryKey != null)
                {
                    currentCacheSize -= cache[entryKey].MemorySize;
                    CacheEntry entry = cache[entryKey];
                    cache.Remove(entryKey); // keep object alive for a possible AddReference()
                    entry.Dispose();
                }
                else
                {
                    // all elements are still in use
                    currentCacheSize = 0;
                }
            }
        }

        /// <summary>
        /// Returns the key with the earliest LastAccessed, or null for an empty cache. Ties go to
        /// the first one enumerated.
        /// </summary>
        private string GetOldestEntry()
        {
            string key = null;
            DateTime date = DateTime.Now.AddDays(1);
            foreach (KeyValuePair<string, CacheEntry> pair in cache)
            {
                if (pair.Value.LastAccessed < date)
                {
                    date = pair.Value.LastAccessed;
                    key = pair.Key;
                }
            }

            return key;
        }

        #endregion

        #region Disposal

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Drops the cache's count on every entry. Items with outstanding References survive until
        /// those are disposed. Afterwards the dictionary is null, so later calls that touch it
        /// throw NullReferenceException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed == false)
            {
                lock (cacheSyncRoot)
                {
                    disposed = true;

                    if (disposing == true && cache != null)
                    {
                        foreach (KeyValuePair<string, CacheEntry> pair in cache)
                        {
                            pair.Value.Dispose();
                        }
                        cache.Clear();
                    }

                    cache = null;
                }
            }
        }

        ~MemoryLimitedCache()
        {
            // The finalizer passes false so entries, which may already be finalized, are not
            // touched.
            Dispose(false);
        }

        #endregion

        private long AverageItemSize
        {
            get
            {
                lock (cacheSyncRoot)
                {
                    if (cache.Count == 0)
                        return 0;

                    // Integer division truncates, for example 10 bytes over 3 items gives 3.
                    return CurrentCacheSize / cache.Count;
                }
            }
        }

        /// <summary>
        /// Changed only under cacheSyncRoot.
        /// </summary>
        public long CurrentCacheSize { get; private set; }

        public long MaximumCacheSize
        {
            get
            {
                return maximumCacheSize;
            }
            set
            {
                lock (cacheSyncRoot)
                {
                    // A smaller maximum evicts nothing now; it takes effect on the next Add.
                    maximumCacheSize = value;
                }
            }
        }

        private readonly object cacheSyncRoot = new object();

        private Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>();
        private long maximumCacheSize;
        private bool disposed = false;

        /// <summary>
        /// Pairs the shared wrapper with its stored size and last access time. The mark bit is only
        /// meaningful inside GetFreeItem.
        /// </summary>
        private class CacheEntry : IDisposable
        {
            public CacheEntry(T item, long memorySize)
            {
                // The new wrapper's count of 1 stands for the cache's own hold.
                sharedDisposable = new SharedDisposable<T>(item, Guid.NewGuid());
                MemorySize = memorySize;
                LastAccessed = DateTime.Now;
                marked = false;
            }

            #region Marking system - hacked GC for trivial mark and sweep

            public bool IsMarked()
            {
                return marked;
            }

            public void Mark()
            {
                marked = true;
            }

            public void Unmark()
            {
                marked = false;
            }

            public bool IsFree()
            {
                // A count of 1 means no Reference is outstanding.
                return (sharedDisposable.GetNumReferences() == 1);
            }

            #endregion

            public void Dispose()
            {
                // Ensures the cache's count is dropped at most once.
                if (disposed == false)
                {
                    sharedDisposable.Dispose();
                    disposed = true;
                }
            }

            public Reference<T> AddReference()
            {
                return sharedDisposable.AddReference();
            }

            public T Item
            {
                get
                {
                    // Null once the last count has been released.
                    return sharedDisposable.Resource;
                }
            }

            public long MemorySize
            {
                get;
                private set;
            }

            public DateTime LastAccessed { get; set; }

            private readonly SharedDisposable<T> sharedDisposable;
            private bool marked;
            private bool disposed = false;
        }
    }
}

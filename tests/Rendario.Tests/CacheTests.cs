/*
 * Exercises BitmapCache, its references and SharedDisposable with small bitmaps of a known counted
 * size, so that budgets can be written as multiples of ItemSize. The Add helper spaces entries
 * apart in time, so eviction and free-item order follow the order of adding. IsDisposed detects a
 * disposed bitmap from the exception that its Width throws. The tests cover eviction, refusing an
 * item that is too large, Move, Remove and Dispose with live references, Clear, finding a key from
 * an instance, GetFreeItem and reference counting.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using Rendario.Common.Cache;
using Xunit;

namespace Rendario.Tests
{
    public class CacheTests
    {
        // A 10 × 10 bitmap at 24 bits per pixel counts 3 × 100 + 1024 bytes.
        private const long ItemSize = 1324;

        [Fact]
        public void AddEvictsTheLeastRecentlyAccessed()
        {
            BitmapCache cache = new BitmapCache(2 * ItemSize);
            Bitmap a = Small(), b = Small(), c = Small();
            Add(cache, "a", a);
            Add(cache, "b", b);
            // Reading 'a' makes it newer than 'b', so 'b' is the entry pushed out when 'c'
            // overflows the two-item budget.
            cache.Get("a").Dispose();
            Thread.Sleep(15);

            Assert.True(cache.Add("c", c));

            Assert.Equal(new[] { "a", "c" }, cache.Keys.OrderBy(key => key));
            Assert.False(cache.IsCached("b"));
            // The evicted bitmap had no open reference, and the test expects it to be disposed.
            Assert.True(IsDisposed(b));
            // 1324 bytes for 'b' leave and 1324 bytes for 'c' arrive, so the size stays at 2648.
            Assert.Equal(2 * ItemSize, cache.CurrentCacheSize);
            using (Reference<Bitmap> reference = cache.Get("c"))
            {
                Assert.Same(c, reference.Resource);
            }
            Assert.Null(cache.Get("b"));
        }

        [Fact]
        public void AddRefusesAnItemLargerThanTheBudget()
        {
            BitmapCache cache = new BitmapCache(2 * ItemSize);
            Add(cache, "a", Small());

            // This bitmap counts 100 × 100 × 3 + 1024 = 31024 bytes, far above the 2648-byte
            // budget, so Add returns false instead of evicting 'a'.
            using (Bitmap large = new Bitmap(100, 100, PixelFormat.Format24bppRgb))
            {
                Assert.False(cache.Add("large", large));
            }
            // 1 bit per pixel counts 200 × 100 / 8 + 1024 bytes, more than the budget.
            using (Bitmap monochrome = new Bitmap(200, 100, PixelFormat.Format1bppIndexed))
            {
                Assert.False(cache.Add("monochrome", monochrome));
            }

            // A refused add leaves the existing entry and the size unchanged.
            Assert.True(cache.IsCached("a"));
            Assert.Equal(ItemSize, cache.CurrentCacheSize);
        }

        [Fact]
        public void MoveNeedsAPresentSourceAndAFreeDestination()
        {
            BitmapCache cache = new BitmapCache();
            Bitmap a = Small();
            Add(cache, "a", a);
            Add(cache, "b", Small());

            // Move fails when the destination key is taken or the source key is missing. On
            // success, the same instance moves to the new key.
            Assert.False(cache.Move("a", "b"));
            Assert.False(cache.Move("missing", "c"));
            Assert.True(cache.Move("a", "c"));

            Assert.False(cache.IsCached("a"));
            using (Reference<Bitmap> reference = cache.Get("c"))
            {
                Assert.Same(a, reference.Resource);
            }
        }

        [Fact]
        public void RemoveAndDisposeKeepAReferencedBitmapUntilTheReferenceIsDisposed()
        {
            BitmapCache cache = new BitmapCache();
            Bitmap removed = Small(), held = Small(), free = Small();
            Add(cache, "removed", removed);
            Add(cache, "held", held);
            Add(cache, "free", free);
            Reference<Bitmap> removedReference = cache.Get("removed");
            Reference<Bitmap> heldReference = cache.Get("held");

            // Remove drops the key and its bytes at once, even while a reference is open. The
            // second call fails because the key is already gone.
            Assert.True(cache.Remove("removed"));
            Assert.False(cache.Remove("removed"));
            Assert.Equal(2 * ItemSize, cache.CurrentCacheSize);
            // The bitmap itself stays alive until its last reference is disposed.
            Assert.False(IsDisposed(removed));
            removedReference.Dispose();
            Assert.True(IsDisposed(removed));

            // Disposing the cache disposes 'free' at once. 'held' stays alive until its
            // outstanding reference is disposed.
            cache.Dispose();
            Assert.True(IsDisposed(free));
            Assert.False(IsDisposed(held));
            heldReference.Dispose();
            Assert.True(IsDisposed(held));
        }

        [Fact]
        public void ClearEmptiesTheCacheAndItsSize()
        {
            BitmapCache cache = new BitmapCache();
            Bitmap a = Small();
            Add(cache, "a", a);
            Add(cache, "b", Small());

            // The test expects Clear to empty the keys, set the size to zero and dispose 'a',
            // which has no open reference.
            cache.Clear();

            Assert.Empty(cache.Keys);
            Assert.Equal(0, cache.CurrentCacheSize);
            Assert.False(cache.IsCached("a"));
            Assert.True(IsDisposed(a));
        }

        [Fact]
        public void IsCachedFindsTheKeyOfAnInstance()
        {
            BitmapCache cache = new BitmapCache();
            Bitmap a = Small(), b = Small();
            Add(cache, "a", a);
            Add(cache, "b", b);
            string key;

            // The instance overload finds the key by identity. On a miss it sets the out key to
            // null.
            Assert.True(cache.IsCached(b, out key));
            Assert.Equal("b", key);
            using (Bitmap other = Small())
            {
                Assert.False(cache.IsCached(other, out key));
            }
            Assert.Null(key);
        }

        [Fact]
        public void GetFreeItemTakesTheOldestFreeSuitableItemOfAFullCache()
        {
            BitmapCache cache = new BitmapCache(4 * ItemSize);
            Bitmap held = Small(), refused = Small(), oldest = Small(), newer = Small();
            Add(cache, "held", held);
            // With one of the four budgeted items cached, GetFreeItem returns null even with a
            // zero age.
            Assert.Null(cache.GetFreeItem(null, TimeSpan.Zero));
            Add(cache, "refused", refused);
            Add(cache, "oldest", oldest);
            Add(cache, "newer", newer);
            // The delegate rejects 'refused', so the search passes over it even though it is older
            // than 'oldest'.
            MemoryLimitedCache<Bitmap>.IsItemSuitableDelegate notRefused = item => item != refused;

            using (cache.Get("held"))
            {
                Thread.Sleep(15);
                // Without an age argument this call returns null. With TimeSpan.Zero, the oldest
                // free suitable item, 'oldest', is returned.
                Assert.Null(cache.GetFreeItem(notRefused));
                Assert.Same(oldest, cache.GetFreeItem(notRefused, TimeSpan.Zero));

                // The returned item leaves the cache, and the size falls from 4 × 1324 to 3 ×
                // 1324, but the bitmap is handed over undisposed.
                Assert.False(cache.IsCached("oldest"));
                Assert.Equal(3 * ItemSize, cache.CurrentCacheSize);
                Assert.False(IsDisposed(oldest));

                // Refilling the fourth slot and passing no delegate makes 'refused' the answer.
                // 'held' is still referenced here and is not returned.
                Add(cache, "filler", Small());
                Assert.Same(refused, cache.GetFreeItem(null, TimeSpan.Zero));
            }
        }

        [Fact]
        public void ReferencesDisposeTheResourceAtTheLastRelease()
        {
            Bitmap single = Small();
            // A single reference disposes its bitmap when it is disposed, and Resource then throws
            // ObjectDisposedException.
            Reference<Bitmap> singleReference = Reference<Bitmap>.CreateSingleReference(single);
            Assert.Same(single, singleReference.Resource);
            singleReference.Dispose();
            Assert.True(IsDisposed(single));
            Assert.Throws<ObjectDisposedException>(() => singleReference.Resource);

            Bitmap shared = Small();
            SharedDisposable<Bitmap> owner = new SharedDisposable<Bitmap>(shared);
            Reference<Bitmap> first = owner.AddReference();
            Reference<Bitmap> second = owner.AddReference();
            // The count of three is the owner's own reference plus the two added ones. Disposing
            // 'first' twice counts only once, so the bitmap survives until 'second' is released.
            Assert.Equal(3, owner.GetNumReferences());
            owner.Dispose();
            first.Dispose();
            first.Dispose();
            Assert.False(IsDisposed(shared));
            second.Dispose();
            Assert.True(IsDisposed(shared));
        }

        private static Bitmap Small()
        {
            return new Bitmap(10, 10, PixelFormat.Format24bppRgb);
        }

        private static void Add(BitmapCache cache, string key, Bitmap bitmap)
        {
            Assert.True(cache.Add(key, bitmap));
            // Keeps the LastAccessed times apart so that the eviction order is the adding order.
            Thread.Sleep(15);
        }

        /// <summary>
        /// Reading Width on a disposed GDI+ Bitmap throws ArgumentException. The comparison is
        /// false for any live bitmap and only forces that read.
        /// </summary>
        private static bool IsDisposed(Bitmap bitmap)
        {
            try
            {
                return bitmap.Width < 0;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }
    }
}

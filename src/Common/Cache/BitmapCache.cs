/*
 * Sizes GDI+ bitmaps for the memory-limited cache from their pixel format and dimensions, with a
 * default limit of 104,857,600 bytes (100 × 1024 × 1024).
 */
using System;
using System.Drawing;

namespace Rendario.Common.Cache
{
    public class BitmapCache : MemoryLimitedCache<Bitmap>
    {
        public const long DefaultMaximumCacheSize = 104857600;
        /// <summary>
        /// Flat charge in bytes added to every bitmap's pixel size, including null entries.
        /// </summary>
        private const long ImageMemoryOverhead = 1024;

        public BitmapCache()
            : this(DefaultMaximumCacheSize)
        {
        }

        public BitmapCache(long maximumCacheSize)
            : base(maximumCacheSize)
        {
        }

        #region MemoryLimitedCache<Bitmap> Members

        protected override long SizeOf(Bitmap item)
        {
            if (item == null)
            {
                // A null bitmap is still charged the flat overhead, so it counts toward the
                // cache's total like any other entry.
                return ImageMemoryOverhead;
            }

            // Example: 24 bits per pixel at 1000 × 500 gives 24 × 1000 × 500 / 8 + 1024 = 1,501,024
            // bytes. Row padding is not counted.
            return Image.GetPixelFormatSize(item.PixelFormat) * (Int64)item.Width * item.Height / 8 + ImageMemoryOverhead;
        }

        #endregion
    }
}

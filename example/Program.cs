/*
 * Fills a two-bitmap byte budget, reads 'first' through a disposable reference, then adds 'third'
 * so that the least recently accessed entry is evicted, and prints the keys and sizes that result.
 * It then prints one point conversion and disposes the cache.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using Rendario;
using Rendario.Common;
using Rendario.Common.Cache;

namespace Rendario.Example
{
    public static class Program
    {
        public static void Main()
        {
            // Each 100 × 100 bitmap at 24 bits per pixel counts 3 × 100 × 100 + 1024 bytes, so
            // this budget holds two of them.
            BitmapCache cache = new BitmapCache(2 * 31024);

            Bitmap first = new Bitmap(100, 100, PixelFormat.Format24bppRgb);
            first.SetPixel(5, 5, Color.Red);
            cache.Add("first", first);
            // The pauses keep each entry's access time distinct, and that time decides the
            // eviction order.
            Thread.Sleep(10);
            cache.Add("second", FastImageIO.CopyImage(first));
            Thread.Sleep(10);

            // Disposing the reference releases 'first' back to the cache, and the read updates its
            // access time so that it is newer than 'second'.
            using (Reference<Bitmap> reference = cache.Get("first"))
            {
                Console.WriteLine("got 'first', pixel (5, 5) = " + reference.Resource.GetPixel(5, 5));
            }
            Thread.Sleep(10);

            Bitmap third = new Bitmap(100, 100, PixelFormat.Format24bppRgb);
            FastImageIO.ClearImage(third);
            cache.Add("third", third);

            // 'second' should show as not cached, and the size should be 2 × 31024 = 62048, which
            // equals the maximum.
            Console.WriteLine("after adding 'third': keys = " + string.Join(", ", cache.Keys)
                + "; 'second' cached: " + cache.IsCached("second")
                + "; size " + cache.CurrentCacheSize + " of " + cache.MaximumCacheSize + " bytes");

            Console.WriteLine("WPF point (1.5, 2.5) as a GDI+ PointF: " + new System.Windows.Point(1.5, 2.5).ToPointF());

            cache.Dispose();
        }
    }
}

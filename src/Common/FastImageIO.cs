/*
 * Moves pixel data between GDI+ bitmaps and WPF imaging. Loading decodes the first frame with a
 * WPF decoder and copies its pixels into a GDI+ bitmap whose format is chosen by bit depth. Saving
 * maps the GDI+ format to a WPF format, wraps the locked pixel buffer in a BitmapSource and
 * encodes it by file extension. Copying and clearing work directly on locked pixel buffers through
 * kernel32 memory routines. Only 8, 16, 24 and 32 bits per pixel are handled; other formats throw
 * ArgumentException.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

namespace Rendario.Common
{
    public static class FastImageIO
    {
        /// <summary>
        /// Sets length bytes at destination to the fill value. ClearImage uses it to zero a whole
        /// locked buffer.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlFillMemory")]
        private static extern void FillMemory(IntPtr destination, uint length, byte fill);

        /// <summary>
        /// Copies length raw bytes from source to destination. The CopyImage overloads use it to
        /// copy one whole pixel buffer in a single call.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(IntPtr destination, IntPtr source, int length);

        public static Bitmap LoadImage(String path)
        {
            // Rectangle.Empty selects the whole first frame.
            return LoadPartialImage(path, Rectangle.Empty);
        }

        public static Bitmap LoadPartialImage(String path, Rectangle rectCut)
        {
            // FileShare.Read lets other readers open the file while it is being decoded.
            using (Stream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Get Bitmap
                BitmapDecoder decoder = BitmapDecoder.Create(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                // Only the first frame is read. Later frames of multi-frame files such as TIFF or
                // GIF are ignored.
                BitmapSource source = decoder.Frames[0];
                int width;
                int height;

                // Rectangle.IsEmpty is true only when X, Y, Width and Height are all zero. Any
                // other rectangle is treated as a crop in source pixel coordinates.
                if (rectCut.IsEmpty)
                {
                    width = source.PixelWidth;
                    height = source.PixelHeight;
                }
                else
                {
                    width = rectCut.Width;
                    height = rectCut.Height;
                }

                // Calculate Stride
                int stride = width * (source.Format.BitsPerPixel / 8);

                // Create DrawingBitmap
                Bitmap result = CreateTargetBitmap(width, height, source.Format);

                // Copy Bits to DrawingBitmap
                BitmapData data = result.LockBits(new Rectangle(0, 0, result.Width, result.Height), ImageLockMode.ReadWrite, result.PixelFormat);
                // GDI+ pads each row to a multiple of 4 bytes. For example, width 101 at 24 bpp
                // computes 303 bytes while data.Stride is 304. Taking the larger value writes rows
                // at the bitmap's actual spacing and keeps stride × height equal to the locked
                // buffer size.
                stride = Math.Max(stride, data.Stride);
                if (rectCut.IsEmpty)
                {
                    source.CopyPixels(Int32Rect.Empty, data.Scan0, stride * height, stride);
                }
                else
                {
                    source.CopyPixels(new Int32Rect(rectCut.X, rectCut.Y, width, height), data.Scan0, stride * height, stride);
                }
                // The bitmap must be unlocked before it is returned, or later LockBits calls and
                // drawing on it fail.
                result.UnlockBits(data);

                return result;
            }
        }

        public static void SaveImage(Bitmap image, String path)
        {
            // The format is mapped before locking, so an unsupported format throws before any lock
            // is taken.
            System.Windows.Media.PixelFormat pixelFormat = ConvertPixelFormat(image.PixelFormat);

            //converse Pixelies
            int stride = image.Width * pixelFormat.BitsPerPixel / 8;
            BitmapData dib = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, image.PixelFormat);
            // Same padding rule as in LoadPartialImage. Row spacing follows the locked buffer.
            stride = Math.Max(stride, dib.Stride);

            // The source is tagged with 96 DPI and no palette, so indexed images are written with
            // their index values as gray levels.
            BitmapSource source = BitmapSource.Create(
                image.Width, image.Height,
                96, 96,
                pixelFormat,  // Pixelformat erstellen!       
                null,
                dib.Scan0, stride * image.Height, stride);
            image.UnlockBits(dib);

            // The encoder is chosen by extension, so an unsupported extension throws only after
            // the pixels have been read.
            BitmapEncoder encoder = GetBitmapEncoder(Path.GetExtension(path));
            encoder.Frames.Add(BitmapFrame.Create(source));

            // FileMode.Create overwrites an existing file.
            using (FileStream filestr = new FileStream(path, FileMode.Create))
            {
                encoder.Save(filestr);
            }
        }
        
        public static Bitmap CopyImage(Bitmap srcBitmap)
        {
            // Locking on the source bitmap serializes copies from the same bitmap with any other
            // code that locks on that object.
            lock (srcBitmap)
            {
                Bitmap result = new Bitmap(srcBitmap.Width, srcBitmap.Height, srcBitmap.PixelFormat);

                BitmapData srcData = srcBitmap.LockBits(new Rectangle(0, 0, srcBitmap.Width, srcBitmap.Height),
                                            ImageLockMode.ReadOnly,
                                            srcBitmap.PixelFormat);

                BitmapData destData = result.LockBits(new Rectangle(0, 0, result.Width, result.Height),
                                            ImageLockMode.WriteOnly,
                                            result.PixelFormat);

                // The byte count comes from the source stride. It assumes the new bitmap, having
                // the same size and format, uses the same row spacing.
                CopyMemory(destData.Scan0, srcData.Scan0, srcData.Stride * srcData.Height);

                srcBitmap.UnlockBits(srcData);
                result.UnlockBits(destData);

                // Only indexed bitmaps have palette entries. Without this step an 8 bpp copy would
                // lose its colour table.
                if (srcBitmap.Palette.Entries.Length > 0)
                {
                    result.Palette = srcBitmap.Palette;
                }

                return result;
            }
        }

        public static Bitmap CopyImage(Bitmap srcBitmap, Bitmap destBitmap)
        {
            lock (srcBitmap)
            {
                // The destination is reused only when size and format both match. Otherwise a new
                // bitmap is allocated and the passed one is left as is, so callers must use the
                // return value.
                if (destBitmap == null ||
                    destBitmap.Width != srcBitmap.Width ||
                    destBitmap.Height != srcBitmap.Height ||
                    destBitmap.PixelFormat != srcBitmap.PixelFormat)
                {
                    destBitmap = new Bitmap(srcBitmap.Width, srcBitmap.Height, srcBitmap.PixelFormat);
                }

                BitmapData srcData = srcBitmap.LockBits(new Rectangle(0, 0, srcBitmap.Width, srcBitmap.Height),
                                            ImageLockMode.ReadOnly,
                                            srcBitmap.PixelFormat);

                BitmapData destData = destBitmap.LockBits(new Rectangle(0, 0, destBitmap.Width, destBitmap.Height),
                                            ImageLockMode.WriteOnly,
                                            destBitmap.PixelFormat);

                CopyMemory(destData.Scan0, srcData.Scan0, srcData.Stride * srcData.Height);

                srcBitmap.UnlockBits(srcData);
                destBitmap.UnlockBits(destData);

                if (srcBitmap.Palette.Entries.Length > 0)
                {
                    destBitmap.Palette = srcBitmap.Palette;
                }

                return destBitmap;
            }
        }

        /// <summary>
        /// Zeroes every byte, padding included. For 32 bpp ARGB this gives transparent black. For 8
        /// bpp bitmaps from LoadPartialImage it gives palette index 0, which that method sets to
        /// black.
        /// </summary>
        public static void ClearImage(Bitmap destBitmap)
        {
            if (destBitmap == null)
            {
                // A null bitmap raises a plain ArgumentException rather than
                // ArgumentNullException.
                throw new ArgumentException();
            }

            BitmapData destData = destBitmap.LockBits(new Rectangle(0, 0, destBitmap.Width, destBitmap.Height),
                                        ImageLockMode.WriteOnly,
                                        destBitmap.PixelFormat);

            FillMemory(destData.Scan0, (uint)(destData.Stride * destData.Height), 0);

            destBitmap.UnlockBits(destData);
        }

        /// <summary>
        /// Only the WPF format's bit depth is inspected. Any 8-bit format becomes indexed with a
        /// gray palette, any 16-bit format becomes 16-bit grayscale, 24 becomes 24bppRgb and 32
        /// becomes 32bppArgb, whatever the channel layout.
        /// </summary>
        private static Bitmap CreateTargetBitmap(int width, int height, System.Windows.Media.PixelFormat pixelFormat)
        {
            Bitmap result;

            switch (pixelFormat.BitsPerPixel)
            {
                case 8:
                    result = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                    System.Drawing.Imaging.ColorPalette colPal = result.Palette;

                    System.Drawing.Color[] colors = colPal.Entries;
                    // Builds a linear gray ramp so that index i shows gray level i, matching how
                    // Gray8 data is interpreted.
                    for (int i = 0; i < 256; i++)
                    {
                        colors[i] = System.Drawing.Color.FromArgb(i, i, i);
                    }

                    // Changes to the palette take effect only once it is assigned back to the
                    // bitmap.
                    result.Palette = colPal;
                    break;

                case 16:
                    result = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format16bppGrayScale);
                    break;

                case 24:
                    result = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    break;

                case 32:
                    result = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    break;

                default:
                    throw new ArgumentException("Pixel format not supported.");
            }

            return result;
        }

        /// <summary>
        /// Reverse mapping used by SaveImage. It must stay consistent with CreateTargetBitmap so
        /// that a loaded image can be saved again.
        /// </summary>
        private static System.Windows.Media.PixelFormat ConvertPixelFormat(System.Drawing.Imaging.PixelFormat pixelFormat)
        {
            System.Windows.Media.PixelFormat result;

            switch (pixelFormat)
            {
                // Indexed Format not supported!
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                    result = PixelFormats.Gray8;
                    break;
                    
                case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale:
                    result = PixelFormats.Gray16;
                    break;

                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                    // Format24bppRgb stores bytes as B, G, R, which is the Bgr24 layout.
                    result = PixelFormats.Bgr24;
                    break;

                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                    // Format32bppArgb stores bytes as B, G, R, A, which matches Bgra32.
                    result = PixelFormats.Bgra32;
                    break;

                default:
                    throw new ArgumentException("Pixel format not supported.");
            }

            return result;
        }

        private static BitmapEncoder GetBitmapEncoder(string extension)
        {
            // Applying GetExtension to an extension returns it unchanged. The match ignores case,
            // so ".PNG" selects the PNG encoder.
            switch (Path.GetExtension(extension).ToLowerInvariant())
            {
                case ".gif":
                    return new GifBitmapEncoder();

                case ".png":
                    return new PngBitmapEncoder();

                // TIFF output is written uncompressed.
                case ".tif":
                    return new TiffBitmapEncoder() { Compression = TiffCompressOption.None };

                case ".jpg":
                case ".jpeg":
                    // JPEG is written at the maximum quality level.
                    return new JpegBitmapEncoder() { QualityLevel = 100 };

                case ".bmp":
                    return new BmpBitmapEncoder();

                case ".wdp":
                    return new System.Windows.Media.Imaging.WmpBitmapEncoder();

                // Any other extension, or a path without one, is rejected.
                default:
                    throw new ArgumentException("Image format not supported.");
            }
        }
    }
}

/*
 * Checks FastImageIO's pixel copy and clear on 10 × 10 bitmaps painted with a distinct colour per
 * pixel, comparing results pixel by pixel through GetPixel. CopyImage must produce a separate
 * bitmap of the same format, reuse a destination only when both size and format match, and keep
 * the palette of an indexed image. ClearImage must zero every pixel and reject null with
 * ArgumentException.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Rendario.Common;
using Xunit;

namespace Rendario.Tests
{
    public class FastImageIOTests
    {
        [Fact]
        public void CopyImageCopiesPixelsIntoANewBitmap()
        {
            using (Bitmap source = Painted(PixelFormat.Format24bppRgb))
            using (Bitmap copy = FastImageIO.CopyImage(source))
            {
                // The copy must be a new object with the source's format and identical pixels.
                Assert.NotSame(source, copy);
                Assert.Equal(source.PixelFormat, copy.PixelFormat);
                AssertSamePixels(source, copy);
            }
        }

        [Fact]
        public void CopyImageReusesOnlyAMatchingDestination()
        {
            using (Bitmap source = Painted(PixelFormat.Format24bppRgb))
            using (Bitmap matching = new Bitmap(10, 10, PixelFormat.Format24bppRgb))
            using (Bitmap otherSize = new Bitmap(9, 10, PixelFormat.Format24bppRgb))
            using (Bitmap otherFormat = new Bitmap(10, 10, PixelFormat.Format32bppArgb))
            {
                // A destination of matching size and format is filled in place, and that same
                // object is returned.
                Assert.Same(matching, FastImageIO.CopyImage(source, matching));
                AssertSamePixels(source, matching);

                // A destination that differs in width or in pixel format, or a null one, is not
                // returned. A new bitmap of the source's format comes back instead, and it is
                // disposed after each check.
                foreach (Bitmap destination in new Bitmap[] { otherSize, otherFormat, null })
                {
                    using (Bitmap result = FastImageIO.CopyImage(source, destination))
                    {
                        Assert.NotSame(destination, result);
                        Assert.Equal(source.PixelFormat, result.PixelFormat);
                        AssertSamePixels(source, result);
                    }
                }
            }
        }

        [Fact]
        public void CopyImageKeepsTheIndexedPalette()
        {
            using (Bitmap source = new Bitmap(4, 4, PixelFormat.Format8bppIndexed))
            {
                // Palette returns a copy, so the edited palette must be assigned back before entry
                // 1 changes.
                ColorPalette palette = source.Palette;
                palette.Entries[1] = Color.FromArgb(255, 10, 20, 30);
                source.Palette = palette;

                using (Bitmap copy = FastImageIO.CopyImage(source))
                {
                    // Comparing ToArgb values avoids Color equality, which also compares the name
                    // and known-colour state.
                    Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), copy.Palette.Entries[1].ToArgb());
                }
            }
        }

        [Fact]
        public void ClearImageZeroesEveryPixel()
        {
            using (Bitmap bitmap = Painted(PixelFormat.Format32bppArgb))
            {
                FastImageIO.ClearImage(bitmap);

                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        // For this 32-bit ARGB bitmap, zero means every channel, alpha included,
                        // is cleared.
                        Assert.Equal(0, bitmap.GetPixel(x, y).ToArgb());
                    }
                }
            }

            Assert.Throws<ArgumentException>(() => FastImageIO.ClearImage(null));
        }

        private static Bitmap Painted(PixelFormat format)
        {
            Bitmap bitmap = new Bitmap(10, 10, format);
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    // x * 20 and y * 20 reach at most 9 × 20 = 180, which stays inside the 0–255
                    // channel range and gives each pixel its own colour.
                    bitmap.SetPixel(x, y, Color.FromArgb(255, x * 20, y * 20, 7));
                }
            }
            return bitmap;
        }

        private static void AssertSamePixels(Bitmap expected, Bitmap actual)
        {
            for (int y = 0; y < expected.Height; y++)
            {
                for (int x = 0; x < expected.Width; x++)
                {
                    Assert.Equal(expected.GetPixel(x, y), actual.GetPixel(x, y));
                }
            }
        }
    }
}

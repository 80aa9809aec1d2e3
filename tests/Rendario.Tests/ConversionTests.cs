/*
 * Checks the extension conversions among WPF point and rect types, System.Drawing types and the
 * gen interfaces, building each expected value directly in the target type. It also checks that a
 * negative width is refused.
 */
using System;
using System.Drawing;
using Rendario.Common.gen;
using Xunit;

namespace Rendario.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void ConvertsBetweenWindowsDrawingAndGenTypes()
        {
            Assert.Equal(new PointF(1.5f, -2f), new System.Windows.Point(1.5, -2).ToPointF());
            Assert.Equal(new System.Windows.Point(3, 4), new PointF(3f, 4f).ToWindowsPoint());
            Assert.Equal(new PointF(5f, 6f), new CoordinateFloat(5f, 6f).ToPointF());
            Assert.Equal(new System.Drawing.Size(7, 8), new Size2DInt(7, 8).ToDrawingSize());
            Assert.Equal(new System.Windows.Rect(1, 2, 3, 4), new RectangleF(1f, 2f, 3f, 4f).ToWindowsRect());
            Assert.Equal(new RectangleF(1f, 2f, 3f, 4f), new System.Windows.Rect(1, 2, 3, 4).ToRectangleF());
            // The edges are left 10, top 20, right 25 and bottom 25, so the width is 25 − 10 = 15
            // and the height is 25 − 20 = 5.
            Assert.Equal(new RectangleF(10f, 20f, 15f, 5f), new Edges(10f, 20f, 25f, 25f).ToRectangleF());
        }

        [Fact]
        public void ToWindowsRectRefusesNegativeWidth()
        {
            // The test expects ArgumentException for a width of −1, since a WPF Rect does not
            // accept a negative size.
            Assert.Throws<ArgumentException>(() => new RectangleF(0f, 0f, -1f, 1f).ToWindowsRect());
        }

        /// <summary>
        /// A minimal IRectangleFloat whose edges are fixed by the constructor, used for the
        /// edge-based conversion.
        /// </summary>
        private class Edges : IRectangleFloat
        {
            public Edges(float left, float top, float right, float bottom)
            {
                this.left = left;
                this.top = top;
                this.right = right;
                this.bottom = bottom;
            }

            public float left { get; private set; }
            public float top { get; private set; }
            public float right { get; private set; }
            public float bottom { get; private set; }
        }
    }
}

/*
 * Extension methods that convert points, rectangles and sizes between System.Windows,
 * System.Drawing and the project's generated coordinate types.
 */
using System.Windows;
using System.Drawing;

namespace Rendario
{
    public static class ConversionExtensions
    {
        public static System.Drawing.PointF ToPointF(this System.Windows.Point value)
        {
            // Narrowing from double to float can lose precision for large or finely fractional
            // coordinates.
            return new PointF((float)value.X, (float)value.Y);
        }
        public static System.Drawing.PointF ToPointF(this Rendario.Common.gen.CoordinateFloat value)
        {
            Rendario.Common.gen.ICoordinateFloat coordinate = value;
            return new PointF(coordinate.x, coordinate.y);
        }
        public static System.Windows.Rect ToWindowsRect(this RectangleF value)
        {
            // System.Windows.Rect throws on negative width or height, so an inverted RectangleF
            // fails here.
            return new System.Windows.Rect(value.Left, value.Top, value.Width, value.Height);
        }
        public static System.Drawing.RectangleF ToRectangleF(this System.Windows.Rect value)
        {
            return new System.Drawing.RectangleF((float)value.Left, (float)value.Top, (float)value.Width, (float)value.Height);
        }
        public static System.Drawing.RectangleF ToRectangleF(this Rendario.Common.gen.IRectangleFloat value)
        {
            // Edges are turned into a size. For example, left 10 and right 30 give x 10 and width
            // 20. If right is less than left, the width is negative.
            return new System.Drawing.RectangleF(value.left, value.top, value.right - value.left, value.bottom - value.top);
        }
        public static System.Windows.Point ToWindowsPoint(this PointF value)
        {
            return new System.Windows.Point(value.X, value.Y);
        }
        public static System.Drawing.Size ToDrawingSize(this Rendario.Common.gen.Size2DInt value)
        {
            Rendario.Common.gen.ISize2DInt size = value;
            return new System.Drawing.Size(size.width, size.height);
        }
    }
}

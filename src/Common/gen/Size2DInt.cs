/*
 * Defines a read-only integer size. ISize2DInt exposes width and height, and Size2DInt stores them
 * in private fields that only its constructor sets.
 */
namespace Rendario.Common.gen
{
    public interface ISize2DInt
    {
        int width { get; }
        int height { get; }
    }

    /// <summary>
    /// A size in whole units, fixed at construction.
    /// </summary>
    public class Size2DInt : ISize2DInt
    {
        public Size2DInt(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// These are explicit implementations, so width and height can be read only through an
        /// ISize2DInt reference.
        /// </summary>
        int ISize2DInt.width
        {
            get { return width; }
        }

        int ISize2DInt.height
        {
            get { return height; }
        }

        private int width;
        private int height;
    }
}

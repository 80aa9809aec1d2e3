/*
 * Defines a read-only float point. ICoordinateFloat exposes x and y, and CoordinateFloat stores
 * them in private fields that only its constructor sets.
 */
namespace Rendario.Common.gen
{
    public interface ICoordinateFloat
    {
        float x { get; }
        float y { get; }
    }

    /// <summary>
    /// A point in float coordinates, fixed at construction.
    /// </summary>
    public class CoordinateFloat : ICoordinateFloat
    {
        public CoordinateFloat(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// These are explicit implementations, so x and y can be read only through an
        /// ICoordinateFloat reference.
        /// </summary>
        float ICoordinateFloat.x
        {
            get { return x; }
        }

        float ICoordinateFloat.y
        {
            get { return y; }
        }

        private float x;
        private float y;
    }
}

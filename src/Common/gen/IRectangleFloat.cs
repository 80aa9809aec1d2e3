namespace Rendario.Common.gen
{
    /// <summary>
    /// A rectangle given by its edges in float coordinates.
    /// </summary>
    public interface IRectangleFloat
    {
        float left { get; }
        float top { get; }
        float right { get; }
        float bottom { get; }
    }
}

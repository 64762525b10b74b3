// Replacement for SixLabors.ImageSharp.Drawing (not served): the path types SeltaLor.Engine.Imaging uses.
namespace SixLabors.ImageSharp.Drawing
{
    /// <summary>
    /// Unlike ImageSharp.Drawing's IPath, this interface declares no members.
    /// </summary>
    public interface IPath
    {
    }

    public sealed class RectangularPolygon : IPath
    {
        public RectangularPolygon(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
    }
}

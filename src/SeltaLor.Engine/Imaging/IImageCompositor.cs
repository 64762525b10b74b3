/*
 * Declares a compositor that draws a stamp raster onto a page raster inside a target rectangle,
 * with opacity and rotation.
 */
using SeltaLor.Engine.Geometry;

namespace SeltaLor.Engine.Imaging
{
    public interface IImageCompositor
    {
        PageRaster Composite(
            PageRaster page,
            PageRaster stamp,
            in IntRect targetRect,
            double opacity,
            double rotationDegrees);
    }
}

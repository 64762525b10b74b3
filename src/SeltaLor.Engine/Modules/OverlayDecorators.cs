/*
 * Lists overlay sizing modes and the six top or bottom positions an overlay can take.
 */
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Imaging;

namespace SeltaLor.Engine.Modules
{
    public enum OverlaySizeMode { Auto, Fixed }

    public enum OverlayPosition
    {
        TopLeft, TopCenter, TopRight,
        BottomLeft, BottomCenter, BottomRight
    }
}

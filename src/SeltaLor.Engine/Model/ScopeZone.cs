/*
 * Names page regions for a stamp scope; StampScope.Resolve turns each into pixels.
 */
namespace SeltaLor.Engine.Model
{
    public enum ScopeZone
    {
        FullPage,
        TopHalf,
        BottomHalf,
        QuarterTopLeft,
        QuarterTopRight,
        QuarterBottomLeft,
        QuarterBottomRight,
        Band,
        Custom
    }
}

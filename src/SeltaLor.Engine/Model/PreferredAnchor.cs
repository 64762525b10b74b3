/*
 * Names the page positions a stamp may be anchored to, or Indifferent.
 */
namespace SeltaLor.Engine.Model
{
    public enum PreferredAnchor
    {
        BottomRight,
        BottomLeft,
        TopRight,
        TopLeft,
        Center,
        Indifferent,
        BottomCenter
    }
}

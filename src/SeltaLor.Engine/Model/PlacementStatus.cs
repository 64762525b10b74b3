/*
 * Lists each outcome a PlacementResult can report, one per factory method.
 */
namespace SeltaLor.Engine.Model
{
    public enum PlacementStatus
    {
        PlacedFullSize,
        PlacedReducedSize,
        ManualPlacementRequired,
        PlacedLeastDense,
        PlacedOverprint
    }
}

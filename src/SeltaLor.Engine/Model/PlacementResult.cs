/*
 * Records the outcome of placing a stamp on a page: its status, the chosen rectangle in image
 * pixels, the scale applied, and for fallback cases a reason and overlap figures. Instances are
 * immutable and come only from the static factories, one per status, each fixing the fields that
 * status does not use. The boolean properties group statuses for callers: placed at all, clean, or
 * clean-or-overprint.
 */
using SeltaLor.Engine.Geometry;

namespace SeltaLor.Engine.Model
{
    public sealed class PlacementResult
    {
        public PlacementStatus Status { get; }

        // Rectangle choisie, coordonnées image. Null si ManualPlacementRequired.
        public IntRect? Rectangle { get; }

        public double AppliedScale { get; }

        public string Reason { get; }

        /// <summary>
        /// Number of cells where the stamp overlaps content; only the LeastDense factory sets a
        /// non-zero value.
        /// </summary>
        public long OverlapCells { get; }

        // Fraction moyenne du tampon posé sur du contenu, 0 si le placement est propre.
        public double OverlapFraction { get; }
        /// <summary>
        /// Only the Overprint factory sets this; every other factory leaves it at 0.
        /// </summary>
        public double OverprintAngleDegrees { get; }

        /// <summary>
        /// Private so every instance goes through a factory and the status-specific fields stay
        /// consistent.
        /// </summary>
        private PlacementResult(PlacementStatus status, IntRect? rectangle, double appliedScale, string reason, long overlapCells, double overlapFraction, double overprintAngleDegrees = 0.0)
        {
            Status = status;
            Rectangle = rectangle;
            AppliedScale = appliedScale;
            Reason = reason;
            OverlapCells = overlapCells;
            OverlapFraction = overlapFraction;
            OverprintAngleDegrees = overprintAngleDegrees;
        }

        public static PlacementResult FullSize(IntRect rect)
        {
            return new PlacementResult(
                PlacementStatus.PlacedFullSize,
                rect,
                1.0,
                null,
                0,
                0.0,
                0.0);
        }

        public static PlacementResult Reduced(IntRect rect, double scale)
        {
            return new PlacementResult(
                PlacementStatus.PlacedReducedSize,
                rect,
                scale,
                null,
                0,
                0.0,
                0.0);
        }

        /// <summary>
        /// The only placed status that carries a reason and overlap figures; it does not count as
        /// clean.
        /// </summary>
        public static PlacementResult LeastDense(IntRect rect, double scale, long overlapCells, double overlapFraction, string reason)
        {
            return new PlacementResult(
                PlacementStatus.PlacedLeastDense,
                rect,
                scale,
                reason,
                overlapCells,
                overlapFraction,
                0.0);
        }

        /// <summary>
        /// A manual result has no rectangle and AppliedScale is NaN, so any arithmetic on that
        /// scale yields NaN.
        /// </summary>
        public static PlacementResult Manual(string reason)
        {
            return new PlacementResult(
                PlacementStatus.ManualPlacementRequired,
                null,
                double.NaN,
                reason,
                0,
                0.0,
                0.0);
        }

        /// <summary>
        /// Overprint always keeps scale 1.0 and stores the angle given.
        /// </summary>
        public static PlacementResult Overprint(IntRect rect, double angleDegrees)
        {
            return new PlacementResult(
                PlacementStatus.PlacedOverprint,
                rect,
                1.0,
                null,
                0,
                0.0,
                angleDegrees);
        }

        /// <summary>
        /// True for every status except ManualPlacementRequired, LeastDense and Overprint included.
        /// </summary>
        public bool IsPlaced
        {
            get { return Status != PlacementStatus.ManualPlacementRequired; }
        }

        // true pour PlacedFullSize ET PlacedReducedSize ; false pour LeastDense,
        // Overprint et Manual.
        public bool IsCleanPlacement
        {
            get
            {
                return Status == PlacementStatus.PlacedFullSize
                    || Status == PlacementStatus.PlacedReducedSize;
            }
        }

        // true pour un placement propre ou une surimpression.
        public bool IsAutoComposited
        {
            get { return IsCleanPlacement || Status == PlacementStatus.PlacedOverprint; }
        }

        public override string ToString()
        {
            if (Status == PlacementStatus.ManualPlacementRequired)
            {
                return "Manual: " + Reason;
            }
            if (Status == PlacementStatus.PlacedLeastDense)
            {
                // P0 prints the overlap as a whole percentage in the current culture's format, so
                // 0.237 shows as about 24 percent.
                return string.Format(
                    "LeastDense scale={0:0.###} rect={1} overlap={2:P0}",
                    AppliedScale,
                    Rectangle,
                    OverlapFraction);
            }

            // Scale shows up to three decimals, so 0.6666 prints as 0.667.
            return string.Format(
                "{0} scale={1:0.###} rect={2}",
                Status,
                AppliedScale,
                Rectangle);
        }
    }
}

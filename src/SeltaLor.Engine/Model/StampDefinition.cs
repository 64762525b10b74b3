/*
 * Holds the validated parameters of one stamp: its target size in pixels, how far and in what
 * steps it may shrink, opacity, rotation and an optional ink shape mask. The constructor rejects
 * out-of-range values, so every instance has positive sizes, minScale in (0,1], reductionStep in
 * (0,1) and opacity in [0,1].
 */
using System;

namespace SeltaLor.Engine.Model
{
    public sealed class StampDefinition
    {
        public int DesiredWidth { get; }
        public int DesiredHeight { get; }

        // Échelle plancher : 0.6 = jusqu'à 40 % de réduction autorisée.
        public double MinScale { get; }

        // Pas de réduction progressif, 0.1 = 10 % par étape.
        public double ReductionStep { get; }

        public double Opacity { get; }
        public double RotationDegrees { get; }

        public StampShapeMask ShapeMask { get; }

        /// <summary>
        /// Rotation is not range-checked and any angle is kept; shapeMask may be null. A minScale
        /// of 1.0 leaves no room to shrink.
        /// </summary>
        public StampDefinition(int desiredWidth, int desiredHeight, double minScale = 0.6, double reductionStep = 0.1, double opacity = 1.0, double rotationDegrees = 0.0, StampShapeMask shapeMask = null)
        {
            if (desiredWidth <= 0) throw new ArgumentOutOfRangeException(nameof(desiredWidth));
            if (desiredHeight <= 0) throw new ArgumentOutOfRangeException(nameof(desiredHeight));
            if (minScale <= 0.0 || minScale > 1.0) throw new ArgumentOutOfRangeException(nameof(minScale), "minScale doit être dans ]0,1].");
            if (reductionStep <= 0.0 || reductionStep >= 1.0) throw new ArgumentOutOfRangeException(nameof(reductionStep), "reductionStep doit être dans ]0,1[.");
            if (opacity < 0.0 || opacity > 1.0) throw new ArgumentOutOfRangeException(nameof(opacity));

            DesiredWidth = desiredWidth;
            DesiredHeight = desiredHeight;
            MinScale = minScale;
            ReductionStep = reductionStep;
            Opacity = opacity;
            RotationDegrees = rotationDegrees;
            ShapeMask = shapeMask;
        }
    }
}

/*
 * Turns a base stamp definition into a pixel size for one page and derives pixel margins for a
 * business profile. FixedCm sizes the stamp from a physical width and forbids shrinking;
 * AdaptiveBounded uses the millimetre bounds when the dpi is known and a fraction of page width
 * when it is not. Both then apply a width cap and a height cap from the page size, keep the base
 * aspect ratio, and copy the remaining stamp settings unchanged.
 */
using System;

namespace SeltaLor.Engine.Model
{
    public enum StampSizingMode
    {
        AdaptiveBounded,
        FixedCm
    }

    public sealed class StampSizing
    {
        private const double MmPerInch = 25.4;

        public double FixedWidthCm { get; set; } = 4.0;

        public StampSizingMode Mode { get; set; } = StampSizingMode.AdaptiveBounded;
        public double WidthFraction { get; set; } = 0.18;

        // Au moins 25 mm, ≈ 1,0 po, sur la page.
        public double MinWidthMm { get; set; } = 25.0;

        // Au plus 55 mm, ≈ 2,2 po, sur la page.
        public double MaxWidthMm { get; set; } = 55.0;

        // Cap dur à 0,5 largeur de page.
        public double MaxPageWidthFraction { get; set; } = 0.5;

        // Cap dur secondaire : la hauteur du tampon ne peut pas dépasser
        // cette fraction de la hauteur de la page.
        public double MaxPageHeightFraction { get; set; } = 0.4;
        public int MinWidthPx { get; set; } = 12;

        public double SafetyMarginFraction { get; set; } = 0.012;

        public double EdgeMarginFraction { get; set; } = 0.02;

        public int MinMarginPx { get; set; } = 2;

        public static StampSizing Default
        {
            get { return new StampSizing(); }
        }

        public StampDefinition Resolve(StampDefinition baseDef, int pageWidthPx, int pageHeightPx, int dpi)
        {
            if (baseDef == null) throw new ArgumentNullException(nameof(baseDef));
            if (pageWidthPx <= 0) throw new ArgumentOutOfRangeException(nameof(pageWidthPx));
            if (pageHeightPx <= 0) throw new ArgumentOutOfRangeException(nameof(pageHeightPx));

            double desiredWidth;
            double minScale = baseDef.MinScale;
            double clampedMm = 0.0;
            bool usedMmClamp = false;

            if (Mode == StampSizingMode.FixedCm)
            {
                // 4 cm at 300 dpi gives 40 / 25.4 * 300 = 472.4 pixels; with no dpi the width
                // falls back to WidthFraction of the page width.
                desiredWidth = dpi > 0 ? (FixedWidthCm * 10.0 / MmPerInch) * dpi : WidthFraction * pageWidthPx;
                minScale = 1.0;
            }
            else if (dpi > 0)
            {
                double floorPx = (MinWidthMm / MmPerInch) * dpi;
                double ceilPx = (MaxWidthMm / MmPerInch) * dpi;
                // The larger bound becomes the target and the smaller is kept as the shrink floor:
                // at 300 dpi 25 mm is 295.3 px and 55 mm is 649.6 px, so the target is 649.6.
                desiredWidth = ceilPx >= floorPx ? ceilPx : floorPx;
                clampedMm = Math.Min(floorPx, ceilPx);
                usedMmClamp = true;
            }
            else
            {
                desiredWidth = WidthFraction * pageWidthPx;
            }

            double cap = MaxPageWidthFraction * pageWidthPx;
            // Skipped when the cap is under one pixel; otherwise the width is cut down to it.
            if (cap >= 1.0 && desiredWidth > cap)
            {
                desiredWidth = cap;
            }

            // Never below MinWidthPx, even when the cap made the width smaller.
            int resolvedWidth = Math.Max(MinWidthPx, (int)Math.Round(desiredWidth, MidpointRounding.AwayFromZero));

            double aspect = baseDef.DesiredWidth > 0
                ? (double)baseDef.DesiredHeight / baseDef.DesiredWidth
                : 0.5;
            if (aspect <= 0.0) aspect = 0.5;

            int resolvedHeight = Math.Max(1, (int)Math.Round(resolvedWidth * aspect, MidpointRounding.AwayFromZero));

            double capY = MaxPageHeightFraction * pageHeightPx;
            // If the height exceeds 40 percent of the page height, it is set to that cap and the
            // width is recomputed from the aspect: a 1:2 stamp on a 1000x500 page without dpi is
            // 180x360, capped to 200 high and 100 wide.
            if (capY >= 1.0 && resolvedHeight > capY)
            {
                resolvedHeight = (int)Math.Round(capY, MidpointRounding.AwayFromZero);
                resolvedWidth = Math.Max(MinWidthPx, (int)Math.Round(resolvedHeight / aspect, MidpointRounding.AwayFromZero));
            }

            // The shrink floor is the smaller millimetre bound over the final width: 295.3 / 650
            // gives a minScale of about 0.454, and a ratio of 1 or more gives 1.
            if (usedMmClamp && resolvedWidth > 0)
            {
                double ratio = clampedMm / resolvedWidth;
                minScale = ratio >= 1.0 ? 1.0 : (ratio <= 0.0 ? baseDef.MinScale : ratio);
            }

            return new StampDefinition(
                resolvedWidth,
                resolvedHeight,
                minScale,
                baseDef.ReductionStep,
                baseDef.Opacity,
                baseDef.RotationDegrees,
                baseDef.ShapeMask);
        }

        public BusinessProfile ResolveProfile(BusinessProfile baseProfile, int pageWidthPx)
        {
            if (baseProfile == null) throw new ArgumentNullException(nameof(baseProfile));
            if (pageWidthPx <= 0) throw new ArgumentOutOfRangeException(nameof(pageWidthPx));

            // Both margins scale with page width and never drop below MinMarginPx: a 2480-pixel
            // page gives a 30 px safety margin and a 50 px edge margin.
            int safety = Math.Max(MinMarginPx, (int)Math.Round(SafetyMarginFraction * pageWidthPx, MidpointRounding.AwayFromZero));
            int edge = Math.Max(MinMarginPx, (int)Math.Round(EdgeMarginFraction * pageWidthPx, MidpointRounding.AwayFromZero));

            return new BusinessProfile
            {
                Name = baseProfile.Name,
                PreferredAnchor = baseProfile.PreferredAnchor,
                SafetyMarginPx = safety,
                EdgeMarginPx = edge,
                SearchStep = baseProfile.SearchStep,
                CornerWeight = baseProfile.CornerWeight,
                ConsistencyWeight = baseProfile.ConsistencyWeight
            };
        }
    }
}

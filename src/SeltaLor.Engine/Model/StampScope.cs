/*
 * Describes where on a page a stamp may go, as a named zone or a custom rectangle in page
 * fractions, and converts it to a pixel rectangle for a given page size. Named zones map to fixed
 * proportions while Custom reads the four mutable Custom properties; Resolve clamps every fraction
 * before scaling. Default and Clone each return a new instance, so editing one never changes
 * another.
 */
using System;
using SeltaLor.Engine.Geometry;

namespace SeltaLor.Engine.Model
{
    public sealed class StampScope
    {
        public ScopeZone Zone { get; set; } = ScopeZone.FullPage;

        // Coordonnées normalisées [0,1], utilisées seulement pour ScopeZone.Custom.
        public double CustomX { get; set; }
        public double CustomY { get; set; }
        /// <summary>
        /// These default to the whole page, so setting only Zone = Custom still resolves to the
        /// full page until they change.
        /// </summary>
        public double CustomWidth { get; set; } = 1.0;
        public double CustomHeight { get; set; } = 1.0;

        // Scope par défaut : FullPage.
        public static StampScope Default
        {
            get { return new StampScope(); }
        }

        public bool IsFullPage
        {
            get { return Zone == ScopeZone.FullPage; }
        }

        // Convertit les fractions normalisées en pixels entiers via arrondi
        // AwayFromZero. Le rectangle renvoyé est inclus dans la page.
        // Null si la zone vaut FullPage.
        public IntRect? Resolve(int pageWidth, int pageHeight)
        {
            if (pageWidth <= 0) throw new ArgumentOutOfRangeException(nameof(pageWidth));
            if (pageHeight <= 0) throw new ArgumentOutOfRangeException(nameof(pageHeight));

            if (Zone == ScopeZone.FullPage)
            {
                return null;
            }

            var (fx, fy, fw, fh) = Proportions();

            double left = Clamp01(fx);
            double top = Clamp01(fy);
            // Width and height are clamped before adding and the sum is clamped again, so a custom
            // rectangle running past an edge is cut at that edge, and a negative width yields zero
            // width.
            double right = Clamp01(left + Clamp01(fw));
            double bottom = Clamp01(top + Clamp01(fh));

            // Example: BottomHalf on a 1000x1415 page gives top 707.5, rounded to 708, and bottom
            // 1415, so the rectangle is (0, 708, 1000, 707).
            int x = Round(left * pageWidth);
            int y = Round(top * pageHeight);
            int r = Round(right * pageWidth);
            int b = Round(bottom * pageHeight);

            return new IntRect(x, y, Math.Max(0, r - x), Math.Max(0, b - y));
        }

        // Proportions normalisées [0,1] de chaque zone nommée. Custom lit les
        // propriétés CustomX/CustomY/CustomWidth/CustomHeight.
        private (double X, double Y, double W, double H) Proportions()
        {
            switch (Zone)
            {
                case ScopeZone.TopHalf: return (0.0, 0.0, 1.0, 0.5);
                case ScopeZone.BottomHalf: return (0.0, 0.5, 1.0, 0.5);
                case ScopeZone.QuarterTopLeft: return (0.0, 0.0, 0.5, 0.5);
                case ScopeZone.QuarterTopRight: return (0.5, 0.0, 0.5, 0.5);
                case ScopeZone.QuarterBottomLeft: return (0.0, 0.5, 0.5, 0.5);
                case ScopeZone.QuarterBottomRight: return (0.5, 0.5, 0.5, 0.5);
                // Band is the middle third: on a page 900 pixels high it spans rows 300 to 600.
                case ScopeZone.Band: return (0.0, 1.0 / 3.0, 1.0, 1.0 / 3.0);
                case ScopeZone.Custom: return (CustomX, CustomY, CustomWidth, CustomHeight);
                // Reached only for values not named above, which then cover the whole page.
                default: return (0.0, 0.0, 1.0, 1.0);
            }
        }

        // Arrondi AwayFromZero.
        private static int Round(double v)
        {
            return (int)Math.Round(v, MidpointRounding.AwayFromZero);
        }

        private static double Clamp01(double v)
        {
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        public StampScope Clone()
        {
            return new StampScope
            {
                Zone = Zone,
                CustomX = CustomX,
                CustomY = CustomY,
                CustomWidth = CustomWidth,
                CustomHeight = CustomHeight
            };
        }
    }
}

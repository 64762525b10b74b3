/*
 * Sets size limits for rendered pages, at most 64 million pixels and 20000 pixels on the long
 * edge, plus a cap on placement grid cells. The clamp methods lower a requested dpi until the
 * predicted or measured page fits, and ExceedsBudget checks an actual render against the same
 * limits with a small allowance.
 */
using System;

namespace SeltaLor.Engine.Imaging
{
    public static class RenderBudget
    {
        public const long MaxPixelsPerPage = 64000000L;

        public const int MaxEdgePixels = 20000;

        public const long MaxPlacementCellsPerPage = 4000000L;

        // Plus petit facteur de décimation entier qui ramène la grille de
        // placement sous MaxPlacementCellsPerPage cellules.
        public static int PlacementDownscale(int maskWidth, int maskHeight)
        {
            if (maskWidth <= 0 || maskHeight <= 0)
            {
                return 1;
            }

            long cells = (long)maskWidth * maskHeight;
            int factor = 1;
            // Example: a 4000x3000 mask has 12 million cells; factor 1 leaves 12M and factor 2
            // leaves 3M, so 2 is returned.
            while (cells / ((long)factor * factor) > MaxPlacementCellsPerPage)
            {
                factor++;
            }

            return factor;
        }

        public static int ClampDpiForPagePoints(int requestedDpi, double widthPoints, double heightPoints)
        {
            if (requestedDpi <= 0 || widthPoints <= 0 || heightPoints <= 0)
            {
                // Non-positive inputs are passed back unchanged rather than clamped.
                return requestedDpi;
            }

            // Points are 1/72 inch: an A4 page of 595x842 points at 1200 dpi predicts about
            // 9917x14033 pixels, 139M in all, which ClampDpiForPixels cuts to 813 dpi.
            double predictedWidth = widthPoints * requestedDpi / 72.0;
            double predictedHeight = heightPoints * requestedDpi / 72.0;
            return ClampDpiForPixels(requestedDpi, predictedWidth, predictedHeight);
        }

        public static int ClampDpiForRenderedPixels(int requestedDpi, int renderedWidth, int renderedHeight)
        {
            if (requestedDpi <= 0 || renderedWidth <= 0 || renderedHeight <= 0)
            {
                return requestedDpi;
            }

            return ClampDpiForPixels(requestedDpi, renderedWidth, renderedHeight);
        }

        public static bool ExceedsBudget(int renderedWidth, int renderedHeight)
        {
            if (renderedWidth <= 0 || renderedHeight <= 0)
            {
                return false;
            }

            long pixels = (long)renderedWidth * renderedHeight;
            // Each limit gets a 1/64 allowance: 65 million pixels and 20312 pixels per edge.
            long maxPixels = MaxPixelsPerPage + MaxPixelsPerPage / 64;
            const int maxEdge = MaxEdgePixels + MaxEdgePixels / 64;
            return pixels > maxPixels || renderedWidth > maxEdge || renderedHeight > maxEdge;
        }

        private static int ClampDpiForPixels(int requestedDpi, double w, double h)
        {
            double scale = 1.0;

            double pixels = w * h;
            if (pixels > MaxPixelsPerPage)
            {
                scale = Math.Sqrt(MaxPixelsPerPage / pixels);
            }

            double longEdge = Math.Max(w, h);
            if (longEdge * scale > MaxEdgePixels)
            {
                // The edge limit only takes over when it is stricter than the pixel limit, since
                // it is tested after the pixel scale is applied.
                scale = MaxEdgePixels / longEdge;
            }

            if (scale >= 1.0)
            {
                return requestedDpi;
            }

            // Flooring keeps the result at or below the scaled dpi; it never drops below 1.
            int clamped = (int)Math.Floor(requestedDpi * scale);
            return clamped < 1 ? 1 : clamped;
        }
    }
}

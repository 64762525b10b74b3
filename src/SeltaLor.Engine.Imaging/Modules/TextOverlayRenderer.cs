using System;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Modules;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SeltaLor.Engine.Imaging.Modules
{
    /// <summary>
    /// Peinture d'un texte sur une page, dans l'un des 6 emplacements, avec un
    /// halo clair sous l'encre pour rester lisible sur n'importe quel fond.
    /// Police embarquée DejaVu Sans.
    /// </summary>
    public sealed class TextOverlayRenderer
    {
        /// <summary>
        /// Peint le texte. Taille en points (échelle 72/pouce) convertie selon
        /// le DPI de la page. Retourne un raster neuf (page d'entrée intacte).
        /// </summary>
        public PageRaster Draw(PageRaster page, string text, OverlayPosition position,
                               double fontSizePt, int dpi, byte r, byte g, byte b, byte a,
                               int marginPx)
        {
            if (page == null) { throw new ArgumentNullException("page"); }
            // Empty text returns the same instance, not a copy, unlike the non-empty path.
            if (string.IsNullOrEmpty(text)) { return page; }
            Font font;
            float px, py, w, h;
            Layout(text, position, fontSizePt, dpi, marginPx, page.Width, page.Height,
                   out font, out px, out py, out w, out h);
            PointF origin = new PointF(px, py);

            using (Image<Rgba32> img = Image.LoadPixelData<Rgba32>(page.Pixels, page.Width, page.Height))
            {
                Color ink = Color.FromRgba(r, g, b, a);
                // The halo's alpha follows the ink's alpha but is capped at 200, so a faint ink
                // gets an equally faint halo.
                Color halo = Color.FromRgba(0xFF, 0xFF, 0xFF, Math.Min(a, (byte)200));
                img.Mutate(ctx =>
                {
                    // Halo : quatre décalages d'1 px dans la couleur claire.
                    ctx.DrawText(text, font, halo, new PointF(px - 1f, py - 1f));
                    ctx.DrawText(text, font, halo, new PointF(px + 1f, py - 1f));
                    ctx.DrawText(text, font, halo, new PointF(px - 1f, py + 1f));
                    ctx.DrawText(text, font, halo, new PointF(px + 1f, py + 1f));
                    ctx.DrawText(text, font, ink, origin);
                });

                byte[] result = new byte[((long)page.Width) * page.Height * 4];
                img.CopyPixelDataTo(result);
                return new PageRaster(page.Width, page.Height, result, page.Dpi);
            }
        }

        /// <summary>
        /// Boîte du texte peint (y compris le halo) en pixels, bornée à la page :
        /// l'emprise réservée par la mise en page pour que le corps évite le
        /// texte. Mêmes métriques que <see cref="Draw"/> : le réservé correspond
        /// à ce qui est effectivement posé. Boîte vide si texte vide.
        /// </summary>
        public IntRect MeasureRect(string text, OverlayPosition position,
                                   double fontSizePt, int dpi, int marginPx,
                                   int pageWidth, int pageHeight)
        {
            // An empty text returns an empty rectangle, so callers test for emptiness rather than
            // null.
            if (string.IsNullOrEmpty(text) || pageWidth <= 0 || pageHeight <= 0)
            {
                return new IntRect(0, 0, 0, 0);
            }
            Font font;
            float px, py, w, h;
            Layout(text, position, fontSizePt, dpi, marginPx, pageWidth, pageHeight,
                   out font, out px, out py, out w, out h);
            const int bleed = 1; // halo d'un pixel autour de l'encre
            // Floor and Ceiling round outward so the reserved box fully covers the anti-aliased
            // edges.
            int left = (int)Math.Floor(px) - bleed;
            int top = (int)Math.Floor(py) - bleed;
            int right = (int)Math.Ceiling(px + w) + bleed;
            int bottom = (int)Math.Ceiling(py + h) + bleed;
            if (left < 0) { left = 0; }
            if (top < 0) { top = 0; }
            if (right > pageWidth) { right = pageWidth; }
            if (bottom > pageHeight) { bottom = pageHeight; }
            return new IntRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        private static void Layout(string text, OverlayPosition position, double fontSizePt,
                                   int dpi, int marginPx, int pageWidth, int pageHeight,
                                   out Font font, out float x, out float y,
                                   out float textWidth, out float textHeight)
        {
            // An unknown dpi of 0 or less falls back to 96, so that 72 pt becomes 96 px.
            int safeDpi = dpi > 0 ? dpi : 96;
            // Example: 10 pt at 300 dpi gives about 41.7 px. The size is at least 1 px.
            float px = (float)Math.Max(1.0, fontSizePt * safeDpi / 72.0);
            font = EmbeddedFont.Family.CreateFont(px, FontStyle.Regular);
            FontRectangle size = TextMeasurer.MeasureSize(text, new TextOptions(font));
            textWidth = size.Width;
            textHeight = size.Height;
            // Draw and MeasureRect both pass through here, which keeps the painted and reserved
            // boxes identical.
            x = HorizontalOrigin(position, pageWidth, textWidth, marginPx);
            y = VerticalOrigin(position, pageHeight, textHeight, marginPx);
        }

        private static float HorizontalOrigin(OverlayPosition pos, int pageW, float textW, int margin)
        {
            switch (pos)
            {
                case OverlayPosition.TopLeft:
                case OverlayPosition.BottomLeft:
                    return margin;
                case OverlayPosition.TopCenter:
                case OverlayPosition.BottomCenter:
                    // A centred text wider than the page starts at the margin and overflows to the
                    // right instead of going negative.
                    return Math.Max(margin, (pageW - textW) / 2.0f);
                // Any value that is not left or centre, including unknown enum values, is placed
                // on the right.
                default: // TopRight, BottomRight
                    return Math.Max(margin, pageW - margin - textW);
            }
        }

        private static float VerticalOrigin(OverlayPosition pos, int pageH, float textH, int margin)
        {
            switch (pos)
            {
                case OverlayPosition.TopLeft:
                case OverlayPosition.TopCenter:
                case OverlayPosition.TopRight:
                    return margin;
                // Any position not listed as top, including unknown values, is placed at the
                // bottom; text taller than the page is pinned to the margin.
                default: // Bottom*
                    return Math.Max(margin, pageH - margin - textH);
            }
        }
    }
}

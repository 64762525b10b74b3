/*
 * Builds a pixel-space content mask for a PdfPig page by scaling each letter and image bounding
 * box from PDF points to the requested DPI and passing the rectangles to ContentMask. ToPixelRect
 * does the y-axis flip and rounding for both loops. IsLikelyScanned flags pages with fewer than
 * five letters.
 */
using System;
using System.Collections.Generic;
using UglyToad.PdfPig.Content;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Pdf
{
    /// <summary>PdfPig-based text and image content extraction.</summary>
    public sealed class PdfPigContentExtractor
    {
        /// <summary>Extract a preview-resolution content mask for the given page.</summary>
        public ContentMask ExtractPage(Page page, int dpi, out int pixelWidth, out int pixelHeight)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            if (dpi <= 0) throw new ArgumentOutOfRangeException(nameof(dpi));

            // PDF units are 1/72 inch, so at 150 DPI a 612 pt wide page becomes 1275 pixels.
            double scale = dpi / 72.0;
            double pageHeightPt = page.Height;
            // Both dimensions are at least 1, so a zero-sized page still yields a mask.
            pixelWidth = Math.Max(1, (int)Math.Round(page.Width * scale));
            pixelHeight = Math.Max(1, (int)Math.Round(page.Height * scale));

            var rects = new List<IntRect>();

            foreach (Letter letter in page.Letters)
            {
                rects.Add(ToPixelRect(letter.BoundingBox, pageHeightPt, scale, pixelWidth, pixelHeight));
            }

            foreach (IPdfImage img in page.GetImages())
            {
                rects.Add(ToPixelRect(img.BoundingBox, pageHeightPt, scale, pixelWidth, pixelHeight));
            }

            return ContentMask.FromContentRects(pixelWidth, pixelHeight, rects);
        }

        /// <summary>Heuristic to decide if a PDF page looks like a pure scanned image.</summary>
        public bool IsLikelyScanned(Page page)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            // Simple heuristic: very few letters detected
            return page.Letters.Count < 5;
        }

        private static IntRect ToPixelRect(UglyToad.PdfPig.Core.PdfRectangle r, double pageHeightPt, double scale, int pw, int ph)
        {
            // PDF origin is bottom-left; canvas origin is top-left
            int left = (int)Math.Floor(Math.Min(r.Left, r.Right) * scale);
            // Taking the larger of Top and Bottom accepts boxes of either orientation, and
            // subtracting it from the page height measures y down from the top edge.
            double top = Math.Max(r.Top, r.Bottom);
            int yFromTop = (int)Math.Floor((pageHeightPt - top) * scale);
            // Ceiling with a one-pixel floor keeps thin glyph boxes from vanishing.
            int w = Math.Max(1, (int)Math.Ceiling(Math.Abs(r.Width) * scale));
            int h = Math.Max(1, (int)Math.Ceiling(Math.Abs(r.Height) * scale));
            return new IntRect(left, yFromTop, w, h).ClampTo(pw, ph);
        }
    }
}

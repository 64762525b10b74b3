// Replacement for SixLabors.ImageSharp.Drawing (not served): the drawing calls SeltaLor.Engine.Imaging makes.
using System;
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    public static class DrawingExtensions
    {
        /// <summary>Fills the glyphs of <paramref name="text"/>, its layout box starting at <paramref name="location"/>.</summary>
        public static IImageProcessingContext DrawText(this IImageProcessingContext context, string text, Font font, Color color, PointF location)
        {
            var rasterizer = new Rasterizer();
            TextRenderer.RenderTextTo(new GlyphOutlines(rasterizer), text, new TextOptions(font) { Origin = location });
            rasterizer.Fill(context, color);
            return context;
        }

        /// <summary>Strokes <paramref name="path"/> with a line of <paramref name="thickness"/> centred on it.</summary>
        public static IImageProcessingContext Draw(this IImageProcessingContext context, Color color, float thickness, IPath path)
        {
            if (!(path is RectangularPolygon rect)) { throw new NotSupportedException("Only RectangularPolygon is drawn."); }
            float h = thickness / 2f;
            var rasterizer = new Rasterizer();
            Box(rasterizer, rect.X - h, rect.Y - h, rect.X + rect.Width + h, rect.Y + rect.Height + h, false);
            if (rect.Width > thickness && rect.Height > thickness)
            {
                // The inner edge runs the other way round, so the non-zero rule leaves the middle empty.
                Box(rasterizer, rect.X + h, rect.Y + h, rect.X + rect.Width - h, rect.Y + rect.Height - h, true);
            }
            rasterizer.Fill(context, color);
            return context;
        }

        private static void Box(Rasterizer rasterizer, float x0, float y0, float x1, float y1, bool reversed)
        {
            Vector2 a = new Vector2(x0, y0), b = new Vector2(x1, y0), c = new Vector2(x1, y1), d = new Vector2(x0, y1);
            if (reversed) { rasterizer.AddPolygon(a, d, c, b); }
            else { rasterizer.AddPolygon(a, b, c, d); }
        }
    }
}

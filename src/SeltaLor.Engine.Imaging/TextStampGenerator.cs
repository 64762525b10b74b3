using System;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SeltaLor.Engine.Imaging
{
    /// <summary>
    /// Tampon mention (« COPIE CERTIFIÉE CONFORME ») en rouge : cadre unicolore épais
    /// et texte unicolore en police embarquée (DejaVu Sans), rendus via ImageSharp
    /// sur fond transparent. Sert au cas d'usage mention sans recourir au PNG du tampon officiel.
    /// </summary>
    public static class TextStampGenerator
    {
        public const byte DefaultR = 0xC0;
        public const byte DefaultG = 0x1C;
        public const byte DefaultB = 0x24;

        /// <summary>
        /// Crée un tampon texte. La taille de police est donnée en pixels ; le raster
        /// produit ne porte pas de résolution.
        /// </summary>
        public static PageRaster Create(string text, float fontSizePx = 64f,
                                        byte r = DefaultR, byte g = DefaultG, byte b = DefaultB,
                                        bool drawBorder = true)
        {
            if (string.IsNullOrWhiteSpace(text)) { throw new ArgumentException("La mention ne peut pas être vide.", "text"); }
            // Sizes below 1 px, including 0 and negatives, are raised to 1 rather than rejected.
            if (fontSizePx < 1f) { fontSizePx = 1f; }
            Font font = EmbeddedFont.Family.CreateFont(fontSizePx, FontStyle.Regular);
            FontRectangle size = TextMeasurer.MeasureSize(text, new TextOptions(font));

            // Épaisseur du cadre et marges proportionnelles à la taille de police.
            int border = drawBorder ? Math.Max(2, (int)Math.Round(fontSizePx / 14f)) : 0;
            int padX = (int)Math.Round(fontSizePx * 0.45f);
            int padY = (int)Math.Round(fontSizePx * 0.30f);
            // Rounding up keeps the measured glyph extent from being clipped by truncation.
            int textW = (int)Math.Ceiling(size.Width);
            int textH = (int)Math.Ceiling(size.Height);
            int width = textW + 2 * (padX + border);
            int height = textH + 2 * (padY + border);

            Color ink = Color.FromRgba(r, g, b, 0xFF);
            using (Image<Rgba32> img = new Image<Rgba32>(width, height, new Rgba32(0, 0, 0, 0)))
            {
                img.Mutate(ctx =>
                {
                    if (drawBorder)
                    {
                        // A stroke is centred on its path, so inset by half the border width to
                        // keep the whole frame inside the canvas.
                        float half = border / 2f;
                        IPath rect = new RectangularPolygon(half, half, width - border, height - border);
                        ctx.Draw(ink, border, rect);
                    }
                    // The text starts inside the border and padding, matching the size computed
                    // above.
                    ctx.DrawText(text, font, ink, new PointF(padX + border, padY + border));
                });

                byte[] px = new byte[((long)width) * height * 4];
                img.CopyPixelDataTo(px);
                return new PageRaster(width, height, px, 0);
            }
        }
    }
}

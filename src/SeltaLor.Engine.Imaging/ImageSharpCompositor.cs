/*
 * Blends a stamp raster onto a page raster and returns a new raster with the page's size and DPI.
 * The stamp is scaled to fit the target rectangle while keeping its aspect ratio. If it is
 * rotated, it is shrunk further so that its rotated bounding box still fits. It is then centred in
 * the target, kept inside the page, and drawn with a global opacity clamped to [0, 1] on top of
 * its own alpha.
 */
using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SeltaLor.Engine.Geometry;

namespace SeltaLor.Engine.Imaging
{
    /// <summary>
    /// Compositing multiplateforme via ImageSharp : mise à l'échelle bicubique conservant
    /// le ratio, rotation, opacité globale, alpha conservé du tampon.
    /// </summary>
    public sealed class ImageSharpCompositor : IImageCompositor
    {
        public PageRaster Composite(PageRaster page, PageRaster stamp, in IntRect targetRect,
                                    double opacity, double rotationDegrees)
        {
            if (page == null) { throw new ArgumentNullException("page"); }
            if (stamp == null) { throw new ArgumentNullException("stamp"); }
            if (targetRect.IsEmpty) { throw new ArgumentException("Rectangle cible vide.", "targetRect"); }

            // Opacity is clamped to [0, 1]: for example, 1.5 becomes 1 and -0.2 becomes 0.
            float op = (float)Math.Max(0.0, Math.Min(1.0, opacity));
            using (Image<Rgba32> pageImg = Image.LoadPixelData<Rgba32>(page.Pixels, page.Width, page.Height))
            using (Image<Rgba32> stampImg = Image.LoadPixelData<Rgba32>(stamp.Pixels, stamp.Width, stamp.Height))
            {
                // Ratio conservé dans le rectangle cible.
                double fit = Math.Min(targetRect.Width / (double)stamp.Width,
                                      targetRect.Height / (double)stamp.Height);
                // For example, a 560×320 stamp in a 280×280 target gives fit = min(0.5, 0.875) =
                // 0.5, so the stamp becomes 280×160.
                double newW = stamp.Width * fit;
                double newH = stamp.Height * fit;

                // The % operator keeps the sign, so -450 becomes -90 and 720 becomes 0. Angles
                // within 0.001° of zero skip rotation entirely.
                double angle = rotationDegrees % 360.0;
                bool rotate = Math.Abs(angle) > 0.001;
                if (rotate)
                {
                    // Dimensions de la boîte englobante après rotation, bornées à la cible.
                    double rad = angle * Math.PI / 180.0;
                    double absCos = Math.Abs(Math.Cos(rad));
                    double absSin = Math.Abs(Math.Sin(rad));
                    // For 280×160 at 45°, both sides of the bounding box are (280 + 160) × 0.7071
                    // ≈ 311. The scale becomes 280 / 311 ≈ 0.9, giving about 252×144. The scale is
                    // capped at 1, so rotation never enlarges the stamp.
                    double bw = newW * absCos + newH * absSin;
                    double bh = newW * absSin + newH * absCos;
                    double scale = Math.Min(1.0, Math.Min(targetRect.Width / bw, targetRect.Height / bh));
                    newW *= scale;
                    newH *= scale;
                }

                // The minimum of 1 keeps Resize from receiving a zero dimension when the fit is
                // tiny.
                int outW = Math.Max(1, (int)Math.Round(newW));
                int outH = Math.Max(1, (int)Math.Round(newH));

                stampImg.Mutate(ctx =>
                {
                    ctx.Resize(outW, outH);
                    if (rotate)
                    {
                        ctx.Rotate((float)angle);
                    }
                });

                // The placed size is read back from the image rather than taken from outW/outH,
                // because rotation changes the canvas size.
                int placedW = stampImg.Width;
                int placedH = stampImg.Height;
                // Integer centring: with target X = 100, width 280 and placedW 252, placedX = 100
                // + 14 = 114.
                int placedX = targetRect.X + (targetRect.Width - placedW) / 2;
                int placedY = targetRect.Y + (targetRect.Height - placedH) / 2;
                // Garde-fou : le tampon reste dans la page.
                placedX = Clamp(placedX, 0, Math.Max(0, page.Width - placedW));
                // When the stamp is larger than the page, the upper bound falls to 0 and the stamp
                // is pinned to the top or left edge.
                placedY = Clamp(placedY, 0, Math.Max(0, page.Height - placedH));

                pageImg.Mutate(ctx => ctx.DrawImage(stampImg,
                                                    new SixLabors.ImageSharp.Point(placedX, placedY), op));

                byte[] result = new byte[((long)page.Width) * page.Height * 4];
                pageImg.CopyPixelDataTo(result);
                return new PageRaster(page.Width, page.Height, result, page.Dpi);
            }
        }

        /// <summary>
        /// Assumes lo ≤ hi, which the Math.Max calls above ensure.
        /// </summary>
        private static int Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        // Implémentation explicite de l'interface.
        PageRaster IImageCompositor.Composite(PageRaster page, PageRaster stamp,
                                              in IntRect targetRect, double opacity,
                                              double rotationDegrees)
        {
            return Composite(page, stamp, targetRect, opacity, rotationDegrees);
        }
    }
}
